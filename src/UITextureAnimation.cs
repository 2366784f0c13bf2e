/*
 * Hands a fixed texture to a delegate once, at a single point in time. The controller logs its
 * exceptions rather than rethrowing them.
 */
using UnityEngine;

public class UITextureAnimation : UIAnimation
{
    public UITextureAnimationDelegate anim { get; private set; }
    public Texture value { get; private set; }

    public UITextureAnimation(UIAnimationController controller, float at, UITextureAnimationDelegate anim, Texture value) : base(controller, at, at, true)
    {
        this.anim = anim;
        this.value = value;
    }
    public override void Apply()
    {
        this.anim(value);
    }
}

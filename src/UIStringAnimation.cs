/*
 * Passes a fixed string to a delegate once, at a single point in time. Start and end are both
 * `at`, and the controller logs any exception it throws.
 */
using UnityEngine;

public class UIStringAnimation : UIAnimation
{
    public UIStringAnimationDelegate anim { get; private set; }
    public string value { get; private set; }

    public UIStringAnimation(UIAnimationController controller, float at, UIStringAnimationDelegate anim, string value) : base(controller, at, at, true)
    {
        this.anim = anim;
        this.value = value;
    }
    public override void Apply()
    {
        this.anim.Invoke(value);
    }
}

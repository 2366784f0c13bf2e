/*
 * Passes a fixed bool to a delegate at one point in time. Start and end are both `at`, and the
 * controller always logs exceptions from the delegate rather than rethrowing them.
 */
using UnityEngine;

public class UIBoolAnimation : UIAnimation
{
    public UIBoolAnimationDelegate anim { get; private set; }
    public bool value { get; private set; }

    public UIBoolAnimation(
        UIAnimationController controller, 
        float at, 
        UIBoolAnimationDelegate anim, 
        bool value
    ) : base(
        controller, 
        at, 
        at, 
        true
    ) {
        this.anim = anim;
        this.value = value;
    }
    public override void Apply()
    {
            this.anim.Invoke(value);
    }
}

/*
 * Eases a 3D vector between two values over the animation's window. It passes each frame's value
 * to a delegate and the exact target once the controller's time is past end; the clickable
 * component uses it for scale transitions.
 */
using UnityEngine;

public class UIVector3Animation : UIAnimation
{
    public UIVector3AnimationDelegate anim { get; private set; }
    public Vector3 from { get; private set; }
    public Vector3 to { get; private set; }
    public EasingFunction.Ease function { get; private set; }

    public UIVector3Animation(UIAnimationController controller, float start, float end, UIVector3AnimationDelegate anim, Vector3 from, Vector3 to, EasingFunction.Ease function) : base(controller, start, end, true)
    {
        this.anim = anim;
        this.from = from;
        this.to = to;
        this.function = function;
    }
    public override void Apply()
    {
        if (this.controller.t > this.end) {
            this.anim(to);
        } else if (this.controller.t > this.start) {
            EasingFunction.Function function = EasingFunction.GetEasingFunction(this.function);
            // Vector3.Lerp clamps the eased fraction, so overshooting easings stop at the
            // endpoints. For example, scale 1 to 1.05 over 2 to 2.1 at t 2.05 with a linear ease
            // gives 1.025.
            this.anim(Vector3.Lerp(this.from, this.to, function(0f, 1f, (this.controller.t - this.start) / (this.end - this.start))));
        }
    }
}

/*
 * Eases a float between two values over the animation's window. It passes each frame's value to a
 * delegate, and passes the exact target once the controller's time is past end.
 */
using UnityEngine;

public class UIFloatAnimation : UIAnimation
{
    public UIFloatAnimationDelegate anim { get; private set; }
    public float from { get; private set; }
    public float to { get; private set; }
    public EasingFunction.Ease function { get; private set; }
    
    public UIFloatAnimation(UIAnimationController controller, float start, float end, UIFloatAnimationDelegate anim, float from, float to, EasingFunction.Ease function) : base(controller, start, end, true)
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
            // Unlike the color and vector types, the easing function receives from and to directly
            // and no Lerp clamps its result; for example, from 10 to 20 at fraction 0.25 with a
            // linear ease gives 12.5.
            this.anim(function(from, to, (this.controller.t - this.start) / (this.end - this.start)));
        }
    }
}

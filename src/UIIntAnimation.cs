/*
 * Eases an integer between two values over the animation's window by interpolating as a float and
 * rounding. It passes the exact target once the controller's time is past end.
 */
using UnityEngine;

public class UIIntAnimation : UIAnimation
{
    public UIIntAnimationDelegate anim { get; private set; }
    public int from { get; private set; }
    public int to { get; private set; }
    public EasingFunction.Ease function { get; private set; }

    public UIIntAnimation(UIAnimationController controller, float start, float end, UIIntAnimationDelegate anim, int from, int to, EasingFunction.Ease function) : base(controller, start, end, true)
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
            // Mathf.RoundToInt rounds halves to even, so 0 to 5 at fraction 0.5 with a linear ease
            // gives 2.5, which is sent as 2.
            this.anim(Mathf.RoundToInt(function(from, to, (this.controller.t - this.start) / (this.end - this.start))));
        }
    }
}

/*
 * Eases a color between two values across start to end. It writes each frame's value through a
 * delegate, and writes the exact end color once the controller's time passes end.
 */
using UnityEngine;

public class UIColorAnimation : UIAnimation
{
    public UIColorAnimationDelegate anim { get; private set; }
    public Color from { get; private set; }
    public Color to { get; private set; }
    public EasingFunction.Ease function { get; private set; }

    public UIColorAnimation(UIAnimationController controller, float start, float end, UIColorAnimationDelegate anim, Color from, Color to, EasingFunction.Ease function) : base(controller, start, end, true)
    {
        this.anim = anim;
        this.from = from;
        this.to = to;
        this.function = function;
    }
    public override void Apply()
    {
        if (this.controller.t > this.end)
        {
            this.anim(to);
        } else if (this.controller.t > this.start)
        {
            var function = EasingFunction.GetEasingFunction(this.function);
            // The fraction is the part of the window elapsed: start 1, end 1.5 and t 1.25 give
            // 0.5, eased over 0 to 1, and Color.Lerp clamps the eased value to that range. A
            // zero-length window never reaches here, since t above start then means t above end.
            this.anim(Color.Lerp(from, to, function(0f, 1f, (this.controller.t - this.start) / (this.end - this.start))));
        }
    }
}

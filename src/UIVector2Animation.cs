/*
 * Eases a 2D vector between two values over the animation's window and passes each value to a
 * delegate. Exceptions from the final write are logged here as errors, while those during
 * interpolation go to the controller's handling.
 */
using UnityEngine;

public class UIVector2Animation : UIAnimation
{
    public UIVector2AnimationDelegate anim { get; private set; }
    public Vector2 from { get; private set; }
    public Vector2 to { get; private set; }
    public EasingFunction.Ease function { get; private set; }
    /// <summary>
    /// The from and to values arrive as Vector3 and are stored as Vector2, dropping z; the
    /// controller's Vector2 arguments widen to Vector3 with z of 0 on the way in.
    /// </summary>
    public UIVector2Animation(UIAnimationController controller, float start, float end, UIVector2AnimationDelegate anim, Vector3 from, Vector3 to, EasingFunction.Ease function) : base(controller, start, end, true)
    {
        this.anim = anim;
        this.from = from;
        this.to = to;
        this.function = function;
    }
    public override void Apply()
    {
        if (this.controller.t > this.end) {
            try {
                this.anim.Invoke(this.to);
            } catch (System.Exception ex) {
                Debug.LogError(ex.Message);
            }
        } else if (this.controller.t > this.start) {
            EasingFunction.Function function = EasingFunction.GetEasingFunction(this.function);
            // Vector2.Lerp clamps the eased fraction to the range 0 to 1, so the result stays
            // between from and to.
            this.anim(Vector2.Lerp(this.from, this.to, function(0f, 1f, (this.controller.t - this.start) / (this.end - this.start))));
        }
    }
}

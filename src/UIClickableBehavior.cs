/*
 * Drives an element's visual state. EvaluateState picks one state from the element's flags, and
 * TransitionTo applies it either instantly or as a 0.1 second color and scale animation on its own
 * controller. While a transition runs, further requests are ignored; a completion action queued
 * after it clears the flag and evaluates again, so changes made in the meantime are picked up
 * then. Clicked is short-lived: the flag set by Clicked is cleared by another queued action at the
 * end of that transition.
 */
using UnityEngine;

public class UIClickableBehavior : MonoBehaviour
{
    public UIAnimationController anims;
    public ClickableState state { get; private set; } = ClickableState.Idle;
    public bool clicked { get; private set; } = false;
    public IClickableElement element;
    /// <summary>
    /// Set in Start; before that, every transition is applied without animation.
    /// </summary>
    private bool started = false;
    /// <summary>
    /// Off while disabled and during SnapToState, and turned on only after OnEnable's first
    /// evaluation, so enabling shows the current state at once.
    /// </summary>
    private bool animate = false;
    private bool transitioning = false;

    protected void Start()
    {
        this.started = true;
    }
    protected void OnEnable()
    {
        EvaluateState();
        this.animate = true;
    }
    protected void OnDisable()
    {
        this.animate = false;
        // Snapping clears queued completions, so `transitioning` is reset here.
        this.anims.Snap();
        this.transitioning = false;
    }
    public void SnapToState()
    {
        // Saves the animate flag, applies the current state instantly, then restores the flag so
        // later changes animate as before.
        var mode = this.animate;
        this.animate = false;
        this.anims.Snap();
        this.transitioning = false;
        EvaluateState();
        this.animate = mode;
    }

    /// <summary>
    /// Only clears the flag; the completion action queued after it does the re-evaluation. This
    /// action has a lower id than that one at the same time, so the controller runs it first and
    /// the re-evaluation sees clicked as false.
    /// </summary>
    private void ClickedComplete()
    {
        this.clicked = false;
    }
    private void TransitionComplete()
    {
        this.transitioning = false;
        EvaluateState();
    }

    /// <summary>
    /// Scale depends on the clicked and hovering flags. With a width of 120, inner is 0.05, giving
    /// 0.95 while clicked and 1.05 while hovered; unusable elements stay at 1.
    /// </summary>
    public Vector3 StateToSizeDelta(ClickableState state)
    {
        if (this.element.IsUsable())
        {
            var inner = 6f / this.element.GetWidth();
            if (clicked)
            {
                return Vector3.one * (1f - inner);
            }
            if (element.IsHovering())
            {
                return Vector3.one * (1f + inner);
            }
        }
        return Vector3.one;
    }

    public virtual void TransitionTo(ClickableState state)
    {
        // Requests made during a running transition are dropped; TransitionComplete evaluates
        // again afterwards.
        if (!this.transitioning)
        {
            var oldScale = this.transform.localScale;
            var scale = StateToSizeDelta(state);
            var diff = (oldScale - scale).magnitude;
            // Proceeds when the state changes, or when the scale must change within the same
            // state, such as hovering while Activated.
            if (this.state != state || diff > 0f)
            {
                var oldState = this.state;
                this.state = state;

                var oldColor = this.element.StateToColor(oldState);
                var newColor = this.element.StateToColor(state);

                var shouldAnimate = false;
                // Transitions into or out of Hidden are never animated.
                if (this.started && this.animate && state != ClickableState.Hidden && oldState != ClickableState.Hidden) {
                    shouldAnimate = true;
                }

                // Sprite changes happen immediately, even when color and scale animate.
                this.element.SetState(state);
                if (shouldAnimate)
                {
                    this.transitioning = true;
                    // The batch makes color and scale start together. With End() at 2, both run
                    // from 2 to 2.1, and the completion actions queued after the batch land at
                    // 2.1.
                    using (var batch = this.anims.Batch())
                    {
                        this.anims.AnimateColor(this.anims.End(), this.anims.End() + 0.1f, this.element.SetColor, oldColor, newColor, EasingFunction.Ease.EaseInOutCubic);
                        if (diff > 0f)
                        {
                            this.anims.AnimateVector(this.anims.End(), this.anims.End() + 0.1f, this.element.SetScale, oldScale, scale, EasingFunction.Ease.EaseInOutCubic);
                        }
                    }
                    if (state == ClickableState.Clicked)
                    {
                        this.anims.AnimateAction(this.anims.End(), this.ClickedComplete);
                    }
                    this.anims.AnimateAction(this.anims.End(), this.TransitionComplete);
                    

                }
                else
                {
                    // Without animation, the new color and scale are set directly and
                    // transitioning stays false.
                    this.element.SetColor(newColor);
                    this.element.SetScale(scale);
                }
            }
        }
    }

    /// <summary>
    /// Priority runs hidden, disabled, clicked, activated, hovered, then idle; the first match
    /// wins.
    /// </summary>
    public void EvaluateState()
    {
        if (this.element.IsHidden())
        {
            this.TransitionTo(ClickableState.Hidden);
        } else if (!this.element.IsUsable())
        {
            this.TransitionTo(ClickableState.Disabled);
        } else if (this.clicked)
        {
            this.TransitionTo(ClickableState.Clicked);
        } else if (this.element.IsActivated())
        {
            this.TransitionTo(ClickableState.Activated);
        }
        else if (this.element.IsHovering())
        {
            this.TransitionTo(ClickableState.Hovered);
        } else
        {
            this.TransitionTo(ClickableState.Idle);
        }
    }

    public void Clicked()
    {
        // Plays the click sound through the UI manager, then marks the element clicked and
        // re-evaluates.
        Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("Click"), 1f, OctoberMath.DistributedRandom(0.95f, 1.05f, 2f));
        this.clicked = true;
        EvaluateState();
    }
}

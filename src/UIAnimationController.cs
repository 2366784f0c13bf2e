/*
 * Runs a queue of timed animations against its own clock t, which Update advances each frame from
 * unscaled time, scaled by a skip speed and a playback speed. Callers schedule work through the
 * Animate methods, usually starting at End(), so each new item begins when everything queued so
 * far finishes. Wrapping calls in Batch() freezes that end so they all start together. The list is
 * kept sorted by descending end time. Checkpoints mark times at which a fast skip stops, and Snap
 * or disabling the component jumps every queued animation to its final state.
 */
using System.Collections.Generic;
using UnityEngine;

public class UIAnimationController : MonoBehaviour
{
    /// <summary>
    /// Sorted after each add so index 0 holds the latest end; Update and Snap walk it from the
    /// back.
    /// </summary>
    private List<UIAnimation> animations = new List<UIAnimation>();
    public List<float> checkpoints { get; private set; } = new List<float>();
    public float skipSpeed { get; private set; } = 1f;
    public float speed { get; private set; } = 1f;
    /// <summary>
    /// Count of open batches; while it is above zero, the cached end time is left unchanged.
    /// </summary>
    int batches = 0;
    /// <summary>
    /// Cached end of the latest-finishing animation, as last refreshed outside a batch; it is read
    /// through End().
    /// </summary>
    float end;

    private void PushBatch() {
        batches += 1;
    }
    /// <summary>
    /// Only closing the outermost batch refreshes the cached end, so nested batches still start
    /// every animation at the same time. If the list is empty, the old end is kept.
    /// </summary>
    private void PopBatch() {
        batches -= 1;
        if (batches == 0 && this.animations.Count > 0) {
            this.end = this.animations[0].end;
        }
    }

    public AnimationBatch Batch()
    {
        return new AnimationBatch(this);
    }
    /// <summary>
    /// Disposable handle for a using block: construction opens a batch and Dispose closes it. A
    /// default instance has no controller and closes nothing.
    /// </summary>
    public struct AnimationBatch : System.IDisposable {
        UIAnimationController controller;
        public AnimationBatch(UIAnimationController controller)
        {
            this.controller = controller;
            this.controller.PushBatch();
        }
        public void Dispose()
        {
            if(this.controller != null)
            {
                this.controller.PopBatch();
            }
        }
    }
        
    /// <summary>
    /// Current time on this controller's clock in seconds; Snap resets it to 0.
    /// </summary>
    public float t { get; private set; }

    private void SortAnimations() {
        animations.Sort((UIAnimation anim1, UIAnimation anim2) => {
            // The weights 4, 2 and 1 make end dominate, then start, then id, because each
            // CompareTo gives -1, 0 or 1. The operand order sorts descending.
            return anim2.end.CompareTo(anim1.end) * 4 + anim2.start.CompareTo(anim1.start) * 2 + anim2.id.CompareTo(anim1.id);
        });
    }

    /// <summary>
    /// Records the current End() as a checkpoint, so a later skip stops once the animations queued
    /// so far are done. The list stays ascending so index 0 is the nearest checkpoint.
    /// </summary>
    public void AddCheckpoint()
    {
        this.checkpoints.Add(End());
        this.checkpoints.Sort((float c1, float c2) =>
        {
            return c1.CompareTo(c2);
        });
    }
    public void ClearCheckpoints()
    {
        this.skipSpeed = 1f;
        this.checkpoints.Clear();
    }
    /// <summary>
    /// Skipping is only accepted while a checkpoint exists to stop at; otherwise the skip speed
    /// stays as it was.
    /// </summary>
    public virtual void Skip(float skipSpeed)
    {
        if (this.checkpoints.Count > 0)
            this.skipSpeed = skipSpeed;
    }
    public void SetSpeed(float speed)
    {
        this.speed = speed;
    }
    /// <summary>
    /// If everything queued has already finished, the current time wins: with t = 5 and a cached
    /// end of 3, new work starts at 5 rather than in the past.
    /// </summary>
    public float End()
    {
        return Mathf.Max(t, end);
    }
    public bool hasAnimations
    {
        get {
            return this.animations.Count > 0;
        }
    }
    /// <summary>
    /// Outside a batch each add moves the cached end to the latest finish, which is what makes
    /// consecutive calls that start at End() run one after another.
    /// </summary>
    private void AddAnimation(UIAnimation animation)
    {
        animations.Add(animation);
        SortAnimations();
        if (batches == 0) {
            this.end = this.animations[0].end;
        }
    }
    /// <summary>
    /// Queues an animation that does nothing but occupy the timeline up to `until`, so later work
    /// started at End() waits until then.
    /// </summary>
    public void AddRest(float until)
    {
        AddAnimation(new UIAnimation(this, until, until, true));
    }

    public void AnimateAction(float at, System.Action action, bool ignoreExceptions = true)
    {
        AddAnimation(new UIActionAnimation(this, at, action, ignoreExceptions));
    }
    public void AnimateBool(float at, UIBoolAnimationDelegate anim, bool value)
    {
        AddAnimation(new UIBoolAnimation(this, at, anim, value));
    }
    public void AnimateString(float at, UIStringAnimationDelegate anim, string value)
    {
        AddAnimation(new UIStringAnimation(this, at, anim, value));
    }
    public void AnimateFloat(float start, float end, UIFloatAnimationDelegate anim, float from, float to, EasingFunction.Ease function = EasingFunction.Ease.Linear)
    {
        AddAnimation(new UIFloatAnimation(this, start, end, anim, from, to, function));
    }
    public void AnimateInt(float start, float end, UIIntAnimationDelegate anim, int from, int to, EasingFunction.Ease function = EasingFunction.Ease.Linear)
    {
        AddAnimation(new UIIntAnimation(this, start, end, anim, from, to, function));
    }
    public void AnimateVector(float start, float end, UIVector2AnimationDelegate anim, Vector2 from, Vector2 to, EasingFunction.Ease function)
    {
        AddAnimation(new UIVector2Animation(this, start, end, anim, from, to, function));
    }
    public void AnimateVector(float start, float end, UIVector3AnimationDelegate anim, Vector3 from, Vector3 to, EasingFunction.Ease function)
    {
        AddAnimation(new UIVector3Animation(this, start, end, anim, from, to, function));
    }
    public void AnimateColor(float start, float end, UIColorAnimationDelegate anim, Color from, Color to, EasingFunction.Ease function = EasingFunction.Ease.Linear)
    {
        AddAnimation(new UIColorAnimation(this, start, end, anim, from, to, function));
    }
    public void AnimateTexture(float at, UITextureAnimationDelegate anim, Texture value)
    {
        AddAnimation(new UITextureAnimation(this, at, anim, value));
    }

    public void Snap()
    {
        // Each animation is removed before it is snapped, and the index is clamped to the list
        // size because a snapped callback may add or remove entries.
        for (int i = this.animations.Count - 1; i >= 0; )
        {
            var animation = animations[i];
            this.animations.Remove(animation);
            animation.Snap();
            i = Mathf.Min(i - 1, this.animations.Count - 1);
        }
        // Checkpoints and speeds are left as they are; only the clock and the cached end go back
        // to zero.
        t = this.end = 0;
    }

    /// <summary>
    /// Disabling finishes every pending animation at once rather than leaving its targets
    /// mid-transition.
    /// </summary>
    public void OnDisable()
    {
        Snap();
    }

    public void Update()
    {
        // A frame's step is capped at 0.06 seconds before scaling, so a 0.5 second stall advances
        // the clock by 0.06 at normal speed, or by 0.24 with a skip speed of 4.
        t += Mathf.Min(Time.unscaledDeltaTime, 0.06f) * this.skipSpeed * this.speed;
        // A fast skip stops at the nearest checkpoint: t is pulled back onto it and normal speed
        // resumes. With no checkpoints left, skipping ends at once.
        if (this.skipSpeed > 1f)
        {
            if (this.checkpoints.Count > 0)
            {
                if (t > this.checkpoints[0])
                {
                    t = this.checkpoints[0];
                    this.skipSpeed = 1f;
                }
            } else
            {
                this.skipSpeed = 1f;
            }
        }
        // Checkpoints the clock has reached are dropped, including one that t was just clamped
        // onto, so the next skip aims at the following checkpoint.
        for (int i = this.checkpoints.Count - 1; i >= 0; i--)
        {
            if (this.t >= this.checkpoints[i])
            {
                this.checkpoints.RemoveAt(i);
            }
        }
        this.checkpoints.Sort((float c1, float c2) =>
        {
            return c1.CompareTo(c2);
        });
        // Walks from the back, which holds the earliest end; among equal times, lower ids sit
        // further back and run first.
        for (int i = this.animations.Count - 1; i >= 0; )
        {
            var animation = this.animations[i];
            // An animation is applied on every frame after its start. Once t passes its end, it is
            // removed first and then applied one last time, so an animation whose start equals its
            // end fires once here.
            if (t > animation.start)
            {
                if (t > animation.end)
                {
                    this.animations.Remove(animation);
                }
                try
                {
                    animation.Apply();
                } catch (System.Exception ex)
                {
                    // A tolerant animation only logs the message, and one past its end was already
                    // removed, so it is not retried. Otherwise the exception leaves Update, and
                    // the rest of this frame's animations are skipped.
                    if (animation.ignoreExceptions)
                    {
                        Debug.LogWarning(ex.Message);
                    } else
                    {
                        throw;
                    }
                }
            }
            // Clamped because Apply may add or remove animations, changing the list under the
            // loop.
            i = Mathf.Min(i - 1, this.animations.Count - 1);
        }
    }
    
}

/*
 * Represents one entry in the objectives panel, with a caption, tooltip, progress counts,
 * completion state and an optional parent that links it into a tree. Construction registers it
 * with ObjectivesManager, which decides when it fades in or out and calls Tick to advance the
 * fade. Tick moves fadeProgress between 0 and 1 and plays enter and exit sounds as a fade starts.
 * On reaching Visible it creates UI highlights and runs the onShow callbacks, the latter only the
 * first time. Destroy tears down children first, detaches from the parent and unregisters from the
 * manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Objective : IOctSaveIgnore
{
    public enum Visibility { Hidden, FadeIn, Visible, FadeOut }

    public Visibility visibility { get; private set; }
    public float fadeProgress { get; private set; }

    public List<string> highlights { get; private set; }

    public void SetHighlights(List<string> highlights)
    {
        this.highlights = highlights;
        UpdateHighlights();
    }

    List<UIHighlightBehavior> highlightBehs;

    public List<Objective> children { get; private set; }

    public Objective parent { get; private set; }
    /// <summary>
    /// Moves the objective between parents and keeps each parent's children list in step. The list
    /// becomes null when its last child leaves and is created when the first child is added.
    /// </summary>
    public void SetParent(Objective parent)
    {
        if (this.parent != null)
        {
            this.parent.children.Remove(this);
            if (this.parent.children.Count == 0)
            {
                this.parent.children = null;
            }
        }

        this.parent = parent;

        if (this.parent != null)
        {
            if (this.parent.children == null)
            {
                this.parent.children = new List<Objective>();
            }
            this.parent.children.Add(this);
        }
    }

    public void SetCaption(string caption) { this.caption = caption; }
    public string caption { get; private set; }

    public void SetTooltip(string tooltip) { this.tooltip = tooltip; }
    public string tooltip { get; private set; }

    public void SetOptional(bool optional) 
    {
        if (this.optional != optional)
        {
            this.optional = optional;
        }
    }
    public bool optional { get; private set; }

    /// <summary>
    /// The completion sound plays only when the value changes to true while the objective is not
    /// hidden. Highlights are rebuilt so that a completed objective loses them.
    /// </summary>
    public void SetComplete(bool complete) 
    {
        if (this.complete != complete)
        {
            this.complete = complete;
            UpdateHighlights();
            if (visibility != Visibility.Hidden)
            {
                if (complete)
                {
                    Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("ObjectiveComplete"));
                }
            }
        }
    }
    public bool complete { get; private set; }

    public void SetWantsVisible(bool wantsVisible) { this.wantsVisible = wantsVisible; }
    public bool wantsVisible { get; private set; }

    public void SetProgress(int progress) { this.progress = progress; }
    public int progress { get; private set; }

    public void SetOf(int of) { this.of = of; }
    public int of { get; private set; }

    public void AddOnShow(Action onShow) 
    {
        this.onShow += onShow;
    }
    public Action onShow { get; private set; }

    public bool firstFade { get; private set; }
    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }
    public bool fadeAndDestroy { get; private set; }

    /// <summary>
    /// Only marks the objective; ObjectivesManager fades it out and destroys it once it is Hidden.
    /// </summary>
    public void FadeOutAndDestroy()
    {
        fadeAndDestroy = true;
        wantsVisible = false;
    }

    /// <summary>
    /// A positive offset starts progress below zero, which delays the visible fade. FadeIn(0.25)
    /// with 0.1-second ticks reads -0.15, -0.05 and then 0.05, and the enter sound plays on that
    /// third tick.
    /// </summary>
    public void FadeIn(float offset)
    {
        visibility = Visibility.FadeIn;
        fadeProgress = -offset;
    }

    /// <summary>
    /// Mirrors FadeIn: progress starts above 1 by the offset and counts down, so the exit sound and
    /// the visible fade wait until it drops below 1.
    /// </summary>
    public void FadeOut(float offset)
    {
        visibility = Visibility.FadeOut;
        fadeProgress = 1f + offset;
    }

    /// <summary>
    /// Destroys any existing highlight objects, then recreates them from the highlight names only
    /// while the objective is fully visible and not complete.
    /// </summary>
    void UpdateHighlights()
    {
        if (highlightBehs != null)
        {
            foreach (UIHighlightBehavior highlightBeh in highlightBehs)
            {
                UnityEngine.Object.Destroy(highlightBeh.gameObject);
            }
            highlightBehs = null;
        }

        if (highlights != null && visibility == Visibility.Visible && !complete)
        {
            highlightBehs = new List<UIHighlightBehavior>();
            foreach (var highlight in highlights)
            {
                highlightBehs.Add(Manager<UIManager>.Instance.AddHighlight(highlight));
            }
        }
    }

    /// <summary>
    /// SetParent runs first, so the parent's children list is updated before the manager sees the
    /// objective. firstTime controls whether onShow fires on the first fade in.
    /// </summary>
    public Objective(Objective parent, string caption, string tooltip = null, bool optional = false, bool complete = false, int progress = 0, int of = 0, bool firstTime = true)
    {
        SetParent(parent);
        this.caption = caption;
        this.tooltip = tooltip;
        this.optional = optional;
        this.complete = complete;
        this.progress = progress;
        this.of = of;
        firstFade = firstTime;

        Manager<ObjectivesManager>.Instance.AddObjective(this);
    }

    public Objective(OctSaveInitializer initializer) { }

    public virtual void Destroyed()
    {
        if (children != null)
        {
            // Runs backwards because each child's Destroy removes it from this list through
            // SetParent(null).
            for (int i = children.Count-1; i >= 0; --i)
            {
                children[i].Destroy();
            }
        }
        if (parent != null)
        {
            SetParent(null);
        }
        Manager<ObjectivesManager>.Instance.RemoveObjective(this);
        destroyed = true;
    }

    public void Destroy()
    {
        // destroying is set before Destroyed runs, so a re-entrant Destroy during teardown returns
        // at once; destroyed is set only at the end.
        if (destroying) { return; }
        destroying = true;
        Destroyed();
    }

    public void Tick(float dt)
    {
        switch (visibility)
        {
            case Visibility.FadeIn:
                {
                    if (fadeProgress <= 0.0f && fadeProgress + dt > 0.0f)
                    {
                        Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("ObjectiveEnter"));
                    }

                    fadeProgress += dt;
                    // Overshoot is clamped to 1 before switching to Visible, keeping progress
                    // within 0 to 1.
                    if (fadeProgress > 1f)
                    {
                        fadeProgress = 1f;
                        visibility = Visibility.Visible;
                        UpdateHighlights();

                        if (firstFade)
                        {
                            firstFade = false;
                            if (onShow != null)
                            {
                                onShow();
                            }
                        }
                    }
                }
                break;

            case Visibility.FadeOut:
                {
                    if (fadeProgress >= 1.0f && fadeProgress - dt < 1.0f)
                    {
                        Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("ObjectiveExit"));
                    }

                    fadeProgress -= dt;
                    if (fadeProgress < 0f)
                    {
                        fadeProgress = 0f;
                        visibility = Visibility.Hidden;
                        UpdateHighlights();
                    }
                }
                break;
        }
    }
}

/*
 * Base runtime step of a tutorial. Each step owns an Objective, nested under its parent's
 * objective or the tutorial's, whose name and tooltip have context variables replaced. When the
 * objective is shown, the step runs the definition's shown operations and adds UI highlights. Tick
 * recomputes ready and complete through the virtual IsReady and IsComplete, which subclasses
 * override. It then sets the objective's visibility and completion and hides highlights when they
 * no longer apply. Destroy runs its teardown only once.
 */
using System;
using System.Collections.Generic;

using UnityEngine;


public class TutorialStep
{
    public Tutorial tutorial { get; private set; }
    public TutorialStepDefinition definition { get; private set; }
    public CompoundTutorialStep parent { get; private set; }
    public bool ready { get; private set; }
    public bool complete { get; private set; }
    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }
    public List<UIHighlightBehavior> highlights { get; private set; }
    public Objective objective { get; protected set; }

    private void CreateObjective()
    {
        if (parent != null)
        {
            // Passing complete means a step recreated in PostLoad after loading starts with its
            // objective already marked complete.
            objective = new Objective(parent.objective, tutorial.context.ReplaceVars(definition.name), tutorial.context.ReplaceVars(definition.tooltip), definition.optional, complete);
        }
        else
        {
            objective = new Objective(tutorial.objective, tutorial.context.ReplaceVars(definition.name), tutorial.context.ReplaceVars(definition.tooltip), definition.optional, complete);
        }
        // Shown runs whenever the objective reports it has been shown.
        objective.AddOnShow(Shown);
    }

    public TutorialStep(Tutorial tutorial, TutorialStepDefinition definition, CompoundTutorialStep parent)
    {
        this.tutorial = tutorial;
        this.definition = definition;
        this.parent = parent;
        CreateObjective();
    }

    public TutorialStep(OctSaveInitializer initializer)
    {

    }

    /// <summary>
    /// The objective is rebuilt on load because the loading constructor does not create one.
    /// </summary>
    public virtual void PostLoad()
    {
        CreateObjective();
    }

    protected virtual void Destroyed()
    {
        HideHighlights();
        if(objective != null)
        {
            objective.FadeOutAndDestroy();
            objective = null;
        }
        destroyed = true;
    }

    public void Destroy()
    {
        // Repeated calls do nothing. destroying is set before Destroyed runs, so a nested Destroy
        // call from an override also returns early.
        if (destroying)
            return;
        destroying = true;
        Destroyed();
    }

    private void Shown()
    {
        foreach (OctScriptOperation op in definition.shownOperations)
        {
            if (op != null)
            {
                op.Execute(tutorial.context);
            }
        }
        ShowHighlights();
    }

    private void ShowHighlights()
    {
        // Highlights are created only if none exist, so repeated shows don't add duplicates. After
        // HideHighlights sets the list back to null, a later show creates them again.
        if (highlights == null && definition.highlights != null)
        {
            highlights = new List<UIHighlightBehavior>();
            foreach (string highlight in definition.highlights)
            {
                highlights.Add(Manager<UIManager>.Instance.AddHighlight(highlight));
            }
        }
    }

    private void HideHighlights()
    {
        if (highlights != null)
        {
            for(int i = highlights.Count - 1; i >= 0; --i)
            {
                UnityEngine.Object.Destroy(highlights[i].gameObject);
            }
            highlights.Clear();
            highlights = null;
        }
    }

    public virtual void Tick(float dt)
    {
        // Recomputed on every tick. Other steps read these values, so they reflect the last time
        // this step ticked.
        ready = IsReady();
        complete = IsComplete();
        if (!ready)
        {
            objective.SetWantsVisible(false);
            HideHighlights();
        }
        else if(complete)
        {
            // A completed child stays visible until its parent completes and then hides.
            // CompoundTutorialStep.CanProgress waits for that hiding.
            objective.SetWantsVisible(parent == null || !parent.complete);
            objective.SetComplete(true);
            HideHighlights();
        }
        else
        {
            objective.SetWantsVisible(true);
            objective.SetComplete(false);
        }
    }

    protected virtual bool IsReady()
    {
        // A child is ready only while its parent is ready and not yet complete.
        if(parent != null)
        {
            if(!parent.ready)
            {
                return false;
            }
            if(parent.complete)
            {
                return false;
            }
        }
        return true;
    }

    protected virtual bool IsComplete()
    {
        return false;
    }

    public virtual bool CanProgress()
    {
        // Optional steps never hold back later in-order siblings.
        return definition.optional || complete;
    }
}

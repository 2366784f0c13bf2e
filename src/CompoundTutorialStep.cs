/*
 * Groups child tutorial steps under one parent step. The constructor builds one runtime child for
 * each child definition, and PostLoad and Tick run the base behavior first and then forward to
 * every child. The group is complete once every non-optional child is complete. It lets later
 * siblings proceed only after all of its children's objectives are hidden. IsReady adds an
 * ordering rule to the base check: with inOrder set, each earlier sibling must be able to
 * progress, whether in the parent's list or in the tutorial's top-level list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Unity.Jobs;
using UnityEngine.Events;

public class CompoundTutorialStep : TutorialStep
{
    public CompoundTutorialStepDefinition compoundDefinition { get { return definition as CompoundTutorialStepDefinition; } }
    public List<TutorialStep> steps { get; private set; }

    public CompoundTutorialStep(Tutorial tutorial, TutorialStepDefinition definition, CompoundTutorialStep parent) : base(tutorial, definition, parent)
    {
        if(compoundDefinition.steps != null)
        {
            steps = new List<TutorialStep>();
            foreach(TutorialStepDefinition d in compoundDefinition.steps)
            {
                // Activator picks the constructor taking (Tutorial, TutorialStepDefinition,
                // CompoundTutorialStep), so every type returned by GetInstanceType must declare
                // one. The base constructor has already built this step's objective, so children
                // can nest their objectives under it.
                steps.Add((TutorialStep)Activator.CreateInstance(d.GetInstanceType(), tutorial, d, this));
            }
        }
    }

    public CompoundTutorialStep(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void PostLoad()
    {
        // Runs first so this step's objective exists before each child recreates its own objective
        // under it.
        base.PostLoad();
        foreach(TutorialStep step in steps)
        {
            step.PostLoad();
        }
    }

    public override void Tick(float dt)
    {
        // The base Tick runs before the children tick, so each child's IsReady sees this tick's
        // ready and complete values for this step.
        base.Tick(dt);
        foreach(TutorialStep step in steps)
        {
            step.Tick(dt);
        }
    }

    protected override bool IsReady()
    {
        if (!base.IsReady())
        {
            return false;
        }
        if (parent != null)
        {
            if (definition.inOrder)
            {
                // Walks backwards over every earlier sibling. If this step sits at index 2,
                // indices 1 and 0 are checked. If IndexOf finds nothing, i starts at -2 and the
                // loop is skipped.
                for (int i = parent.steps.IndexOf(this) - 1; i >= 0; --i)
                {
                    if (!parent.steps[i].CanProgress())
                    {
                        return false;
                    }
                }
            }
        }
        else
        {
            if (definition.inOrder)
            {
                for (int i = tutorial.steps.IndexOf(this) - 1; i >= 0; --i)
                {
                    if (!tutorial.steps[i].CanProgress())
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    protected override bool IsComplete()
    {
        foreach(TutorialStep step in steps)
        {
            // Optional children are ignored, so a group whose children are all optional counts as
            // complete at once.
            if(!step.definition.optional && !step.complete)
            {
                return false;
            }
        }
        return true;
    }

    public override bool CanProgress()
    {
        if(!complete)
        {
            return false;
        }
        foreach(TutorialStep step in steps)
        {
            // Waits until every child objective has actually reached Hidden, not just been marked
            // complete. TutorialStep.Tick hides completed children only once this step is
            // complete.
            if(step.objective.visibility != Objective.Visibility.Hidden)
            {
                return false;
            }
        }
        return true;
    }
}

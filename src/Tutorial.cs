/*
 * Runs one tutorial from its definition. The tutorial holds a reference on a script context, shows
 * an Objective, and creates one step object per step definition. Each Tick runs the definition's
 * operations and ticks every step. Once all non-optional steps are complete, it marks the
 * objective, records completion with TutorialManager and destroys itself. The save constructor
 * leaves everything unset, so PostLoad must rebuild the objective and let the steps restore.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.Analytics;

public class Tutorial
{
    public TutorialDefinition definition { get; private set; }
    public OctScriptContext context { get; private set; }
    public List<TutorialStep> steps { get; private set; } = new List<TutorialStep>();

    [field: OctSaveIgnoreField]
    public Objective objective { get; private set; }
    
    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public Tutorial (TutorialDefinition definition, OctScriptContext context)
    {
        this.definition = definition;
        this.context = context;
        // This reference is balanced by context.Free in Destroyed.
        context.Reference();

        objective = new Objective(null, definition.name, definition.tooltip, false, false, 0, 0, true);
        objective.SetWantsVisible(true);
        // Shown runs the definition's shown operations when the objective is displayed.
        objective.AddOnShow(Shown);
        

        foreach (TutorialStepDefinition stepDef in definition.steps)
        {
            // Each step type must have a constructor taking this tutorial, its definition and a
            // third null argument.
            steps.Add((TutorialStep)Activator.CreateInstance(stepDef.GetInstanceType(), this, stepDef, null));
        }

        // The Tick(0) pass runs after every step exists, so steps can see their siblings.
        foreach (TutorialStep step in steps)
        {
            step.Tick(0);
        }
    }

    public Tutorial(OctSaveInitializer initializer)
    {
        
    }

    public void PostLoad()
    {
        objective = new Objective(null, definition.name, definition.tooltip, false, false, 0, 0, true);
        objective.SetWantsVisible(true);

        foreach (TutorialStep step in steps)
        {
            step.PostLoad();
        }
    }

    protected virtual void Destroyed()
    {
        foreach (TutorialStep step in steps)
        {
            step.Destroy();
        }
        context.Free();
        if (objective != null)
        {
            objective.FadeOutAndDestroy();
            objective = null;
        }
        Manager<TutorialManager>.Instance.SetTutorial(null);
        destroyed = true;
    }

    public void Destroy ()
    {
        if (destroying)
        {
            return;
        }
        // The flag is set before teardown, so a re-entrant Destroy during Destroyed returns at
        // once.
        destroying = true;
        Destroyed();
    }

    void Shown ()
    {
        foreach (OctScriptOperation op in definition.shownOperations)
        {
            if (op != null)
            {
                op.Execute(context);
            }
        }
    }
    
    public virtual void Tick(float dt)
    {
        foreach (OctScriptOperation op in definition.ops)
        {
            if (op != null)
            {
                op.Execute(context);
            }
        }

        // This starts true, so a tutorial with no required steps completes on its first Tick.
        // Optional steps are ticked but never block completion.
        bool complete = true;
        foreach (TutorialStep step in steps)
        {
            step.Tick(dt);

            if (!step.definition.optional)
            {
                complete &= step.complete;
            }
        }
        if (complete)
        {
            objective.SetComplete(true);
            Manager<TutorialManager>.Instance.MarkComplete(definition);

            Destroy();
        }
    }
}

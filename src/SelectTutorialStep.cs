/*
 * Tutorial step whose goal is to select the objects stored under a key in the tutorial's context.
 * Tick counts the list entries whose behavior is in SelectionManager's current selection, looking
 * at actors directly and at pawns through their character, and shows that count against the list
 * length. IsComplete repeats the count and needs every entry selected. It also accepts a single
 * actor or pawn as the value. Any other value, including none, leaves the step incomplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Unity.Jobs;
using UnityEngine.Events;

public class SelectTutorialStep : TutorialStep
{
    public SelectTutorialStepDefinition selectDefinition { get { return definition as SelectTutorialStepDefinition; } }

    private int count;

    public SelectTutorialStep(Tutorial tutorial, TutorialStepDefinition definition, CompoundTutorialStep parent) : base(tutorial, definition, parent)
    {
    }

    public SelectTutorialStep(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if(ready && !complete)
        {
            if(tutorial.context.GetValue(selectDefinition.key) is IList array)
            {
                int of = array.Count;
                int progress = 0;
                foreach (object entry in array)
                {
                    if (entry is Actor actor)
                    {
                        // An actor without a behavior never counts as selected.
                        if(actor.behavior != null && Manager<SelectionManager>.Instance.selected.Contains(actor.behavior))
                        {
                            ++progress;
                        }
                    }
                    else if (entry is Pawn pawn)
                    {
                        // A pawn counts through its character's behavior, not through the pawn
                        // itself.
                        if(pawn.character.behavior != null && Manager<SelectionManager>.Instance.selected.Contains(pawn.character.behavior))
                        {
                            ++progress;
                        }
                    }
                }
                // Entries that are neither Actor nor Pawn still count toward the total. With two
                // selected actors and one other entry, this shows 2 of 3.
                objective.SetProgress(progress);
                objective.SetOf(of);
            }
        }
    }

    protected override bool IsComplete()
    {
        object value = tutorial.context.GetValue(selectDefinition.key);
        if (value is IList array)
        {
            int of = array.Count;
            int progress = 0;
            foreach(object entry in array)
            {
                if (entry is Actor actor)
                {
                    if (actor.behavior != null && Manager<SelectionManager>.Instance.selected.Contains(actor.behavior))
                    {
                        ++progress;
                    }
                }
                else if (entry is Pawn pawn)
                {
                    if (pawn.character.behavior != null && Manager<SelectionManager>.Instance.selected.Contains(pawn.character.behavior))
                    {
                        ++progress;
                    }
                }
            }
            // Every entry must be selected, so any other kind of entry keeps the list short of
            // completion. An empty list completes at once.
            return progress == of;
        }
        else if (value is Actor actor)
        {
            // A single value must itself be in the current selection.
            return Manager<SelectionManager>.Instance.selected.Contains(actor.behavior);
        }
        else if (value is Pawn pawn)
        {
            return Manager<SelectionManager>.Instance.selected.Contains(pawn.character.behavior);
        }
        return false;
    }
}

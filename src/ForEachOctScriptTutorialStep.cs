/*
 * Tracks a condition over each item of a list held in the tutorial's script context. For each
 * entry it writes the entry into the context under the iteration key, scores the condition, and
 * counts the entries that score above zero. Tick shows that count against the list length on the
 * objective and highlights actors that still fail. Destroyed removes those highlights. IsComplete
 * repeats the count and requires every entry to pass. A value that is missing or not a list counts
 * as complete.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Unity.Jobs;
using UnityEngine.Events;

public class ForEachOctScriptTutorialStep : TutorialStep
{
    public ForEachOctScriptTutorialStepDefinition forEachDefinition { get { return definition as ForEachOctScriptTutorialStepDefinition; } }

    private int count;

    public ForEachOctScriptTutorialStep(Tutorial tutorial, TutorialStepDefinition definition, CompoundTutorialStep parent) : base(tutorial, definition, parent)
    {
        if(tutorial.context.GetValue(forEachDefinition.key) is IList array)
        {
            count = array.Count;
        }
        else
        {
            count = 0;
        }
    }

    public ForEachOctScriptTutorialStep(OctSaveInitializer initializer) : base(initializer)
    {

    }

    protected override void Destroyed()
    {
        if (tutorial.context.GetValue(forEachDefinition.key) is IList array)
        {
            // Turns off the highlight on every actor currently in the list, whether or not Tick
            // had turned it on.
            foreach (object entry in array)
            {
                if (entry is Actor actor)
                {
                    actor.SetHighlighted(false);
                }
            }
        }
        base.Destroyed();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Progress is only refreshed while the step is ready and not yet complete, so the last
        // shown count stays once it completes.
        if(ready && !complete)
        {
            if(tutorial.context.GetValue(forEachDefinition.key) is IList array)
            {
                int of = array.Count;
                int progress = 0;
                foreach (object entry in array)
                {
                    if(entry is Actor actor)
                    {
                        // The condition is scored with this actor as the iteration value. A score
                        // of exactly 0 highlights the actor as still to be done, and any other
                        // score removes the highlight.
                        tutorial.context.SetValue(forEachDefinition.iterationKey, entry);
                        actor.SetHighlighted(forEachDefinition.condition.Score(tutorial.context) == 0f);
                    }

                    // The entry is written again for every item, actors or not, before the
                    // counting score. After the loop the context still holds the last entry.
                    tutorial.context.SetValue(forEachDefinition.iterationKey, entry);
                    if (forEachDefinition.condition.Score(tutorial.context) > 0f)
                    {
                        ++progress;
                    }
                }
                // For example, 3 of 5 entries scoring above zero shows progress 3 of 5.
                objective.SetProgress(progress);
                objective.SetOf(of);
            }
        }
    }

    protected override bool IsComplete()
    {
        if(tutorial.context.GetValue(forEachDefinition.key) is IList array)
        {
            int of = array.Count;
            int progress = 0;
            foreach(object entry in array)
            {
                tutorial.context.SetValue(forEachDefinition.iterationKey, entry);
                if(forEachDefinition.condition.Score(tutorial.context) > 0f)
                {
                    ++progress;
                }
            }
            // Every entry must pass. An empty list gives 0 == 0 and so completes at once.
            return progress == of;
        }
        else
        {
            return true;
        }
    }
}

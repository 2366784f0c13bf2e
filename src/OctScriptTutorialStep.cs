/*
 * Tutorial step that completes once its script condition scores above zero against the tutorial's
 * shared context.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Unity.Jobs;
using UnityEngine.Events;

public class OctScriptTutorialStep : TutorialStep
{
    public OctScriptTutorialStepDefinition octScriptDefinition { get { return definition as OctScriptTutorialStepDefinition; } }

    public OctScriptTutorialStep(Tutorial tutorial, TutorialStepDefinition definition, CompoundTutorialStep parent) : base(tutorial, definition, parent)
    {
    }

    public OctScriptTutorialStep(OctSaveInitializer initializer) : base(initializer)
    {

    }

    protected override bool IsComplete()
    {
        // Checked on every Tick through TutorialStep. Without a condition the step never
        // completes, so it can only let siblings progress if it is optional.
        return (octScriptDefinition.condition != null && octScriptDefinition.condition.Score(tutorial.context) > 0f);
    }
}

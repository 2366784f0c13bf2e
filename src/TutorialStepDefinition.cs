/*
 * Step data loaded as OctDatGlobal entries. The base class holds text, flags, highlights and
 * operation lists, and each subclass adds the fields its step reads. GetInstanceType names the
 * runtime class, so CompoundTutorialStep can create the matching step through Activator. The base
 * type yields a plain TutorialStep, which never completes by itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class TutorialStepDefinition : OctDatGlobal
{
    public string name;
    public string tooltip;
    public bool optional;
    /// <summary>
    /// Defaults to true. In CompoundTutorialStep.IsReady it makes a step wait until each earlier
    /// sibling can progress.
    /// </summary>
    public bool inOrder = true;
    /// <summary>
    /// Each id is passed to UIManager.AddHighlight when the objective is shown. A null list adds no
    /// highlights.
    /// </summary>
    public List<string> highlights;
    public List<OctScriptOperation> relevantOperations = new List<OctScriptOperation>();
    /// <summary>
    /// Executed against the tutorial context each time the step's objective is shown.
    /// </summary>
    public List<OctScriptOperation> shownOperations = new List<OctScriptOperation>();

    public TutorialStepDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public virtual Type GetInstanceType()
    {
        return typeof(TutorialStep);
    }
}

public class SelectTutorialStepDefinition : TutorialStepDefinition
{
    /// <summary>
    /// Context key whose value is a list of actors or pawns, or a single actor or pawn.
    /// </summary>
    public string key;

    public SelectTutorialStepDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override Type GetInstanceType()
    {
        return typeof(SelectTutorialStep);
    }
}

public class OctScriptTutorialStepDefinition : TutorialStepDefinition
{
    public OctScriptCondition condition;

    public OctScriptTutorialStepDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override Type GetInstanceType()
    {
        return typeof(OctScriptTutorialStep);
    }
}

public class ForEachOctScriptTutorialStepDefinition : TutorialStepDefinition
{
    public string key;
    /// <summary>
    /// Context key where each list entry is written before the condition is scored for it.
    /// </summary>
    public string iterationKey;
    public OctScriptCondition condition;

    public ForEachOctScriptTutorialStepDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override Type GetInstanceType()
    {
        return typeof(ForEachOctScriptTutorialStep);
    }
}

public class CompoundTutorialStepDefinition : TutorialStepDefinition
{
    public List<TutorialStepDefinition> steps;

    public CompoundTutorialStepDefinition(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override Type GetInstanceType()
    {
        return typeof(CompoundTutorialStep);
    }
}

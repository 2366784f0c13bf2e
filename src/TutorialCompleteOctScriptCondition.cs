/*
 * Script condition that scores 1 when TutorialManager has recorded its configured tutorial as
 * completed and 0 otherwise. This lets scripts and tutorial steps wait on another tutorial.
 */
using UnityEngine;
using UnityEngine.UI;
public class TutorialCompleteOctScriptCondition : OctScriptCondition
{
    public TutorialDefinition tutorial;

    public TutorialCompleteOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override float Score(OctScriptContext context)
    {
        return Manager<TutorialManager>.Instance.IsComplete(tutorial) ? 1f : 0f;
    }
}

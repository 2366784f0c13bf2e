/*
 * Script operation that runs the base Execute and then records its configured tutorial definition
 * as completed in TutorialManager. Running it again does not add a duplicate.
 */
using UnityEngine;
using UnityEngine.UI;
public class MarkTutorialCompleteOctScriptOperation : OctScriptOperation
{
    public TutorialDefinition tutorial;

    public MarkTutorialCompleteOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Execute(OctScriptContext context)
    {
        base.Execute(context);
        Manager<TutorialManager>.Instance.MarkComplete(tutorial);
    }
}

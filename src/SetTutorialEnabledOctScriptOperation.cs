/*
 * Script operation that writes its enabled flag to the guided-experience game setting.
 * TutorialManager.TutorialEnabledChanged reads this same setting.
 */
using UnityEngine;
using UnityEngine.UI;

public class SetTutorialEnabledOctScriptOperation : OctScriptOperation
{
    public bool enabled;

    public SetTutorialEnabledOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Execute(OctScriptContext context)
    {
        base.Execute(context);
        Manager<SettingsManager>.Instance.SetGameBoolValue("Oct.Settings.Game.GuidedExperience", enabled);
    }
}

/*
 * Colors used by the ability UI, loaded as a shared asset group.
 */
using TMPro;
using UnityEngine;

public class AbilityUIAssets : UIAssets 
{
    private static AbilityUIAssets instance = null;
    /// <summary>
    /// Cached after the first successful lookup; a null or wrongly typed result is looked up again
    /// on the next access.
    /// </summary>
    public static AbilityUIAssets Instance { get { if (instance == null) instance = Manager<UIManager>.Instance.GetAssets("Oct.UI.Abilities") as AbilityUIAssets; return instance;  } }

    public Color manaColor;

    public Color largeManaColor;
    public Color largeStaminaColor;

    public Color cooldownSkillReadyColor;
    public Color cooldownSkillActiveColor;
    public Color cooldownSkillRechargingColor;
    public Color cooldownSkillDisabledColor;

    public AbilityUIAssets(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}

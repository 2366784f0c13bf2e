/*
 * A tile prop flag that shows a kingdom emblem. New flags take their faction's kingdom emblem. The
 * Emblem property opens a selection popup listing "None" and every known emblem, and the chosen
 * one is stored and pushed to the prop's materials. FlagPropMaterialSettings pairs a reference
 * material with an emblem.
 */
using UnityEngine;

public class FlagPropActor : TilePropActor, IFlagActor
{
    public FlagPropBehavior flagBeh
    {
        get { return behavior as FlagPropBehavior; }
    }

    public KingdomEmblem emblem { get; private set; }

    public FlagPropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction)
    {
        // A faction without a kingdom leaves the emblem null, which shows as "None".
        if (faction != null && faction.kingdom != null)
        {
            emblem = faction.kingdom.emblem;
        }
    }

    /// <summary>
    /// Unlike the placement constructor, this one does not read the faction's emblem.
    /// </summary>
    public FlagPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    private void ChooseEmblem()
    {
        UIWindowBehavior popup = Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
        UISelectionPopupWindowContents content = popup.InstanceContents<UISelectionPopupWindowContents>();

        content.AddOption("None");
        foreach (KingdomEmblem emblem in Manager<KingdomManager>.Instance.emblems)
        {
            content.AddOption(emblem.name, emblem);
        }

        content.AddCallback(EmblemChosen);
    }

    /// <summary>
    /// Any value that is not a KingdomEmblem, such as whatever the "None" option carries, clears
    /// the emblem. Materials are refreshed only when a prop behaviour exists.
    /// </summary>
    private void EmblemChosen(string name, object emblem)
    {
        this.emblem = emblem as KingdomEmblem;
        if (this.propBeh != null)
        {
            propBeh.UpdatePropMats(this.type);
        }
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        visitor.VisitSharedChoiceProperty("Emblem", this.emblem != null ? this.emblem.name : "None", ChooseEmblem);
    }

    /// <summary>
    /// Only a material named exactly "WavingFlag" takes the flag treatment.
    /// </summary>
    public bool UseFlagMaterial(string materialName)
    {
        return materialName == "WavingFlag";
    }
}

public struct FlagPropMaterialSettings
{
    public Material reference;
    public KingdomEmblem emblem;

    public FlagPropMaterialSettings(Material reference, KingdomEmblem emblem)
    {
        this.reference = reference;
        this.emblem = emblem;
    }
}

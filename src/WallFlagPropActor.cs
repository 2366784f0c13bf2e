/*
 * Wall-mounted flag that carries a kingdom emblem. It starts with its faction's kingdom emblem.
 * When the type enables emblems, it offers an Emblem property whose popup lets the player pick an
 * emblem or none, then refreshes the prop's materials.
 */
using UnityEngine;

public class WallFlagPropActor : WallAttachedPropActor, IFlagActor {

    public FlagPropBehavior flagBeh => behavior as FlagPropBehavior;

    public WallFlagPropType flagType => type as WallFlagPropType;
    
    public KingdomEmblem emblem { get; private set; }

    public WallFlagPropActor(PropType type, int prefab, WallPos wallPos, Faction faction) : base(type, prefab, wallPos, faction) {
        // Without a faction or kingdom the emblem stays null, which the property shows as None.
        if (faction != null && faction.kingdom != null) {
            this.emblem = faction.kingdom.emblem;
        }
    }

    public WallFlagPropActor(OctSaveInitializer initializer) : base(initializer) {

    }

    private void ChooseEmblem() {
        var selectionPopupContents = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
        // The None option carries a null value, so picking it clears the emblem in EmblemChosen.
        selectionPopupContents.AddOption("None", null, null);
        foreach (KingdomEmblem emblem in Manager<KingdomManager>.Instance.emblems) {
            selectionPopupContents.AddOption(emblem.name, emblem, null);
        }
        selectionPopupContents.AddCallback(EmblemChosen);
    }

    private void EmblemChosen(string name, object emblem) {
        this.emblem = emblem as KingdomEmblem;
        if(propBeh != null) propBeh.UpdatePropMats(type);
    }

    public override void VisitProperties(IActorPropertyVisitor visitor) {
        base.VisitProperties(visitor);
        if (flagType.emblem) {
            visitor.VisitSharedChoiceProperty("Emblem", emblem != null ? emblem.name : "None", ChooseEmblem, true, true);
        }
    }
}

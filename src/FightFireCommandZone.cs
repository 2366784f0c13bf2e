/*
 * A zone that creates "Fight Fire" commands. Adding or removing a tile tells the FireManager to
 * fight or ignore the fires above it, and the zone offers a shared "Destroy" button.
 */
using UnityEngine;

public class FightFireCommandZone : CommandZone {
	public FightFireCommandZone (ZoneType type) : base(type) {
		commandType = Manager<CommandManager>.Instance.GetCommandType("Fight Fire");
	}
	
	public FightFireCommandZone(OctSaveInitializer initializer) : base(initializer) { }

	public override void AddTile (TilePos tile) {
		base.AddTile(tile);
		Manager<FireManager>.Instance.FightFiresAbove(tile);
	}
	
	public override void RemoveTile (TilePos tile) {
		base.RemoveTile(tile);
		Manager<FireManager>.Instance.IgnoreFiresAbove(tile);
	}

	public override void VisitProperties (IActorPropertyVisitor visitor) {
		base.VisitProperties(visitor);
		
		visitor.VisitSharedButtonProperty("Destroy", Destroy, true);
	}

	public override string GetName() {
		return "Fire Fighting Zone";
	}
}

/*
 * Tills one farm tile. CanExecute requires a path to the tile and an instanced item in the Primary
 * slot that has a Damage stat. Tick completes as soon as the tile's terrain substance is tilled
 * soil. Until then it walks to within 0.25 of the tile and runs TillSoilVerb.
 */
using System;
using UnityEngine;
 
public class TillSoilCommand : FarmTileCommand
{
	public override string RelevantSkill()
	{
		return "Farming";
	}
 
	public TillSoilCommand(Actor owner, FarmZone farm, TilePos tile) : base(owner, farm, tile) {}
 
	public TillSoilCommand(OctSaveInitializer initializer) : base(initializer) {}
 
	public override string ToString ()
	{
		return "Till Soil";
	}
 
	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, Action<UnityEngine.Vector3> visitor)
	{
		visitor((Vector3)tile);
	}
 
	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (!CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}
		// The result is null both when the Primary slot is empty and when the equipped item is not
		// an InstancedItem; both cases are reported as needing a weapon.
		InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon == null)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		if (!weapon.HasStat("Damage"))
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		return true;
	}
 
	public override void Tick(float dt)
	{
		base.Tick(dt);
		
		// This check comes first, so a tile already tilled completes the command without any
		// walking.
		if (Manager<TerrainManager>.Instance.TileSubstance(terrainTile) == Manager<FarmingManager>.Instance.tilledSoil) {
			Complete();
			return;
		}
		
		// Completed or interrupted verbs are cleared so the next step is chosen below; only a
		// failed GotoVerb blocks.
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		
		if (bodyVerb == null) {
			if (GetPathingTargetDistance(executor.character) > 0.25f) {
				// The GotoVerb has no actor target; it walks to the tile's pathing reference
				// position.
				AttemptTransitionToVerb(new GotoVerb(null, GetPathingTargetRefPos(), true, RelevantSkill(), 0.25f));
			} else {
				AttemptTransitionToVerb(new TillSoilVerb(terrainTile));
			}
		}
	}
}

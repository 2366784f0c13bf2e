/*
 * Plants the farm's foliage type in one farm slot. Valid requires a live farm with a foliage type,
 * and CanExecute blocks unless seeds are carried or can be fetched. Tick completes once the slot
 * holds foliage. Otherwise it withdraws seeds through a child command when the inventory has none,
 * walks to the slot, and runs the planting verb.
 */
using UnityEngine;

public class PlantFoliageCommand : FarmSlotCommand {
	/// <summary>
	/// Blocked code used when no matching seed item can be had.
	/// </summary>
	public const int PLANT_FOLIAGE_COMMAND_BLOCKED_NO_RESOURCES = 5000;

	public override string RelevantSkill() { return "Farming"; }
	public PlantFoliageCommand(Actor owner, FarmZone farm, FarmSlotPos slotPos) : base(owner, farm, slotPos) { }
	public PlantFoliageCommand(OctSaveInitializer initializer) : base(initializer) { }

	public override string ToString() {
		if (this.farm.foliageType != null) return "Planting " + this.farm.foliageType.name;
		return "Planting seeds";
	}

	public override bool Valid() {
		if (!base.Valid()) return false;

		if (farm == null) return false;
		if (farm.destroyed) return false;
		if (farm.foliageType == null) return false;

		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		if (!HasOrCanGetSeeds(forExecutor.character)) {
			BlockedFor(forExecutor, PLANT_FOLIAGE_COMMAND_BLOCKED_NO_RESOURCES, "Need " + farm.foliageType.plantItemFilter);
			return false;
		}

		return true;
	}

	/// <summary>
	/// Seeds already in the inventory are enough. Otherwise the player faction must report some
	/// available, and the item manager must find an actor holding them for this character; both
	/// checks must pass.
	/// </summary>
	private bool HasOrCanGetSeeds(Character character) {
		if (character.inventory.CountByFilter(farm.foliageType.plantItemFilter) == 0) {
			if (Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(farm.foliageType.plantItemFilter) == 0)
				return false;
			
			if (!Manager<ItemManager>.Instance.HasActorOfFilter(character, farm.foliageType.plantItemFilter))
				return false;
		}

		return true;
	}

	public override ResearchEntry ResearchEntry() {
		return this.farm.foliageType.plantResearchEntry;
	}

	protected override Actor ResearchAt() { return farm; }

	public override void Tick(float dt) {
		base.Tick(dt);

		Character executee = (Character) this.executor.actor;

		// This runs before verb handling, so foliage appearing in the slot ends the command
		// whoever planted it.
		if (farm.GetFoliage(this.slotPos) != null) {
			Complete();
			return;
		}

		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				bodyVerb = null;
			} else if (this.bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (this.bodyVerb.failed) {
				if (this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}

		if (this.bodyVerb == null) {
			if (this.executor.character.inventory.CountByFilter(farm.foliageType.plantItemFilter) == 0) {
				// Withdraws at least one seed, up to the stack limit for the seed filter, and
				// blocks if the child cannot start. Returning here leaves the walk and planting
				// for a later tick.
				if (!this.AttemptExecuteChild(new WithdrawItemsCommand(this.executor.character, farm.foliageType.plantItemFilter, 1, Manager<ItemManager>.Instance.StackLimit(farm.foliageType.plantItemFilter), "Farming"))) {
					this.Blocked();
				}
				return;
			} 

			Vector3 slotPosition = farm.GetSlotPosition(this.slotPos);
			// The character must be within 0.25 of the slot, ignoring floor height, before
			// planting starts.
			if (OctoberMath.DiffIgnoreFloorHeight(slotPosition, this.executor.character.pos).magnitude > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(null, slotPosition, true, "Farming"));
			} else {
				AttemptTransitionToVerb(new PlantFoliageVerb(farm, slotPos));
			}
			return;
		}
	}

	/// <summary>
	/// Uses the foliage type's own name when it is a FoliageType, else the given default.
	/// </summary>
	public override string GetCommandNoun(string defaultNoun) {
		if (farm.foliageType is FoliageType t) return t.name;
		else return defaultNoun;
	}
}

/*
 * Keeps a fuel burner prop stocked by fetching its fuel type and depositing it into the prop's
 * inventory. CanExecute blocks when the player faction has no available fuel or none can be found
 * for this character. Tick completes once the burner's fuel reaches three quarters of capacity.
 * Otherwise it withdraws fuel until the carried durability covers full capacity, then walks to the
 * prop and deposits. Destroy clears the burner's record of this command.
 */
using UnityEngine;

public class RefuelPropCommand : Command {
	protected FuelBurnerPropFacet target;

	public override string RelevantSkill() { return "Hauling"; }

	public RefuelPropCommand(Actor owner, FuelBurnerPropFacet target) : base(owner) {
		this.target = target;
	}

	public RefuelPropCommand(OctSaveInitializer initializer) : base(initializer) { }

	protected override void Destroy() {
		if (target != null) target.ClearRefuelCommand(this);
		base.Destroy();
	}

	public override float GetHeuristic(CommandCharacterFacet forExecutor) {
		return (target.prop.pos - forExecutor.character.pos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor) {
		visitor(target.prop.pos);
	}

	public override string ToString() {
		return "Refueling " + target.prop.GetName();
	}

	public override bool Valid() {
		if (!base.Valid()) return false;
		if (target == null) return false;
		if (target.destroyed) return false;
		if (target.prop.destroyed) return false;
		if(!target.prop.buildComplete) return false;
		if (target.prop.inCrate != null) return false;

		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;
		if (Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(target.fuelBurnerType.fuelType) == 0) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + target.fuelBurnerType.fuelType);
			return false;
		}

		if (!Manager<ItemManager>.Instance.HasActorOfFilter(forExecutor.character, target.fuelBurnerType.fuelType)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + target.fuelBurnerType.fuelType);
			return false;
		}

		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		Character executee = (Character) this.executor.actor;

		if (target == null || target.destroyed) {
			Complete();
			return;
		}

		// Capacity is a full stack at maximum durability. Example: stack limit 10 and durability
		// 100 give 1000, so the command completes at 750 fuel.
		float fuelCapacity = target.fuelBurnerType.fuelType.stackLimit * target.fuelBurnerType.fuelType.maxDurability;
		// Refreshes the burner's fuel before it is compared against 75% of capacity.
		target.UpdateFuel();
		if (target.fuel >= target.fuelBurnerType.fuelType.stackLimit * target.fuelBurnerType.fuelType.maxDurability * 0.75f) {
			Complete();
			return;
		}

		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.interrupted) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.failed) {
				if (this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					this.bodyVerb = null;
				}
			}
		}

		if (this.bodyVerb == null) {
			int carriedFuel = 0;
			float carriedFuelValue = 0;
			// Sums the durability of every carried instance of the fuel type, with carriedFuel
			// counting the instances.
			foreach (Item item in this.executor.character.inventory.items) {
				if (item is StackedItem si && item.type == target.fuelBurnerType.fuelType) {
					foreach (StackedItemInstance sii in si.instances) {
						carriedFuelValue += sii.durability;
						carriedFuel++;
					}
				}
			}

			// Carried durability is compared with full capacity, not with what the burner lacks.
			// The withdrawal asks for at least one more unit than is carried, with its upper bound
			// never below that.
			if (fuelCapacity > carriedFuelValue) {
				if (!this.AttemptExecuteChild(new WithdrawItemsCommand(this.executor.character, target.fuelBurnerType.fuelType, carriedFuel + 1, Mathf.Max(Manager<ItemManager>.Instance.StackLimit(target.fuelBurnerType.fuelType), carriedFuel + 1), "Hauling"))) {
					this.Blocked();
				}
			} else {
				// Within 0.25 of the prop it deposits fuel; otherwise it walks to the prop's tile.
				if (target.prop.GetPathingTargetDistance(executee) > 0.25f) {
					this.AttemptTransitionToVerb(new GotoVerb(target.prop, (Vector3)target.prop.tilePos, true, "Hauling"));
				} else {
					this.AttemptTransitionToVerb(new DepositItemVerb(target.prop.inventory, target.fuelBurnerType.fuelType, 1, int.MaxValue));
				}
			}
			return;
		}
	}
}

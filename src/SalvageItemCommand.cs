/*
 * Salvages an item at a workbench prop. CanExecute picks a reachable workbench of the item type's
 * salvageAt kind and works out which fuel burner powers it. It hands both to Assigned through the
 * casting context under "workbench" and "burner". Assigned reserves the workbench, a separate
 * burner and the actor holding the item, and Unassigned releases them. Each Tick keeps the burner
 * usable, clears or fills the workbench's item slot with child move or haul commands, walks the
 * executor to the bench and then runs SalvageItemVerb.
 */
using UnityEngine;

public class SalvageItemCommand : Command
{
	/// <summary>
	/// The item to salvage; its type definition supplies the workbench kind and its destroyed flag
	/// is checked in Valid.
	/// </summary>
	public Item item {
		get; 
		private set;
	}

	public override string RelevantSkill() { return "Crafting"; }

	public SalvageItemCommand(OctSaveInitializer initializer) : base(initializer) {}
	public SalvageItemCommand(Actor owner, Item item) : base(owner) {
		this.item = item;
		// Only this constructor reports the salvage action to the tips manager; the save-loading
		// constructor does not.
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Salvage.Salvage");
	}

	public override string ToString() {
		if (item != null) {
			return "Salvaging " + item.type.definition.GetName();
		}
		return "Salvaging";
	}

	/// <summary>
	/// Valid only checks that the item exists and is not destroyed; workbench and fuel availability
	/// are checked in CanExecute.
	/// </summary>
	public override bool Valid() {
		if (!base.Valid()) return false;
		if (item == null) return false;
		if (item.destroyed) return false;
		return true;
	}

	/// <summary>
	/// Block reasons for this command, passed to BlockedFor when a burner may not be lit or has no
	/// fuel that can be supplied.
	/// </summary>
	public const int SALVAGE_ITEM_COMMAND_BLOCKED_CANNOT_LIGHT = 5000;
	public const int SALVAGE_ITEM_COMMAND_BLOCKED_NO_FUEL = 5001;

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		// An item in any inventory, even the executor's, blocks salvage; the message names the
		// carrying actor.
		if (item.inInventory != null) {
			BlockedFor(forExecutor, Command.COMMAND_BLOCKED_CARRIED, "Carried by " + item.inInventory.actor.GetName());
			return false; 
		}

		float workbenchWeight;
		// The predicate scores each completed prop 0 to reject it and 2 to accept it, so every
		// acceptable workbench scores the same; the weight output is not used afterwards.
		var workbench = (WorkbenchPropActor)Manager<PropManager>.Instance.HighestScoringPropByPred(
			delegate(PropActor prop) {
			// Rejects props reserved by another character, unfinished, of the wrong type or not
			// pathable for the interact verb.
			if (prop.reservedBy != null && prop.reservedBy != forExecutor.character) return 0f;
				if (!prop.buildComplete) return 0f;
				if (prop.type != item.type.definition.salvageAt) return 0f;
				if (!prop.CanPathTo(forExecutor.actor, "interact")) return 0f;
				var workbench = (WorkbenchPropActor)prop;
			// A bench without its own burner that requires a nearby one is rejected when no
			// pathable heat source is found with range 3 and depth 3, the same search repeated
			// below and in Tick.
			if (workbench.fuelBurner == null
					&& workbench.workbenchType.requireNearbyBurner
					&& Manager<PropManager>.Instance.CastHeatSource(
						workbench.tilePos, workbench.faction, /*heatRange*/ 3, /*heatDepth*/ 3, forExecutor.character, /*pathable*/ true
					) == null
			) return 0f;
				return 2f;
			}, out workbenchWeight, PropState.Completed
		);
		if (workbench == null) {
			BlockedFor(forExecutor, Command.COMMAND_BLOCKED_REQUIRES, "Need Available " + item.type.definition.salvageAt.name);
			return false;
		}
		if (workbench != null) {
			// The bench's own burner takes precedence; a nearby heat source is looked up only when
			// the bench has none and requires one, so a bench needing neither leaves burner null
			// and skips the fuel checks.
			FuelBurnerPropFacet burner = null;
			if (workbench.fuelBurner != null) {
				burner = workbench.fuelBurner;
			} else if (workbench.workbenchType.requireNearbyBurner) {
				burner = Manager<PropManager>.Instance.CastHeatSource(
					workbench.tilePos, workbench.faction, /*heatRange*/ 3, /*heatDepth*/ 3, forExecutor.character, /*pathable*/ true
				);
				if (burner == null) {
					BlockedFor(forExecutor, Command.COMMAND_BLOCKED_REQUIRES, "Requires Available Nearby Heat Source");
					return false;
				}
			}
			if (burner != null) {
				if (burner.mode == "Never") {
					BlockedFor(forExecutor, SALVAGE_ITEM_COMMAND_BLOCKED_CANNOT_LIGHT, "Not Allowed To Light " + burner.prop.type.name);
					return false;
				}
				// An empty burner is still acceptable when its refuel command can run as a child
				// of this command; otherwise the no-fuel reason is given.
				if (burner.fuel == 0) {
					if (burner.refuelCommand == null) {
						BlockedFor(forExecutor, SALVAGE_ITEM_COMMAND_BLOCKED_NO_FUEL, burner.prop.type.name + " Has Insufficient Fuel");
						return false;
					} else {
						if (!burner.refuelCommand.CanExecute(forExecutor, null, this, micro)) {
							BlockedFor(forExecutor, SALVAGE_ITEM_COMMAND_BLOCKED_NO_FUEL, burner.prop.type.name + " Has Insufficient Fuel");
							return false;
						}
					}
				}
			}
		
			// Without a casting context the checks still run but nothing is passed on, and
			// Assigned then returns false because it finds no workbench.
			if (castingContext != null) {
				castingContext.SetValue("workbench", workbench);
				castingContext.SetValue("burner", burner);
			}
		}
		return true;
	}

	/// <summary>
	/// Set by Assigned and released by Unassigned; all three are held as reservations while the
	/// command is assigned.
	/// </summary>
	ItemActor itemActor;
	WorkbenchPropActor workbench;
	FuelBurnerPropFacet burner;

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;

		WorkbenchPropActor castWorkbench;
		// Reservation order is workbench, then burner, then the actor holding the item; any failed
		// reservation makes assignment fail.
		if ((castWorkbench = castingContext.GetValue<WorkbenchPropActor>("workbench")) != null) {
			if (executor.actor.TryReserve(castWorkbench, BlockToCancelReservation)) {	
				this.workbench = castWorkbench;
			} else {
				return false;
			}
		} else {
			return false;
		}

		this.burner = castingContext.GetValue<FuelBurnerPropFacet>("burner");
		// A burner that belongs to the workbench shares its prop, so it is reserved only when it
		// sits on a different prop.
		if (burner != null && burner.prop != workbench && !executor.actor.TryReserve(burner.prop, BlockToCancelReservation)) {
			return false;
		}

		this.itemActor = item.inActor;
		if (item.inActor != null) {
			if (executor.actor.TryReserve(item.inActor, BlockToCancelReservation)) {
				itemActor = item.inActor;
			} else {
				return false;
			}
		} else {
			return false;
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		// Mirrors Assigned: the burner prop is released only when it differs from the workbench,
		// so the same prop is not released twice.
		if (burner != null && burner.prop != workbench) {
			fromExecutor.actor.ReleaseIfReserved(burner.prop, BlockToCancelReservation);
			burner = null;
		}
		if (workbench != null) {	
			fromExecutor.actor.ReleaseIfReserved(workbench, BlockToCancelReservation);
			workbench = null;
		}
		if (itemActor != null) {
			fromExecutor.actor.ReleaseIfReserved(itemActor, BlockToCancelReservation);
			itemActor = null;
		}

		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		var character = (Character)executor.actor;
		if (item == null) {
			Blocked(0, null);
			return;
		}
		if (workbench == null) {
			Blocked(0, null);
			return;
		}
		if (workbench.destroyed) {
			Blocked(0, null);
			return;
		}
		// A completed or interrupted verb just clears so the next step is chosen below; a failed
		// walk blocks with the path-failed reason, while other failed verbs are retried.
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED, null); return;
				}
				bodyVerb = null;
			}
		}

		if (bodyVerb == null) {
			// Between verbs, a burner that is unbuilt or no longer usable is replaced when it is a
			// separate prop: it is released and a new nearby heat source is cast and reserved. The
			// workbench's own burner is kept and only refuelled.
			if (burner != null) {
				bool needNewBurner = false;
				if (!burner.prop.buildComplete) {
					needNewBurner = true;
				} 
				else if (!burner.IsUsable()) {
					needNewBurner = true;
				}
				if (needNewBurner) {
					if (burner.prop != workbench) {
						executor.actor.ReleaseIfReserved(burner.prop, BlockToCancelReservation);
						burner = Manager<PropManager>.Instance.CastHeatSource(
							workbench.tilePos, workbench.faction, /*heatRange*/ 3, /*heatDepth*/ 3, executor.character, /*pathable*/ true
						);
						if (burner != null) {
							executor.actor.TryReserve(burner.prop, BlockToCancelReservation);
						} else {
							Blocked(0, null);
							return;
						}
					}
					// A still unusable burner needs its refuel command to run as a child; with no
					// refuel command the command blocks.
					if (!burner.IsUsable()) {
						if (burner.refuelCommand == null) {
							Blocked(0, null);
							return;
						} else {
							if (!AttemptExecuteChild(burner.refuelCommand)) {
								Blocked(0, null);
								return;
							}
						}
					}
				}	
			}
			// The workbench slot decides the step. If it holds our item, the executor walks to
			// within 0.25 of the bench for interact and then salvages. If it holds another item,
			// that item is moved away first. If it is empty, our item is hauled into the slot. A
			// fresh command therefore hauls first, and later ticks walk and salvage.
			if (workbench.item != null) {
				if (workbench.item == itemActor) {
					if (workbench.GetPathingTargetDistance(character, "interact") > 0.25f) {
						AttemptTransitionToVerb(new GotoVerb(
							// target
							workbench,
							// targetPos
							workbench.pos,
							// allowPartialCompletion
							true,
							// relevantSkill
							RelevantSkill(),
							// completeDist
							0.25f,
							// verb
							"interact"
						));
					} else {
						AttemptTransitionToVerb(new SalvageItemVerb(
							// workbench
							workbench,
							// burner
							burner,
							// item
							itemActor,
							// relevantSkill
							RelevantSkill()
						));
					}
				} else {
					// Reuses the other item's existing move command when it has one, instead of
					// creating a second.
					if (workbench.item.moveCommand != null) {
						if (AttemptExecuteChild(workbench.item.moveCommand)) {
							return;
						}
					} else {
						if (AttemptExecuteChild(
							new MoveItemCommand(executor.actor, workbench.item)
						)) {
							return;
						}
					}
					Blocked(0, null);
				}
			} else {
				if (
					!AttemptExecuteChild(
						new HaulItemCommand(
							executor.character, itemActor, new ItemTargetPos(workbench.itemSlot), "Crafting"
						)
					)
				) {
					Blocked(0, null);
				}
			}
		}
	}
}

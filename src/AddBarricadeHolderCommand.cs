/*
 * Installs a barricade holder on a door after getting the door type's barricade items into the
 * door's inventory. CanExecute checks reachability, an equipped Primary item with a Damage stat
 * and a finished door. For the player faction it also checks for enough matching items across the
 * door, the executor and the faction's stock. Tick completes if the door is gone or already has a
 * holder. Otherwise it runs a DepositItemsCommand child for any shortfall, or walks to the door
 * and runs the holder verb.
 */
using UnityEngine;

public class AddBarricadeHolderCommand : Command {
	/// <summary>
	/// GetBlockedReason maps code 5000 to the incomplete-door text. Code 5001 is passed to
	/// BlockedFor together with its own text.
	/// </summary>
	public int ADD_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE = 5000;
	public const int ADD_BARRICADE_HOLDER_COMMAND_BLOCKED_RESOURCES = 5001;

    private DoorPropActor target;

    public override string RelevantSkill() {
        return "Building";
    }

    public AddBarricadeHolderCommand(Actor owner, DoorPropActor target) : base(owner) {
        this.target = target;
    }

    public AddBarricadeHolderCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        visitor.Invoke(target.pos);
    }

    public override string ToString() {
        if(target != null) {
            return "Adding Lock to "+target.GetName();
        }
        return "Adding Lock to Door";
    }
    
    public override ResearchEntry ResearchEntry() {
		return target.doorType.barricadeResearchEntry;
	}

	public override string GetBlockedReason(int code) {
		if(code == ADD_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE) {
			return "Door Incomplete";
		}
        return base.GetBlockedReason(code);
	}
    
    public override bool Valid() {
        if(!base.Valid()) return false;
        if(target == null) return false;
        if(target.destroyed) return false;
        return true;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		if(!target.CanPathTo(forExecutor.actor, null)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

        InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        
		if(weapon == null) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}

		if(!weapon.HasStat("Damage")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}

		if(!target.buildComplete) {
			BlockedFor(forExecutor, ADD_BARRICADE_HOLDER_COMMAND_BLOCKED_INCOMPLETE);
			return false;
		}

		if(Manager<FactionManager>.Instance.IsPlayerFaction(this.faction) && target.doorType.barricadeItemFilter != null) {
			// The shortfall subtracts the items in the door, the items the executor carries and
			// the items available to the player faction. For example, a count of 4 with 1 in the
			// door, 1 carried and 1 available leaves 1 needed, which blocks.
			int barricadeItemsNeeded = target.doorType.barricadeItemCount - target.inventory.CountByFilter(target.doorType.barricadeItemFilter) - forExecutor.character.inventory.CountByFilter(target.doorType.barricadeItemFilter) - Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(target.doorType.barricadeItemFilter);

			if(barricadeItemsNeeded > 0) {
				BlockedFor(forExecutor, ADD_BARRICADE_HOLDER_COMMAND_BLOCKED_RESOURCES, "Insufficient "+target.doorType.barricadeItemFilter.GetName());
				return false;
			}
		}
        
        return true;
    }
    
    public override void Tick(float dt) {
        base.Tick(dt);
        Character body = this.executor.actor as Character;

        // A missing or destroyed door completes the command rather than cancelling it.
        if(target == null || target.destroyed) {
            Complete();
            return;
        }

		// A door whose build has not started blocks the command with the default code.
		if(!target.buildStarted) {
			Blocked();
			return;
		}

		if(target.barricadeHolder != null) {
			Complete();
			return;
		}

        if(bodyVerb != null) {
            if(bodyVerb.complete) {
                bodyVerb = null;
            }
            else if(bodyVerb.interrupted) {
                bodyVerb = null;
            }
            else if(bodyVerb.failed) {
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                else {
                    bodyVerb = null;
                }
            }
        }

		if(bodyVerb == null) {
			// Unlike CanExecute, this count includes only items already in the door. Any shortfall
			// is delivered by a DepositItemsCommand child sized to exactly that amount, and the
			// walk and install happen on a later Tick.
			int barricadeItemsNeeded = target.doorType.barricadeItemCount - target.inventory.CountByFilter(target.doorType.barricadeItemFilter);
			if(barricadeItemsNeeded <= 0) {
				if(target.GetPathingTargetDistance(body) > 0.25f) {
					AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f, null));
					return;
				}
				
				AttemptTransitionToVerb(new AddBarricadeHolderVerb(target));
				return;
			}
			else {
				if(!AttemptExecuteChild(new DepositItemsCommand(executor.character, target, target.doorType.barricadeItemFilter, barricadeItemsNeeded, barricadeItemsNeeded, false))) {
                    Blocked();
					return;
				}
			}
		}
	}
}

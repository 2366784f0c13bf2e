/*
 * Delivers a number of filtered items to a target actor's inventory. Deposited lowers remaining,
 * and the command completes when remaining reaches 0 or the target is gone. When the character
 * holds fewer matching items than remaining, Tick starts a child WithdrawItemsCommand to gather
 * more. Otherwise, it walks to the target and runs DepositItemVerb. Only the player faction is
 * checked against faction stock before starting.
 */
using UnityEngine;


public class DepositItemsCommand : Command {
	Actor target;
	IItemFilter filter;
	int remaining;
	int max;
	bool carryExtra;

	/// <summary>
	/// As a child, the command reports its parent's skill; on its own, it reports "Hauling".
	/// </summary>
	public override string RelevantSkill() {
		if (parent != null) {
			return parent.RelevantSkill();
		}
		return "Hauling";
	}

	public DepositItemsCommand(Actor owner, Actor target, IItemFilter filter, int remaining, int max, bool carryExtra = false) : base(owner) {
		this.target = target;
		this.filter = filter;
		this.remaining = remaining;
		this.max = max;
		this.carryExtra = carryExtra;
	}
	
	public DepositItemsCommand(OctSaveInitializer initializer) : base(initializer) {
	}

	public Actor GetTarget() {
		return target;
	}

	public IItemFilter GetFilter() {
		return filter;
	}

	public int GetRemaining() {
		return remaining;
	}

	public int GetMax() {
		return max;
	}

	public override string ToString() {
		return "Delivering " + filter.GetName();
	}

	public void Deposited(int count) {
		// Clamped at zero: with remaining 3, depositing 5 leaves 0, not -2.
		remaining = Mathf.Max(remaining - count, 0);
	}

	public override bool Valid() {
		if (!base.Valid()) {
			return false;
		}
		if (target == null) {
			return false;
		}
		if (target.destroyed) {
			return false;
		}
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (!target.CanPathTo(forExecutor.actor)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		// Example: remaining 10 with 4 matching items carried gives a discrepancy of 6. The
		// command blocks if the faction has fewer than 6 available or no matching item actor is
		// found for this character.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(forExecutor.character.faction)) {
			int discrepancy = remaining - forExecutor.character.inventory.CountByFilter(filter);
			if (discrepancy > 0) {
				if (Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(filter) < discrepancy) {
					BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + filter.GetName());
					return false;
				}
				if (!Manager<ItemManager>.Instance.HasActorOfFilter(forExecutor.actor, filter)) {
					BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + filter.GetName());
					return false;
				}
			}
		}
		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		var forCharacter = (Character)executor.actor;
		// A missing target counts as finished.
		if (target == null || target.destroyed) {
			Complete();
			return;
		}
		if (remaining <= 0) {
			Complete();
			return;
		}

		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(Command.COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		if (bodyVerb == null) {
			InventoryFacet inventory = target.GetFacet<InventoryFacet>();
			int droneInventoryCount = executor.character.inventory.CountByFilter(filter);
			int internalMax = max;
			// Player characters with carryExtra may withdraw beyond max. Example: max 10, carry
			// limit 2 and stack limit 50 give 10 + 2 × 50 = 110.
			if (Manager<FactionManager>.Instance.IsPlayerFaction(executor.character.faction) && carryExtra) {
				internalMax += executor.character.GetCarryLimit() * Manager<ItemManager>.Instance.StackLimit( filter );
			}
			// The withdraw child gets the target's pathing position, cast to a tile, as its
			// reference. The method returns whether or not the child starts, so the next tick
			// re-evaluates.
			if (remaining > droneInventoryCount) {
				Vector3 refPos;
				target.GetPathingTargetPos(executor.actor, executor.actor.pos, out refPos);
				if (!AttemptExecuteChild(new WithdrawItemsCommand(executor.character, filter, remaining, internalMax, RelevantSkill(), (TilePos)refPos))) {
					Blocked(COMMAND_BLOCKED_RESOURCES, "Insufficient " + filter.GetName());
				}
				return;
			}
			if (target.GetPathingTargetDistance(forCharacter) > 0.25f) {
				AttemptTransitionToVerb(new GotoVerb(target, target.tilePos, true, RelevantSkill()));
			} else {
				// The deposit verb gets the plain max, not the extended withdraw limit.
				AttemptTransitionToVerb(new DepositItemVerb(inventory, filter, remaining, max));
			}
		}
	}
}

/*
 * Hauls one or more item actors into one storage slot. It registers itself with the slot's storage
 * and with every item so each knows its store command, and unregisters all of them in Destroy. The
 * first entry in targetItems leads: only it is reserved, checked in CanExecute and picked up
 * first. Each Tick runs UpdateState to complete, trim or cancel, then reserves the lead item.
 * NextAction then chooses between picking up another stackable and delivering, and Tick runs a
 * PickUpActorCommand or HaulItemCommand child to match.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class StoreItemCommand : Command
{
	public StorageSlot targetSlot {
		get;
		private set; 
	}

	public List<ItemActor> targetItems {
		get;
		private set;
	} = new List<ItemActor>();

	public void AddTargetItem(ItemActor target) {
		if (targetItems.Count != 0) {
			var firstInstance = targetItems[0].item as StackedItem;
		}
		targetItems.Add(target);
		target.SetStoreCommand(this);
	}
	 
	/// <summary>
	/// Removing the reserved lead item releases its reservation first; removing the last item
	/// cancels the command, which Valid and UpdateState can trigger while pruning.
	/// </summary>
	public void RemoveTargetItem(ItemActor target) {
		if (target == reservedActor) {
			executor.character.ReleaseIfReserved(reservedActor, BlockToCancelReservation);
			reservedActor = null;
		}
		targetItems.Remove(target);
		target.SetStoreCommand(null);
		if (targetItems.Count == 0) {
			Cancel();
		}
	}

	public StoreItemCommand(OctSaveInitializer initializer) : base(initializer) {
		
	}
	public StoreItemCommand(Actor owner, StorageSlot targetSlot) : base(owner) {
		this.targetSlot = targetSlot;
		targetSlot.storage.SetStoreItemCommand(targetSlot.slot, this);
	}

	/// <summary>
	/// Executors are ranked by the length of the whole trip from their position, as computed by
	/// TotalDist.
	/// </summary>
	public override float GetHeuristic(CommandCharacterFacet forExecutor) {
		return TotalDist(forExecutor.character.pos);
	}

	protected override void Destroy() {
		targetSlot.storage.RemoveStoreItemCommand(this);
		for (int i = targetItems.Count-1; i >= 0; i--) {
			targetItems[i].SetStoreCommand(null);
		}
		targetItems.Clear();
		base.Destroy();
	}

	public override string ToString() {
		if (targetItems.Count > 0) {
			return "Storing " + targetItems[0].item.type.definition.GetName();
		}
		return "Storing Items";
	}

	public override bool Valid() {
		// Walks backwards because RemoveTargetItem shrinks the list; destroyed items are dropped,
		// and an empty list makes the command invalid.
		for (int i = targetItems.Count-1; i >= 0; i--) {
			if (targetItems[i].destroyed) {
				RemoveTargetItem(targetItems[i]);
			}
		}
		if (targetItems.Count == 0) return false;
		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		// Only the lead item is tested for reservation, carrying and reachability, along with the
		// slot itself.
		if (targetItems[0].reservedBy != null && targetItems[0].reservedBy != forExecutor.character) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + targetItems[0].reservedBy.GetName());
			return false;
		}
		if (targetItems[0].attachedTo != null && targetItems[0].attachedTo != forExecutor.character) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Carried by " + targetItems[0].attachedTo.GetName());
			return false;	
		}
		if (!targetItems[0].CanPathTo(forExecutor.actor, null)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE, null);
			return false;			
		}

		if (!targetSlot.CanPathTo(forExecutor.actor, null)) {
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE, null);
			return false;	
		}
		return true;
	}

	ItemActor reservedActor;

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;

		if (executor.character.TryReserve(targetItems[0], BlockToCancelReservation)) {
			reservedActor = targetItems[0];	
		} else {
			return false;
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		if (reservedActor != null) {
			fromExecutor.character.ReleaseIfReserved(reservedActor, BlockToCancelReservation);
			reservedActor = null;
		}
		// Any target item the character still carries is dropped so it is not left attached after
		// the command ends.
		for (int i = 0; i < targetItems.Count; i++) {
			if (fromExecutor.character.carrying.Contains(targetItems[i])) {
				fromExecutor.character.Drop(targetItems[i]);
			}
		}
		base.Unassigned(fromExecutor);
	}

	/// <summary>
	/// Sums flat distances from the start through each item in list order and on to the slot; for
	/// example, start (0,0), items at (3,0) and (3,4), and a slot at (6,4) give 3 + 4 + 3 = 10.
	/// </summary>
	public float TotalDist(Vector3 from) {
		var totalDist = 0f;
		foreach (var item in targetItems) {
			totalDist += OctoberMath.DiffIgnoreFloorHeight(from, item.pos).magnitude;
			from = item.pos;
		}
		totalDist += OctoberMath.DiffIgnoreFloorHeight(from, targetSlot.storage.GetSlotPos(targetSlot.slot)).magnitude;
		return totalDist;
	}

	public enum StoreItemActionType {
		None,
		PickUp,
		Deliver
	}

	public struct StoreItemAction {
		public StoreItemCommand command;
		public StoreItemActionType type;
		public ItemActor item;

		public ItemTargetPos actionPos;

		/// <summary>
		/// Never assigned, so it holds the default value, whose type is None.
		/// </summary>
		public static StoreItemAction None;

		public StoreItemAction(StoreItemCommand command, StoreItemActionType type, ItemActor item, ItemTargetPos actionPos) {
			this.command = command;
			this.type = type;
			this.item = item;
			this.actionPos = actionPos;
		}
	}

	public StoreItemAction NextAction() {
		// An uncarried lead item is always picked up first. While the lead item is carried and is
		// a stack below its limit, the nearest other unreserved, reachable item is picked up next,
		// measured by full distance. Otherwise the carried load is delivered to the slot.
		if (targetItems[0].attachedTo == executor.actor) {
			if (targetItems.Count > 1) {
				// Try to pick up more stackables to carry.
				StackedItem firstInstance;
				if ((firstInstance = targetItems[0].item as StackedItem) != null) {
					if (firstInstance.instances.Count < firstInstance.stackedType.stackLimit) {
						var nextItemIndex = -1;
						var nextMinDist = float.MaxValue;
						for (int i = 1; i < targetItems.Count; i++) {
							if (targetItems[i].reservedBy == null && targetItems[i].CanPathTo(executor.actor, null)) {
								var dist = (targetItems[i].pos - executor.character.pos).magnitude;
								if (dist < nextMinDist) {
									nextItemIndex = i;
									nextMinDist = dist;
								}
							}
						}
						if (nextItemIndex != -1) {
							return new StoreItemAction(
								this,
								StoreItemActionType.PickUp,
								targetItems[nextItemIndex],
								new ItemTargetPos(targetItems[nextItemIndex].qtrTile)
							);
						}
					}
				}
			}
		} else {
			return new StoreItemAction(
				this,
				StoreItemActionType.PickUp,
				targetItems[0],
				new ItemTargetPos(targetItems[0].qtrTile)
			);
		}
		return new StoreItemAction(
			this,
			StoreItemActionType.Deliver,
			targetItems[0],
			new ItemTargetPos(targetSlot)
		);
	}

	public void UpdateState() {
		if (targetItems.Count == 0) {
			Complete();
			return;
		}
		// A single item lying in the slot, or dropped with the slot as its drop target, means the
		// job is done. With several items, once the lead stack is full, the extras are removed
		// from the command.
		if (targetItems.Count == 1) {	
			if (targetItems[0].attachedTo == null) {
				if (targetItems[0].storageSlot == targetSlot) {
					Complete();
					return;
				} else if (targetItems[0].dropTarget.storageSlot == targetSlot) {
					Complete();
					return;
				}
			}
		} else {
			StackedItem firstInstance;
			if ((firstInstance = targetItems[0].item as StackedItem) != null) {
				var servesType = firstInstance.stackedType;
				if (firstInstance.instances.Count >= servesType.stackLimit) {
					for (int i = targetItems.Count-1; i >= 1; i--) {
						// Remove ones after the stack limit.
						RemoveTargetItem(targetItems[i]);
					}
				}
			}
		}

		// A none slot skips these checks. Otherwise the slot's storage must still allow the lead
		// item, and any item already in the slot must be the same stacked type below its stack
		// limit; a non-stacked occupant or a full stack cancels.
		if (!targetSlot.IsNone()) {
			// Keep storage allowed.
			if (!targetSlot.storage.settings.ItemIsAllowed(targetItems[0].item)) {
				Cancel();
				return;
			}

			// Keep slots storable.
			// Assume that if the first one is allowed here, the rest are as well.
			var existing = targetSlot.storage.GetItem(targetSlot.slot);
			if (existing != null) {
				if (existing.item.type != targetItems[0].item.type) {
					Cancel();
					return;
				}
				StackedItemType castType;
				if ((castType = existing.item.type.definition as StackedItemType) != null) {
					if (((StackedItem)existing.item).instances.Count == castType.stackLimit) {
						Cancel();
						return;
					}
				} else {
					Cancel();
					return;
				}
			}
		}
	}

	/// <summary>
	/// Reserves the lead item only when nobody holds it, which also covers a new lead after the old
	/// one was removed.
	/// </summary>
	public void EnsureReserved() {
		if (
			targetItems[0].reservedBy == null 
			&& executor.actor.TryReserve(targetItems[0], BlockToCancelReservation)
		) {
			reservedActor = targetItems[0];
		} 
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		UpdateState();
		// UpdateState may have completed or cancelled the command; with no executor, the steps
		// below, which use it, are skipped.
		if (executor == null) return;
		EnsureReserved();

		if (targetItems[0].reservedBy != executor.actor) {
			// Something else reserved it.
			Blocked(0, null);
			return;
		}

		var action = NextAction();
		if (action.type == StoreItemActionType.PickUp) {
			// The lead item is passed as the last argument only when picking up an extra item, not
			// when picking up the lead itself.
			if (!AttemptExecuteChild(new PickUpActorCommand(executor.character, action.item, "Hauling", action.item == targetItems[0] ? null : targetItems[0]))) {
				Blocked(0, null);
			}
		} else if (action.type == StoreItemActionType.Deliver) {
			if (!AttemptExecuteChild(new HaulItemCommand(executor.character, action.item, action.actionPos, "Hauling"))) {
				Blocked(0, null);
			}
		}
	}
}

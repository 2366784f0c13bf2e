/*
 * Takes up to max instances from a target item actor when assigned and completes straight away. It
 * either moves them into the executor's inventory or has the executor carry them, with an optional
 * callback for the carried actor.
 */
using UnityEngine;

public class WithdrawItemsVerb : Verb {
	ItemActor target;
	System.Action<ItemActor> onCarry;

	int max;
	bool carry;

	public WithdrawItemsVerb(ItemActor target, int max, bool carry = false, System.Action<ItemActor> onCarry = null) {
		this.target = target;
		this.max = max;
		this.carry = carry;
		this.onCarry = onCarry;
	}

	public WithdrawItemsVerb(OctSaveInitializer initializer) : base(initializer) { }

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		if (this.target != null) {
			if (!this.carry) {
				if (target.item is StackedItem stacked) {
					// Moves min(count, max); for example, a stack of 3 with max 5 moves 3.
					stacked.TransferInstances(executor.character.inventory, Mathf.Min(stacked.instances.Count, this.max));
				} else {
					this.target.item.SetInInventory(executor.character.inventory);
				}
			} else {
				if (target.item is StackedItem stacked) {
					// Splitting: a stack of 10 with max 4 moves 4 into a new actor at the same
					// place and keeps 6 in the original.
					if (this.max < stacked.instances.Count) {
						var semiItem = stacked.type.NewItem() as StackedItem;
						stacked.TransferInstances(semiItem, this.max);

						var semiActor = new ItemActor(semiItem, target.pos);
						semiActor.SetIgnored(target.ignored);

						Manager<ItemManager>.Instance.RefreshItemBehavior(semiActor);

						if (executor.character.Carry(semiActor)) {
							if (this.onCarry != null) {
							    this.onCarry(semiActor);
							}
						} else {
							// If carrying fails, the split instances go back into the original
							// stack.
							semiItem.TransferInstances(stacked, semiItem.instances.Count);
						}
					} else {
						if (executor.character.Carry(target)) {
							if (this.onCarry != null) {
							    this.onCarry(target);
							}
						}
					}
				} else {
					if (executor.character.Carry(target)) {
						if (this.onCarry != null) {
						    this.onCarry(target);
						}
					}
				}
			}
		}
		Complete();
	}
}

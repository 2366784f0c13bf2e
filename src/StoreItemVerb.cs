/// <summary>
/// Sets the item's drop target and drops it from the executor. It then waits for the drop to
/// finish, completing if the item landed in the target storage slot and failing otherwise.
/// </summary>
public class StoreItemVerb : Verb {
	ItemActor targetItem;
	ItemTargetPos dropTarget;

	public StoreItemVerb(ItemActor targetItem, ItemTargetPos dropTarget) {
		this.targetItem = targetItem;
		this.dropTarget = dropTarget;
	}

	public StoreItemVerb(OctSaveInitializer initializer) : base(initializer) { }

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		this.targetItem.SetDropTarget(this.dropTarget);
		this.executor.character.Drop(this.targetItem);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (!this.targetItem.IsDropping()) {
			if (this.targetItem.storageSlot == this.dropTarget.storageSlot) {
				Complete();
				return;
			} else {
				Failed();
				return;
			}
		}
	}
}

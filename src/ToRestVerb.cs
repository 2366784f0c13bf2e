/// <summary>
/// Plays a one-second transition into rest, putting the character in the bed when one is given and
/// putting out and stowing a drawn torch. It then completes into a RestVerb for that bed. It may
/// start on any living character not already resting, and only dying or downing verbs interrupt it.
/// </summary>
public class ToRestVerb : Verb {

	BedPropActor targetBed;
	TimeStamp transitionTime;

	public ToRestVerb(OctSaveInitializer initializer) : base(initializer) { }

	public ToRestVerb(BedPropActor targetBed) {
		this.targetBed = targetBed;
	}

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		return !executor.character.resting && !executor.character.dead;
	}

	public override bool CanInterrupt(Verb nextVerb) {
		return nextVerb is DieVerb || nextVerb is DownedVerb;
	}

	public override Verb NextVerb() {
		return new RestVerb(this.targetBed);
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		var visitee = (Character) executor.actor;
		if (this.targetBed != null) {
			visitee.SetInBed(this.targetBed);
		}

		if (visitee.inventory != null) {
			if (visitee.inventory.IsDrawn("Torch")) {
				Item i = visitee.inventory.GetEquipped("Torch");
				// Only torch stack items are put out; any drawn Torch item is still stowed.
				if (i is TorchStackedItem) {
					((TorchStackedItem)i).PutOut();
				}
				visitee.inventory.Stow("Torch");

			}
		}

		this.transitionTime = Manager<TimeManager>.Instance.seconds + 1f;
		visitee.animations.PlayAnimation("Armature|ToRest");
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (Manager<TimeManager>.Instance.seconds >= this.transitionTime) {
			Complete();
			return;
		}
	}
}

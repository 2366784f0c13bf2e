/// <summary>
/// Plays a half-second transition into the downed state and takes the character off enlistment,
/// then completes into a DownedVerb for the same bed. It may start only on a downed, living,
/// non-resting character not already in DownedVerb, and only dying or downing verbs can interrupt
/// it.
/// </summary>
public class ToDownedVerb : Verb {

	BedPropActor targetBed;
	TimeStamp transitionTime;

	public ToDownedVerb(OctSaveInitializer initializer) : base(initializer) { }

	public ToDownedVerb(BedPropActor targetBed) {
		this.targetBed = targetBed;
	}

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		return !(executor.verb is DownedVerb) &&
			executor.character.downed &&
			!executor.character.resting &&
			!executor.character.dead;
	}

	public override bool CanInterrupt(Verb nextVerb) {
		return nextVerb is DieVerb || nextVerb is DownedVerb;
	}

	public override Verb NextVerb() {
		return new DownedVerb(this.targetBed);
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		this.transitionTime = Manager<TimeManager>.Instance.seconds + 0.5f;

		Character visitee = (Character) executor.actor;
		visitee.animations.PlayAnimation("Armature|ToDown");

		if (visitee.enlisted) {
			visitee.SetEnlisted(false);
		}
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (Manager<TimeManager>.Instance.seconds >= this.transitionTime) {
			Complete();
			return;
		}
	}
}

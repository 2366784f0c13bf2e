/// <summary>
/// Tames a target character over repeated Ranching intervals. Each success adds a distributed roll
/// to the target's Tame stat and updates a progress bar, and reaching 100 moves the target to the
/// player faction. After every interval the verb fails if the target is more than one unit away on
/// the ground plane.
/// </summary>
public class TameAnimalVerb : Verb {
	Character target;
	TimeStamp timeToTame;

	public TameAnimalVerb(OctSaveInitializer initializer) : base(initializer) { }

	public TameAnimalVerb(Character target) {
		this.target = target;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);

		var visitee = (Character)executor.actor;

		this.executor.character.inventory.StowAll();
		this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized, false);
		this.executor.character.animations.PlayAnimation("Armature|Tame");
		this.timeToTame = RollRate("Ranching");
		if (executor.character.charBeh != null) {
			executor.character.charBeh.ShowProgress();
			// Progress shows Tame as a fraction of 100; for example, Tame 40 gives 0.4.
			executor.character.charBeh.SetProgress(target.stats.GetStatValue("Tame") / 100.0f);
		}
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		if (from.character.behavior != null) {
			from.character.charBeh.HideProgress();
		}
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		var visitee = (Character)executor.actor;

		if (Manager<TimeManager>.Instance.seconds >= this.timeToTame) {
			this.timeToTame = RollRate("Ranching");
			if (visitee.SuccessRoll("Ranching", 0.5f, 1.0f)) {
				this.target.stats.DeltaStat("Tame", visitee.DistributedRoll("Ranching"));
				visitee.AwardExperience("Ranching", 2.0f);

				// The threshold is 100, so a target starting at 40 needs successful rolls
				// totalling 60.
				if (this.target.stats.GetStatValue("Tame") >= 100.0f) {
					target.SetFaction(Manager<FactionManager>.Instance.playerFaction);
					Manager<ToastManager>.Instance.QueueToast(target.GetName() + " tamed!", ToastStinger.Positive);
					Manager<FactionManager>.Instance.playerFaction.Celebrate();
					Complete();
				} else {
					if (executor.character.charBeh != null) {
						executor.character.charBeh.SetProgress(target.stats.GetStatValue("Tame") / 100.0f);
					}
				}
			} else {
				// Failure pays 10/3 ≈ 3.33 experience, more than the 2 of a success.
				visitee.AwardExperience("Ranching", 10.0f/3.0f);
			}
			// Distance is checked only when an interval elapses and ignores floor height; within
			// range the executor turns to follow the target.
			var diff = OctoberMath.DiffIgnoreFloorHeight(this.target.pos, visitee.pos);
			if (diff.magnitude > 1.0f) {
				Failed();
			} else {
				this.executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
			}
		}
	}
}

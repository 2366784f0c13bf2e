/// <summary>
/// Has the executor face the target and play a slaughter animation. It deals one heavy hit once a
/// short delay passes and completes when the animation finishes.
/// </summary>
public class SlaughterAnimalVerb : Verb {
	Actor target;
	TimeStamp timeToSlaughter;

	public SlaughterAnimalVerb(OctSaveInitializer initializer) : base(initializer) { }

	public SlaughterAnimalVerb(Actor target) {
		this.target = target;
		// The half-second delay counts from construction, not from assignment.
		this.timeToSlaughter = Manager<TimeManager>.Instance.seconds + 0.5f;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized, false);
		this.executor.character.animations.PlayAnimation("Armature|Slaughter");
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		if (from.character.charBeh != null) {
			from.character.charBeh.DisableWeaponTrail("RightHandSlot");
		}
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (!timeToSlaughter.IsZero()) {
			if (Manager<TimeManager>.Instance.seconds >= timeToSlaughter) {
                // Zeroing the stamp makes the IsZero check skip later ticks, so the 1000 damage
                // lands exactly once.
                this.timeToSlaughter = TimeStamp.Zero;
				this.target.Damage(this.executor.actor, 1000);
			}
		}

		// Completion waits on animation layer 0, so the verb can outlast the hit; the null check
		// covers an executor that has already been cleared.
		if (this.executor != null && this.executor.character.animations.IsAnimationComplete(0)) {
			Complete();
		}
	}
}

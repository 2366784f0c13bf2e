/*
 * Restrains or releases a target through repeated Melee skill attempts. Each rolled interval the
 * character rolls: success sets the target's restrained state, awards experience and completes,
 * while failure awards experience and re-faces the target, or fails if the target has moved more
 * than 0.75 units away. It also completes once the target already has the requested state.
 */
using UnityEngine;

public class RestrainCharacterVerb : Verb {
	private Character target;
	/// <summary>
	/// True to restrain the target, false to release it.
	/// </summary>
	private bool restrain;
	private TimeStamp timeToRestrain;

    public RestrainCharacterVerb(Character target, bool restrain) {
		this.target = target;
		this.restrain = restrain;
	}

	public RestrainCharacterVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		Character character = executor.actor as Character;
		executor.character.inventory.StowAll();
		executor.character.SetForward((target.pos - executor.actor.pos).normalized);
		executor.character.animations.PlayAnimation("Armature|Craft");
		timeToRestrain = RollRate("Melee", 1f, true);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		Character character = executor.actor as Character;
		// Checked first so a target already in the requested state completes without another roll.
		if (target.GetRestrained() == restrain) {
			Complete();
			return;
		}
		if (Manager<TimeManager>.Instance.seconds >= timeToRestrain) {
			// The next attempt is scheduled before the roll, whatever its outcome.
			timeToRestrain = RollRate("Melee", 1f, true);
			if (character.SuccessRoll("Melee", 0.5f, 1f)) {
				target.SetRestrained(restrain);
				character.AwardExperience("Melee", 2f);
				Complete();
				return;
			} else {
				character.AwardExperience("Melee", 3.3333333f);
				// The distance ignores floor height, so only the horizontal gap decides whether
				// the target got away.
				Vector3 dPos = OctoberMath.DiffIgnoreFloorHeight(target.pos, character.pos);
				if (dPos.magnitude > 0.75f) {
					Failed();
					return;
				}
				executor.character.SetForward((target.pos - executor.actor.pos).normalized);
			}
		}
    }
}

/*
 * Moves a character onto a relax spot and sits them down as an interpolating verb, aiming at the
 * seat's position or, without a seat, at the spot's qtr. Tick steps the character toward the
 * destination itself before running the base interpolation, and the move counts as done only once
 * rotation has stopped. On completion with a hand-off to IdleVerb, the spot is recorded on the
 * character as its relax spot.
 */
using UnityEngine;

public class SitDownVerb : InterpVerb {
	public RelaxSpot target { get; private set; }

	public SitDownVerb(RelaxSpot target) : base(Vector3.zero, target.seat != null ? target.seat.pos : (Vector3)target.qtr, null) {
		this.target = target;
	}

	public SitDownVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		Character character = executor.actor as Character;
        if (target.seat == null) {
            // Without a seat the character faces the point of interest, if any; with a seat it
            // takes the seat's rotation.
            if (target.poi != null) character.SetForward(target.poi.pos - character.pos);
        } else {
            character.SetRot(target.seat.rot);
        }
        if (target.seat != null) {
            character.animations.PlayAnimation("Armature|Seated");
        } else {
            character.animations.PlayAnimation("Armature|SeatedGround");
        }
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        // The spot is recorded only when the sit-down finished and the character goes on to idle.
        if (nextVerb is IdleVerb && complete) from.character.SetRelaxSpot(target);
        base.Unassigned(from, nextVerb);
    }

    protected override bool InterpDone() {
        if (!base.InterpDone()) return false;
        if (executor.character.IsRotating()) return false;
        return true;
    }

    public override void Tick(float dt) {
		Vector3 delta = to - executor.character.pos;
		Vector3 move = Vector3.zero;
		float den = delta.magnitude;
		if (den > 0f) {
			delta /= den;
			// Capping the step at the remaining distance prevents overshoot; the step length is
			// dt, so the speed is one unit per second.
			move = delta * Mathf.Min(dt, den);
		}
		executor.character.Move(move, dt, out _);
		base.Tick(dt);
	}
}

/*
 * Plays a hit-reaction animation for half a second of game time and then completes. It cannot
 * start on a dead character, and only a die, downed or interpolation verb can interrupt it.
 */
using UnityEngine;

public class ReactVerb : Verb {
	private Actor attacker;
	private TimeStamp doneTime;

    public ReactVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    public ReactVerb(Actor attacker) {
		this.attacker = attacker;
	}

	public override bool CanTransitionTo(VerbCharacterFacet executor) {
		// Any executor whose character is not a Character is refused.
		if (executor.character is Character character) return !character.dead;
		return false;
	}

    public override bool CanInterrupt(Verb nextVerb) {
		if (nextVerb is DieVerb or ToDownedVerb or InterpVerb) return true;
		return false;
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		executor.character.animations.PlayAnimation("Armature|React");
		// The half-second timer starts at assignment, not at construction.
		doneTime = Manager<TimeManager>.Instance.seconds + 0.5f;
    }

	public override void Tick(float dt) {
		base.Tick(dt);
        if (Manager<TimeManager>.Instance.seconds >= doneTime) { Complete(); return; }
    }
}

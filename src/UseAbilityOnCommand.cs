/*
 * Command that moves its executor into range of a target and then fires an ability at it. Each
 * tick it cancels if the target is missing, off the map or dead, if the ability cannot activate,
 * or if the target is invalid for the ability. Once in range it adds the target and activates the
 * ability, completing on success and cancelling on failure. Otherwise it walks toward the target.
 */
using System;
using UnityEngine;

public class UseAbilityOnCommand : Command {
	public Ability ability {
		get; private set;
	}
	private Actor target;

	public override string RelevantSkill() {
		// The ability type's first attribute serves as the skill, and is also used for the
		// approach walk.
		return this.ability.type.attributes[0];
	}

    public UseAbilityOnCommand(OctSaveInitializer initializer) : base(initializer) { }

	public UseAbilityOnCommand(Actor owner, Ability ability, Actor target) : base(owner) {
		this.ability = ability;
		this.target = target;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
		visitor(target.pos);
	}

	public override string ToString() {
		if(this.ability != null) {
			if(this.target != null) {
				return "Using " + this.ability.type.name + " on " + this.target.GetName();
			}
			return "Using " + this.ability.type.name;
		}

		return "Using an Ability";
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if(this.target == null || this.target.offMap) {
			this.Cancel();
			return;
		}

		Character character;
		if((character = this.target as Character) != null && character.dead) {
			this.Cancel();
			return;
		}

		if(!this.ability.activation.CanActivate()) {
			this.Cancel();
			return;
		}

		if(!this.ability.type.targetType.TargetIsValid(this.target)) {
			this.Cancel();
			return;
		}

		// Range is checked before any verb handling, so reaching range partway through a walk
		// fires the ability immediately.
		if(this.ability.type.targetType.TargetWithinRange(this.ability, this.target)) {
			this.ability.AddTarget(target);

			if(ability.TryActivate(true)) {
				this.Complete();
			}
			else {
				this.Cancel();
			}

			return;
		}

		if(this.bodyVerb != null) {
			if(this.bodyVerb.complete) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.interrupted) {
				this.bodyVerb = null;
			}
			else if(this.bodyVerb.failed) {
				if(this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
				}
				else {
					this.Blocked();
				}
				return;
			}
		}
		if(this.bodyVerb == null) {
			// Walks to within 0.5 of the target's position as of this tick. A new walk is issued
			// whenever no verb is running, so it follows a moving target.
			this.AttemptTransitionToVerb(new GotoVerb(this.target, this.target.pos, true, RelevantSkill(), 0.5f));
		}
	}
}

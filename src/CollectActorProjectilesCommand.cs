/*
 * Sends a character to a target actor to pick up the projectiles lodged in it, allowed for a
 * character target only once it is dead. Each Tick walks toward the actor with a GotoVerb until
 * within half a unit, then runs a CollectActorProjectilesVerb. An interrupted verb blocks with
 * code 0, and a failed verb blocks as a path failure only when it was the walk.
 */
using System;
using UnityEngine;

public class CollectActorProjectilesCommand : Command
{
	public Actor targetActor { get; private set; }

	public override string RelevantSkill() => "Cleaning";

    public CollectActorProjectilesCommand(Actor owner, Actor target) : base(owner)
	{
		targetActor = target;
	}

	public CollectActorProjectilesCommand(OctSaveInitializer initializer) : base(initializer) { }

    public override float GetHeuristic(CommandCharacterFacet forExecutor)
	{
		return (targetActor.pos - forExecutor.character.pos).magnitude;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor)
	{
		visitor(targetActor.pos);
	}

	public override string ToString()
	{
		return targetActor != null ? "Collecting Projectiles from " + targetActor.GetName() : "Collecting Projectiles";
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null,
		bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
			return false;

		Character characterTarget = targetActor as Character;
		// A living character is refused without recording a blocked reason; actors that are not
		// characters pass this check.
		if (characterTarget != null && !characterTarget.dead)
			return false;

		if (!targetActor.CanPathTo(forExecutor.actor))
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		return true;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (bodyVerb != null)
		{
			if (bodyVerb.complete)
				bodyVerb = null;
			else if (bodyVerb.interrupted)
			{
				Blocked(0);
				return;
			}
			else if (bodyVerb.failed)
			{
				// Only a failed GotoVerb reports a path failure; a failed collect verb uses 0.
				Blocked(bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
				return;
			}
		}

		if (bodyVerb == null) {
			// Both this check and the walk use 0.5, so a finished walk switches straight to
			// collecting.
			if (targetActor.GetPathingTargetDistance(executor.character) <= 0.5f)
				AttemptTransitionToVerb(new CollectActorProjectilesVerb(targetActor));
			else
				AttemptTransitionToVerb(new GotoVerb(targetActor, targetActor.pos, forWork: true, skill: RelevantSkill(),
					withinDist: 0.5f));
		}
	}
}

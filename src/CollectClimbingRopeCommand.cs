/*
 * Collects a climbing rope projectile by walking to its path link. Valid drops the command when
 * the rope or its source item is destroyed, or when the link is gone. CanExecute also refuses a
 * rope owned personally by another player-faction member unless the order is micro. Tick completes
 * once the rope is destroyed; otherwise it walks to the link within 0.25 units and then runs a
 * CollectClimbingRopeVerb. Unlike the other collect commands, an interrupted verb or a failed
 * collect verb is cleared and retried on the next tick.
 */
using System;
using UnityEngine;

public class CollectClimbingRopeCommand : Command
{
	ClimbingRopeProjectileActor target;

	/// <summary>
	/// Blocked code raised together with the owner's name as the reason text.
	/// </summary>
	int COLLECT_ROPE_COMMAND_BLOCKED_BELONGS_TO_SOMEONE_ELSE = 5000;

	public override string RelevantSkill() { return "Guarding"; }

    public CollectClimbingRopeCommand(Actor owner, ClimbingRopeProjectileActor target) : base(owner)
	{
		this.target = target;
	}

	public CollectClimbingRopeCommand(OctSaveInitializer initializer) : base(initializer) { }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor)
	{
		visitor(target.pathLink.GetPosition());
	}

	public override string ToString()
	{
		return "Collecting Climbing Rope";
	}

	public override bool Valid()
	{
		if (!base.Valid())
			return false;

		if (target.destroyed)
			return false;

		if (target.itemSource.instancedItem == null)
			return false;

		if (target.itemSource.instancedItem.destroyed)
			return false;

		if (target.pathLink == null)
			return false;

		return true;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
			return false;

		if (!target.pathLink.CanPathTo(forExecutor.actor))
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
			return false;
		}

		// Blocks only when the item's faction is the player's, the item is not faction-owned, and
		// its owner is not this character's belongings.
		if (!micro && Manager<FactionManager>.Instance.IsPlayerFaction(target.itemSource.instancedItem.belonging.OwningFaction()) &&
			!target.itemSource.instancedItem.belonging.IsFactionOwned() && !ReferenceEquals(forExecutor.character.belongings, target.itemSource.instancedItem.belonging.owner))
		{
			BlockedFor(forExecutor, COLLECT_ROPE_COMMAND_BLOCKED_BELONGS_TO_SOMEONE_ELSE, "Belongs to " + target.itemSource.instancedItem.belonging.owner.actor.GetName());
			return false;
		}

		return true;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (target.destroyed)
		{
			Complete();
			return;
		}

		if (bodyVerb != null)
		{
			if (bodyVerb.complete)
				bodyVerb = null;
			else if (bodyVerb.interrupted)
				bodyVerb = null;
			else if (bodyVerb.failed)
			{
				// A failed walk blocks the command; a failed collect verb is cleared so the next
				// step starts it again.
				if (bodyVerb is GotoVerb)
				{
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				}
				else
					bodyVerb = null;
			}
		}

		if (bodyVerb == null) {
			// Uses the same 0.25 as the Goto's withinDist, so arrival switches straight to
			// collecting.
			if (target.pathLink.GetPathingTargetDistance(executor.character) > 0.25f)
				AttemptTransitionToVerb(new GotoVerb(target.pathLink, target.pathLink.GetPosition(), forWork: true, skill: "Guarding",
					withinDist: 0.25f));
			else
				AttemptTransitionToVerb(new CollectClimbingRopeVerb(target));
		}
	}
}

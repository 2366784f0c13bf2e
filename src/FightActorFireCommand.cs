/*
 * Sends a character to put out fire on an actor. The command registers with FireManager when
 * constructed and unregisters on Destroy. Tick completes once FireManager reports the target no
 * longer burning; otherwise it walks within 0.5 and runs FightActorFireVerb, retrying after that
 * verb fails.
 */
using System;
using UnityEngine;

public class FightActorFireCommand : Command
{
	public Actor target { get; private set; }

	public override string RelevantSkill()
	{
		// Without a job there is no relevant skill, and null is passed on to the verbs.
		if (this.job == null)
		{
			return null;
		}
		return this.job.relevantAttribute;
	}

	public FightActorFireCommand(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public FightActorFireCommand(Actor owner, Actor target) : base(owner)
	{
		this.target = target;
		Manager<FireManager>.Instance.AddActorFightCommand(this);
	}

	protected override void Destroy()
	{
		Manager<FireManager>.Instance.RemoveActorFightCommand(this);
		base.Destroy();
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		return base.CanExecute(forExecutor, castingContext, parent, micro) && this.target.CanPathTo(forExecutor.actor, null);
	}

	public override float GetPriority(CommandCharacterFacet forExecutor)
	{
		// Priority is Lerp(-20, -30) for a living character and Lerp(-10, -20) otherwise, with t =
		// 1 / distance. Lerp clamps t, so at distance 1 or less the more negative end applies;
		// distance 4 gives t = 0.25 and -22.5 for a living character. The initial 5 is always
		// overwritten.
		float priority = 5f;
		Vector3 offset = forExecutor.character.pos - this.target.pos;
		Character character = this.target as Character;
		if (character != null)
		{
			if (!character.dead)
			{
				priority = Mathf.Lerp(-20f, -30f, 1f / offset.magnitude);
			}
			else
			{
				priority = Mathf.Lerp(-10f, -20f, 1f / offset.magnitude);
			}
		}
		else
		{
			priority = Mathf.Lerp(-10f, -20f, 1f / offset.magnitude);
		}
		return priority;
	}

	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor)
	{
		visitor(this.target.pos);
	}

	public override string ToString()
	{
		if (this.target != null)
		{
			return "Fighting Fire on " + this.target.GetName();
		}
		return "Fighting Fire";
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (!Manager<FireManager>.Instance.OnFire(this.target))
		{
			this.Complete();
			return;
		}
		if (this.bodyVerb != null)
		{
			if (this.bodyVerb.complete)
			{
				this.bodyVerb = null;
			}
			else
			{
				if (this.bodyVerb.interrupted)
				{
					this.Blocked(0, null);
					return;
				}
				if (this.bodyVerb.failed)
				{
					if (this.bodyVerb is GotoVerb)
					{
						this.Blocked(Command.COMMAND_BLOCKED_PATH_FAILED, null);
						return;
					}
					// A failed fire verb is cleared and retried on the next tick instead of
					// blocking; only a failed walk blocks.
					this.bodyVerb = null;
					return;
				}
			}
		}
		if (this.bodyVerb == null)
		{
			if (this.target.GetPathingTargetDistance(this.executor.character, null) <= 0.5f)
			{
				this.AttemptTransitionToVerb(new FightActorFireVerb(this.target, this.RelevantSkill()));
				return;
			}
			this.AttemptTransitionToVerb(new GotoVerb(this.target, this.target.pos, true, this.RelevantSkill(), 0.5f, null));
		}
	}
}

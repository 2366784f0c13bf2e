/// <summary>
/// A fight command that sends a character to attack a completed melee training dummy. Requests are
/// counted from 1, and DecrementRequests cancels the command when the count reaches zero, so
/// several requesters can share it. CanExecute rejects a ranged weapon in the Primary slot (an
/// empty slot or a non-weapon item counts as melee). It then picks the closest dummy and stores it
/// under "target" in the casting context, and Assigned reads it back. Tick blocks whenever the
/// dummy is unusable or the weapon is ranged; otherwise it defers to the fight logic. Unassigned
/// clears the target and stows the inventory.
/// </summary>
public class TrainMeleeCommand : FightCommand
{
	public override string RelevantSkill() 
	{
		return "";
	}
	
	public int requests { get; private set; }
	public void IncrementRequests()
	{
		++requests;
	}
	public void DecrementRequests()
	{
		// Cancels only when the decrement brings the count to exactly zero.
		if (--requests == 0)
		{
			Cancel();
		}
	}
	
	public TrainMeleeCommand(Actor owner, Actor target = null) : base(owner, target, false)
	{
		// persistOnUnassign and the disabled fight-permission cancel keep the training command
		// alive when it is unassigned or fighting is not allowed.
		cancelWhenNotAllowedToFight = false;
		persistOnUnassign = true;
		trainMelee = true;
		requests = 1;
	}

	public TrainMeleeCommand(OctSaveInitializer initializer) : base(initializer) {}
	
	
	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		bool melee = true;
		{
			InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
			if (weapon != null)
			{
				if (weapon.type is WeaponItemType global)
				{
					melee = global.isMelee;
				}
			}
		}
		if (!melee)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
			return false;
		}
		Actor target = Manager<PropManager>.Instance.HighestScoringPropByPred(
			delegate(PropActor prop)
			{
				TrainingDummyPropActor trainingDummy = prop as TrainingDummyPropActor;
				if (trainingDummy == null)
				{
					return 0f;
				}
				if (trainingDummy.melee == false)
				{
					return 0f;
				}
				// Scoring is 1 / distance, so nearer dummies win. For example, a dummy 4 away
				// scores 0.25 and beats one 5 away (0.2). A zero distance scores 1, which avoids
				// dividing by zero.
				if ((trainingDummy.pos - forExecutor.actor.pos).magnitude == 0f)
				{
					return 1f;
				}
				return 1f / (trainingDummy.pos - forExecutor.actor.pos).magnitude;
			}, PropState.Completed);
		if (target == null)
		{
			BlockedFor(forExecutor, 0, "Requires Training Dummy");
			return false;
		}
		// The chosen dummy is recorded only when a context is passed; Assigned reads it from
		// there.
		if (castingContext != null)
		{
			castingContext.SetValue("target", target);
		}
		return true;
	}
	
	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext)) {
			return false;
		}
		// The target comes only from the context value set in CanExecute; without it, assignment
		// fails.
		target = castingContext.GetValue<Actor>("target");
		if (target == null)
		{
			return false;
		}
		return true;
	}
	
	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		target = null;
		// Anything drawn for training is stowed when the executor leaves the command.
		fromExecutor.character.inventory.StowAll();
		base.Unassigned(fromExecutor);
	}
	
	public override void Tick(float dt)
	{
		// The dummy is checked every tick because it can be replaced, lose its melee flag or
		// become unbuilt after assignment.
		TrainingDummyPropActor trainingDummy = target.actor as TrainingDummyPropActor;
		if (trainingDummy == null || !trainingDummy.melee || !trainingDummy.buildComplete)
		{
			Blocked();
			return;
		}

		InstancedItem weapon = executor.character.inventory.GetEquipped("Primary") as InstancedItem;
		if (weapon != null)
		{
			if (weapon.type is WeaponItemType global)
			{
				if (!global.isMelee)
				{
					Blocked();
					return;
				}
			}
		}

		// Fight behaviour runs only after both checks pass.
		base.Tick(dt);
	}
}

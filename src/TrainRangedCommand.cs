/// <summary>
/// A fight command that sends a character to attack a completed ranged training dummy. Requests are
/// counted from 1, and DecrementRequests cancels the command when the count reaches zero.
/// CanExecute rejects a melee weapon in the Secondary slot (an empty slot or a non-weapon item
/// counts as ranged). It then picks the closest ranged dummy with no character within 3 units,
/// unless micro is set, and stores it under "target" for Assigned. Tick checks only the dummy, not
/// the weapon, before running the fight logic. Unassigned clears the target and stows the
/// inventory.
/// </summary>
public class TrainRangedCommand : FightCommand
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
	
	public TrainRangedCommand(Actor owner, Actor target = null) : base(owner, target, false)
	{
		cancelWhenNotAllowedToFight = false;
		// The command is kept when unassigned and is not cancelled when fighting is not allowed.
		persistOnUnassign = true;
		trainRanged = true;
		requests = 1;
	}

	public TrainRangedCommand(OctSaveInitializer initializer) : base(initializer) {}
	
	
	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		bool ranged = true;
		{
			// Ranged training checks the Secondary slot, whereas melee training checks Primary.
			InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Secondary") as InstancedItem;
			if (weapon != null)
			{
				if (weapon.type is WeaponItemType global)
				{
					ranged = !global.isMelee;
				}
			}
		}
		if (!ranged)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON, "Requires Ranged Weapon");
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
				if (trainingDummy.ranged == false)
				{
					return 0f;
				}
				
				// Any character within 3 units of the dummy, including the executor itself, marks
				// it unsafe to shoot at.
				bool notSafe = false;
				Manager<CharacterManager>.Instance.VisitCharacters(
					delegate(Character character)
					{
						if((character.pos - prop.pos).magnitude < 3f)
						{
							notSafe = true;
						}
					}, false, false);

				// A micro (directly ordered) call keeps scoring unsafe dummies; otherwise they
				// score 0 and are never chosen.
				if(notSafe && !micro) return 0f;
				
				if ((trainingDummy.pos - forExecutor.actor.pos).magnitude == 0f)
				{
					return 1f;
				}
				// Nearer dummies score higher: 2 units away gives 0.5 and 4 units gives 0.25; a
				// zero distance scores 1.
				return 1f / (trainingDummy.pos - forExecutor.actor.pos).magnitude;
			}, PropState.Completed);
		if (target == null)
		{
			BlockedFor(forExecutor, 0, "Requires Training Dummy");
			return false;
		}
		if (castingContext != null)
		{
			// The chosen dummy is handed to Assigned through the casting context.
			castingContext.SetValue("target", target);
		}
		return true;
	}
	
	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext)) {
			return false;
		}
		// Assignment fails when CanExecute did not record a dummy.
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
		fromExecutor.character.inventory.StowAll();
		base.Unassigned(fromExecutor);
	}
	
	public override void Tick(float dt)
	{
		// The dummy must still be a built ranged dummy on every tick; otherwise the command blocks
		// before any fighting.
		TrainingDummyPropActor trainingDummy = target.actor as TrainingDummyPropActor;
		if (trainingDummy == null || !trainingDummy.ranged || !trainingDummy.buildComplete)
		{
			Blocked();
			return;
		}

		base.Tick(dt);
	}
}

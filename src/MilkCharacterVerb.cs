using UnityEngine;

/// <summary>
/// Milks on a Ranching timer until the target holds less than one unit of milk.
/// </summary>
public class MilkCharacterVerb : Verb {
	private Character target;
	private TimeStamp timeToMilk;
	
	public MilkCharacterVerb(Character target) {
		this.target = target;
	}
	
	public MilkCharacterVerb(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	// Called whenever we are assigned a new verb to execute
	protected override void Assigned(Verb previousVerb)
	{
		base.Assigned(previousVerb);

		var character = (Character)executor.actor;

		character.SetForward((target.pos - executor.actor.pos).normalized, false);
		character.animations.PlayAnimation("Armature|Milk", 1.0f);

		timeToMilk = RollRate("Ranching", 10.0f);

		character.audio.PlayAudio(Manager<AudioManager>.Instance.@global.GetHandle("MilkingLoop"), "Verb", true);
	}
	
	// Called whenever we are given a new verb to execute, or are stopped without any new verb
	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
	{
		from.character.audio.StopVoice("Verb");

		base.Unassigned(from, nextVerb);
	}

	// Called every frame to let the verb act
	public override void Tick(float dt)
	{
		base.Tick(dt);

		var character = (Character)executor.actor;
		
		if (target.stats.GetStatValue("Milk") < 1.0f) {
			Complete();
			return;
		}
		
		if (Manager<TimeManager>.Instance.seconds >= timeToMilk) {
			// See if we have enough milk to fill the bottle
			timeToMilk = RollRate("Ranching", 10.0f);

			if (character.SuccessRoll("Ranching")) {
				// Takes all whole units, leaving the fraction: 3.7 milk removes 3 and leaves 0.7.
				var milk = OctoberMath.FloorToInt(target.stats.GetStatValue("Milk"));

				target.stats.DeltaStat("Milk", -milk, float.MinValue, float.MaxValue);

				// At least one bottle is dropped even when the yield roll rounds down to zero.
				var amount = Mathf.Max(1, Mathf.RoundToInt(character.DistributedYieldRoll("Ranching", 0.75f) * milk));

				Manager<ItemManager>.Instance.DropStack(executor.character.pos, Manager<ItemManager>.Instance.GetItemType("Milk") as StackedItemType, amount, 1.0f, Ignored.No, Log.Added, "produced");
				character.AwardExperience("Ranching", 20);
			}
			else {
				character.AwardExperience("Ranching", (10.0f / 3.0f) * 10.0f);
			}
			
			// Counted as milked whether the roll succeeded or not.
			target.Milked();
			
			executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
		}
	}
}

/*
 * Takes random items out of a target character's inventory and drops them into the world, one
 * attempt per Hauling-rolled interval, until the target holds nothing. A successful Hauling roll
 * drops one item and gives 2 experience, and a failed roll gives 10/3.
 */
using UnityEngine;

public class LootCharacterVerb : Verb {
	private Character target;
	private TimeStamp timeToLoot;
	
	public LootCharacterVerb(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public LootCharacterVerb(Character target)
	{
		this.target = target;
	}

	// Called whenever we are assigned a new verb to execute
	protected override void Assigned(Verb previousVerb)
	{
		base.Assigned(previousVerb);
		
		executor.character.inventory.StowAll();

		executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
		executor.character.animations.PlayAnimation("Armature|Pick", 1.0f);

		timeToLoot = RollRate("Hauling", 1.0f);
	}

	// Called every frame to let the verb act
	public override void Tick(float dt) {
		base.Tick(dt);
		
		// This check runs before the timer, so an empty inventory completes at once and the random
		// index below never sees a count of zero.
		if (target.inventory.items.Count == 0) {
			Complete();
			return;
		}

		if (Manager<TimeManager>.Instance.seconds >= timeToLoot) {
			timeToLoot = RollRate("Hauling", 1.0f);
			
			if (executor.character.SuccessRoll("Hauling")) {
				executor.character.AwardExperience("Hauling", 2);
				// Random.Range on integers excludes its upper bound, so any index from 0 to Count
				// - 1 can be picked.
				var item = target.inventory.items[Random.Range(0, target.inventory.items.Count)];
				target.inventory.Drop(item, true, Log.Added, "looted");
			}
			else {
				executor.character.AwardExperience("Hauling", 10.0f / 3);
			}
		}
	}
}

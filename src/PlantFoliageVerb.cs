using UnityEngine;

public class PlantFoliageVerb : Verb {
	private TimeStamp timeToPlant;
	
	public FarmZone farm { get; private set; }
	public FarmSlotPos slotPos { get; private set; }
	
	public PlantFoliageVerb(FarmZone farm, FarmSlotPos slotPos) {
		this.farm = farm;
		this.slotPos = slotPos;
	}
	
	public PlantFoliageVerb(OctSaveInitializer initializer)
		: base(initializer)
	{
	}
	
	// Called whenever we are assigned a new verb to execute
	protected override void Assigned(Verb previousVerb)
	{
		base.Assigned(previousVerb);
		
		executor.character.SetForward((farm.GetSlotPosition(slotPos) - executor.actor.pos).normalized, false);
		
		var character = (Character)executor.actor;
		character.inventory.StowAll();
		
		character.animations.PlayAnimation("Armature|Pick", 1.0f);
		timeToPlant = RollRate("Farming", 2.0f);
	}
	
	// Called every frame to let the verb act
	public override void Tick(float dt) {
		base.Tick(dt);

		// Ends as soon as the slot is filled by anyone.
		if (farm.GetFoliage(slotPos) != null) {
			// Some one else planted the farm slot before us?
			Complete();
			return;
		}
		
		if (Manager<TimeManager>.Instance.seconds >= timeToPlant) {
			timeToPlant = RollRate("Farming", 2.0f);
			
			var character = (Character)executor.actor;
			if (character.SuccessRoll("Farming")) {
				// Try to consume the item (it's multi unit capacity aware). Failing to consume should abandon the verb as this
				// should only be called by actors who have the item
				var n = character.inventory.ConsumeByFilter(farm.foliageType.plantItemFilter, 1, null);
				// Plants only when exactly one seed item was consumed; otherwise the verb fails.
				if (n == 1) {
					Manager<FoliageManager>.Instance.PlantFoliage(farm, slotPos);
					character.AwardExperience("Farming", 2);

					Complete();
				}
				else {
					// We should have had the item to consume, or at least lost it maybe?
					character.AwardExperience("Farming", 10.0f / 3);

					Failed();
				}
			}
			else {
				// A failed roll keeps trying on the next interval and gives 10/3 experience.
				character.AwardExperience("Farming", 10.0f / 3);
			}
		}
	}
}

/*
 * Salvages an item lying on a workbench: while assigned the character faces the bench, plays a
 * crafting animation and audio loop, and holds the bench in use through a PushInUse in Assigned
 * matched by PopInUse in Unassigned. Each Tick validates the item, the bench and an optional fuel
 * burner, and on each rolled interval a successful skill check advances the item's salvage. The
 * verb completes once the item is destroyed and fails when any precondition breaks.
 */
using UnityEngine;

public class SalvageItemVerb : Verb {
	private WorkbenchPropActor workbench;
	/// <summary>
	/// Optional; when null no fuel is needed.
	/// </summary>
	private FuelBurnerPropFacet burner;
	private ItemActor item;
	private string skill;
	private TimeStamp timeToSalvage;

	public SalvageItemVerb(OctSaveInitializer initializer) : base(initializer) {
	}

	public SalvageItemVerb(WorkbenchPropActor workbench, FuelBurnerPropFacet burner, ItemActor item, string skill) {
		this.workbench = workbench;
		this.burner = burner;
		this.item = item;
		this.skill = skill;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		executor.character.SetForward((workbench.pos - executor.actor.pos).normalized);
        Character character = executor.actor as Character;
        character.animations.PlayAnimation("Armature|Craft");
		timeToSalvage = RollRate(skill, 1f, true);
		character.inventory.StowAll();
		character.audio.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("CraftingLoop"), "Verb", true);
		workbench.PushInUse();
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		from.character.audio.StopVoice("Verb");
		workbench.PopInUse();
		base.Unassigned(from, nextVerb);
	}

    public override void Tick(float dt) {
        base.Tick(dt);
		// A destroyed item means salvage is done, so this is checked before the bench checks and
		// completes rather than fails.
		if (item.destroyed) {
			Complete();
			return;
		}
        if (workbench == null) {
			Failed();
			return;
		}
		if (workbench.destroyed) {
			Failed();
			return;
		}
		if (!workbench.buildComplete) {
			Failed();
			return;
		}
		// Fails if the bench now holds a different item.
		if (workbench.item != item) {
			Failed();
			return;
		}
		if (burner != null) {
			if (burner.prop.destroyed) {
				Failed();
				return;
			}
			if (!burner.prop.buildComplete) {
				Failed();
				return;
			}
			// Fuel use is attempted on every tick, not only on salvage attempts, and the verb
			// fails as soon as it is refused.
			if (!burner.TryUse()) {
				Failed();
				return;
			}
		}
		if (Manager<TimeManager>.Instance.seconds >= timeToSalvage) {
			// Rescheduled before the roll so a failure also waits a full interval.
			timeToSalvage = RollRate(skill, 1f, true);
			Character character = executor.character;
			if (character.SuccessRoll(skill, 0.5f, 1f)) {
				// Each success advances salvage by a 0.05 step, with the yield taken from a
				// distributed skill roll.
				item.item.ProgressSalvage(character, item.pos, 0.05f, character.DistributedYieldRoll(skill, 0.75f));
                character.AwardExperience(skill, 2f);
            } else {
                character.AwardExperience(skill, 3.3333333f);
            }
		}
	}
}

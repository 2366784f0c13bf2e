/*
 * Has a character place a hide into one slot of a tannery after a skill-timed wait. Assigned faces
 * the tannery, stows items, plays the pick animation and schedules the first attempt. Each Tick
 * completes the verb once the slot holds an item. Otherwise, when the scheduled time passes, it
 * reschedules and rolls Crafting; a success starts tanning in the slot and completes.
 */
using UnityEngine;

public class BeginTanningHideVerb : Verb {
    /// <summary>
    /// Game time in seconds at which the next Crafting attempt is made; it is compared against
    /// TimeManager.seconds.
    /// </summary>
    private TimeStamp timeToTan;

    public TanneryPropActor tannery {
        get;
        private set;
    }

    public int slot {
        get;
        private set;
    }

    public StackedItem item {
        get;
        private set;
    }

    public StackedItemInstance instance {
        get;
        private set;
    }

    public TanHidesCommand tanCommand {
        get;
        private set;
    }

    public BeginTanningHideVerb(TanneryPropActor tannery, int slot, StackedItem item, StackedItemInstance instance, TanHidesCommand tanCommand) {
        this.tannery = tannery;
        this.slot = slot;
        this.item = item;
        this.instance = instance;
        this.tanCommand = tanCommand;
    }

    public BeginTanningHideVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.SetForward((tannery.pos - executor.actor.pos).normalized);
        executor.character.inventory.StowAll();
        executor.character.animations.PlayAnimation("Armature|Pick", 1f);
        this.timeToTan = RollRate("Crafting", 10.0f, true);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // A filled slot ends the verb whether this verb or anything else filled it, so the hide is
        // never placed twice.
        if (tannery.slots[slot].item != null) {
            Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToTan) {
            // Rescheduling happens before the roll, so a failed attempt waits a full new interval.
            this.timeToTan = RollRate("Crafting", 10.0f, true);

            if (executor.character.SuccessRoll("Crafting")) {
                // Put item in tannery slot.
                tannery.BeginTanning(slot, item, instance, tanCommand);

                // Add XP.
                executor.character.AwardExperience("Crafting", 20f, true);
                Complete();
            } else {
                // A failure awards 100/3, about 33.3 experience, against 20 for a success.
                executor.character.AwardExperience("Crafting", 100 / 3f, true);
            }
        }
    }
}

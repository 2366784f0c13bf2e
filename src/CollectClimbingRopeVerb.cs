/*
 * Has a character take down a climbing rope projectile through timed Guarding rolls. Assigned
 * stows items, faces the rope's path link and schedules the first attempt. Tick completes once the
 * rope no longer has a path link. On a successful roll the rope's item is picked up into its free
 * equipment slot when the character personally owns it; otherwise, or if it survives, the rope is
 * dropped as an item on the character's tile.
 */
using UnityEngine;

public class CollectClimbingRopeVerb : Verb {

    private ClimbingRopeProjectileActor target;
    private TimeStamp timeToPull;
    private int count;

    public CollectClimbingRopeVerb(ClimbingRopeProjectileActor target) {
        this.target = target;
    }

    public CollectClimbingRopeVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.inventory.StowAll();
        // Faces the rope's link position, so this needs pathLink to be non-null at assignment.
        executor.character.SetForward((target.pathLink.GetPosition() - executor.actor.pos).normalized);
        executor.character.animations.PlayAnimation("Armature|Pick", 1f);
        this.timeToPull = RollRate("Guarding", 1.0f, true);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // A rope without a path link is already down, so the verb ends.
        if (target.pathLink == null) {
            Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToPull) {
            this.timeToPull = RollRate("Guarding", 1.0f, true);

            if (executor.character.SuccessRoll("Guarding")) {
                executor.character.AwardExperience("Guarding", 2f, true);

                // Picks up only an item owned by this character rather than the faction, with a
                // defined slot that is currently empty.
                InstancedItem instancedItem = target.itemSource.instancedItem;
                if (instancedItem != null && !instancedItem.belonging.factionOwnership &&
                    instancedItem.belonging.owner == executor.character.belongings &&
                    instancedItem.instancedType.equipmentSlot != null &&
                    executor.character.inventory.GetEquipped(
                    instancedItem.instancedType.equipmentSlot) == null) {
                    target.PickUp(executor.character);
                }

                // ... and drop its ground loot.
                if (!target.destroyed) {
                    target.DropItemAndDestroy(executor.character.tilePos);
                }

                // The drop or pickup may have completed the verb; returning stops further work in
                // this tick.
                if (complete) {
                    return;
                }
            } else {
                executor.character.AwardExperience("Guarding", 10f / 3f, true);
            }
        }
    }
}

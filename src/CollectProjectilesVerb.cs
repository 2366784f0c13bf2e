/*
 * Has a character gather the projectile lying on one tile through timed Cleaning rolls. Assigned
 * stows items, faces the tile and schedules the first attempt; Tick completes once the tile has no
 * projectile actor. On a success, a stacked projectile is added to the equipped Ammo stack when a
 * weapon with a Damage stat is in the Secondary slot, or an owned instanced item is picked up into
 * its free equipment slot. Anything that remains is dropped as ground loot and destroyed.
 */
using UnityEngine;

public class CollectProjectilesVerb : Verb {
    private ProjectileTile target;
    private TimeStamp timeToClean;

    public CollectProjectilesVerb(OctSaveInitializer initializer) : base(initializer) { }

    public CollectProjectilesVerb(ProjectileTile target) {
        this.target = target;
    }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        Character character = (Character)executor.actor;

        character.inventory.StowAll();
        executor.character.SetForward(((Vector3)target.tilePos - executor.actor.pos).normalized);
        character.animations.PlayAnimation("Armature|Pick", 1f);
        this.timeToClean = RollRate("Cleaning", 1.0f, true);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // The projectile is looked up from the tile each tick, so one picked up by someone else
        // ends this verb.
        ProjectileActor projectile = target.GetActor();

        if (projectile == null) {
            Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToClean) {
            this.timeToClean = RollRate("Cleaning", 1.0f, true);
            Character character = (Character)executor.actor;

            if (character.SuccessRoll("Cleaning")) {
                character.AwardExperience("Cleaning", 2f, true);

                StackedItem stackedItem = null;

                // If a stacked item the same type as the projectile...
                if (projectile.itemSource.stackedInstance != null) {
                    var equipped = character.inventory.GetEquipped("Secondary") as InstancedItem;
                    // ... and a ranged weapon is equipped ...
                    if (equipped != null && equipped.HasStat("Damage")) {
                        // ... take the projectile back by adding it to the stack of ammo ...
                        stackedItem = character.inventory.GetEquipped("Ammo") as StackedItem;
                        // A new stack of the projectile's item type is created and equipped as
                        // Ammo when none is equipped.
                        if (stackedItem == null) {
                            stackedItem = projectile.itemSource.itemType.NewItem() as StackedItem;
                            stackedItem.SetInInventory(character.inventory);
                            character.inventory.Equip("Ammo", stackedItem);
                        } else if (stackedItem.type != projectile.itemSource.itemType) {
                            stackedItem = null;
                        } else if (stackedItem.instances.Count == stackedItem.stackedType.stackLimit) {
                            stackedItem = null;
                        }

                        if (stackedItem != null) {
                            projectile.AddToStack(stackedItem);
                        }
                    }
                } else {
                    // ... do the same for an equipped instanced weapon and thrown axe ...
                    InstancedItem instancedItem = projectile.itemSource.instancedItem;
                    // Requires personal ownership by this character, a defined equipment slot, and
                    // that slot being empty.
                    if (instancedItem != null && !instancedItem.belonging.factionOwnership &&
                        instancedItem.belonging.owner == executor.character.belongings &&
                        instancedItem.instancedType.equipmentSlot != null &&
                        executor.character.inventory.GetEquipped(
                        instancedItem.instancedType.equipmentSlot) == null) {
                        projectile.PickUp(executor.character);
                    }
                }

                // ... and drop its ground loot.
                if (!projectile.destroyed) {
                    projectile.DropItemAndDestroy(character.tilePos);
                    // Destroy runs right after the drop, so the projectile actor is removed even
                    // if DropItemAndDestroy did not destroy it.
                    projectile.Destroy();
                }

                // Stops here if the work above has already completed the verb.
                if (complete) {
                    return;
                }
            } else {
                character.AwardExperience("Cleaning", 10f / 3f, true);
            }
        }
    }
}

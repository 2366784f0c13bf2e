/*
 * Has a character pull projectiles out of an actor one at a time on timed Cleaning rolls. Assigned
 * stows items, faces the target and schedules the first pull; Tick completes once the target has
 * no collectable projectile left. On a successful roll it fetches the first projectile and tries
 * to return it to the character: ammo goes onto the equipped ammo stack when a weapon with a
 * Damage stat is in the Secondary slot, and an owned instanced item goes into its free equipment
 * slot. Anything still not destroyed is dropped on the character's tile. After each roll the verb
 * fails if the character has drifted more than 0.75 from the target.
 */
using UnityEngine;

public class CollectActorProjectilesVerb : Verb {
    private Actor target;
    private TimeStamp timeToPull;
    private int count;

    public CollectActorProjectilesVerb(Actor target) {
        this.target = target;
    }

    public CollectActorProjectilesVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.inventory.StowAll();
        executor.character.SetForward((target.pos - executor.actor.pos).normalized);
        executor.character.animations.PlayAnimation("Armature|Pick", 1f);
        this.timeToPull = RollRate("Cleaning", 1.0f, true);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // This early check ends the verb before any timer work, so a target with nothing left is
        // never rolled against.
        if (target.GetFirstCollectProjectile() == null) {
            Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToPull) {
            this.timeToPull = RollRate("Cleaning", 1.0f, true);

            if (executor.character.SuccessRoll("Cleaning")) {
                executor.character.AwardExperience("Cleaning", 2f, true);
                // The projectile is fetched again after the roll.
                var projectile = target.GetFirstCollectProjectile();
                if (projectile != null) {

                    StackedItem stackedItem = null;

                    // If a stacked item the same type as the projectile...
                    if (projectile.itemSource.stackedInstance != null) {
                        var equipped = executor.character.inventory.GetEquipped("Secondary") as InstancedItem;
                        // ... and a ranged weapon is equipped ...
                        if (equipped != null && equipped.HasStat("Damage")) {
                            // ... take the projectile back by adding it to the stack of ammo ...
                            stackedItem = executor.character.inventory.GetEquipped("Ammo") as StackedItem;
                            // With no ammo equipped, a new stack of the projectile's item type is
                            // created, placed in the inventory and equipped as Ammo before the
                            // projectile is added.
                            if (stackedItem == null) {
                                stackedItem = projectile.itemSource.itemType.NewItem() as StackedItem;
                                stackedItem.SetInInventory(executor.character.inventory);
                                executor.character.inventory.Equip("Ammo", stackedItem);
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
                        // Picks up only an item personally owned by this character (not
                        // faction-owned), with a defined equipment slot that is currently empty.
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
                        projectile.DropItemAndDestroy(executor.character.tilePos);
                    }

                    // The calls above can end or reassign the verb, leaving no executor; returning
                    // here avoids using it.
                    if (executor == null) {
                        return;
                    }
                } else {
                    Failed();
                    return;
                }
            } else {
                executor.character.AwardExperience("Cleaning", 10f / 3f, true);
            }

            // The distance ignores floor height, so only horizontal drift counts; beyond 0.75 the
            // character is no longer next to the target.
            var dist = OctoberMath.DiffIgnoreFloorHeight(executor.character.pos, target.pos);
            if (dist.magnitude > 0.75f) {
                Failed();
                return;
            } else {
                executor.character.SetForward((target.pos - executor.character.pos).normalized);
            }
        }
    }
}

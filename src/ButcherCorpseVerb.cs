/*
 * Has a character chop up a corpse item, optionally on a workbench, using a skill passed in by the
 * caller. Assigned faces the corpse, plays the butcher animation and draws the primary item, and
 * Unassigned stows it. Each "Chop" message from the animation spawns particles and sound, then a
 * skill roll either advances the corpse's salvage or only awards experience. Tick completes the
 * verb when the corpse is destroyed or is no longer a corpse item, and fails it if a required
 * workbench is missing, destroyed or holding something else.
 */
using System.Linq;

using UnityEngine;

public class ButcherCorpseVerb : Verb {
    private WorkbenchPropActor butcherAt;
    private ItemActor corpse;
    private string skill;

    public ButcherCorpseVerb(ItemActor corpse, WorkbenchPropActor butcherAt, string skill) {
        this.corpse = corpse;
        this.butcherAt = butcherAt;
        this.skill = skill;
    }

    public ButcherCorpseVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.SetForward((corpse.pos - executor.actor.pos).normalized);
        Character character = (Character)executor.actor;
        character.animations.PlayAnimation("Armature|Butcher", 1f);
        // Sets the animation rate from the skill before the first chop; each chop rolls it again.
        RollRate(skill, 1f, true);
        character.inventory.StowAll();
        character.inventory.Draw("Primary");
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        from.character.inventory.Stow("Primary");
        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message) {
        base.Notify(message);

        if (message == "Chop") {
            RollRate(skill, 1f, true);

            // Emit a particle from where the work is happening.
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Butchering", corpse.pos);

            Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos,
                Manager<AudioManager>.Instance.global.GetHandle("ButcheringChop"), 1f, 1f);

            Character character = executor.character;

            // Do work, if a roll succeeds.
            if (character.SuccessRoll(skill)) {
                // Advances salvage by 0.1 per successful chop, with the yield scaled by a
                // distributed roll on the skill.
                corpse.item.ProgressSalvage(
                    executor.character, corpse.pos, 0.1f, executor.character.DistributedYieldRoll(skill, 3f / 4f));
                character.AwardExperience(skill, 2f, true);
            } else {
                // Failed chops give 10/3 experience and successful ones 2.
                character.AwardExperience(skill, 10f / 3f, true);
            }
        }
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        if (corpse.destroyed) {
            Complete();
            return;
        }

        // Once salvage has turned the item into something other than a CorpseItem, there is
        // nothing left to butcher, so the verb completes.
        CorpseItem corpseItem = corpse.item as CorpseItem;
        if (corpseItem == null) {
            Complete();
            return;
        }

        // Only corpse types that name a butcherAt need a bench; for them the verb needs a bench
        // that still exists and still holds this exact corpse.
        if (corpseItem.corpseType.butcherAt != null) {
            if (butcherAt == null) {
                Failed();
                return;
            }

            if (butcherAt.destroyed) {
                Failed();
                return;
            }

            if (butcherAt.item != corpse) {
                Failed();
                return;
            }
        }
    }
}

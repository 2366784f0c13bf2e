/*
 * Runs a character's crafting session at a workbench. Assigned faces the bench, reserves any
 * existing partial item, starts the crafting animation, effect and looping audio, and marks the
 * bench in use; Unassigned undoes each of these. Every tick checks that the bench, its held item
 * and the optional fuel burner are still valid, failing on any mismatch. The verb completes once
 * the tracked item stops being partial. Whenever the rolled timer elapses, it makes a skill roll.
 * On success it first creates the partial item from consumed ingredients if the bench is empty,
 * then advances its craft progress.
 */
using System.Collections.Generic;
using UnityEngine;

public class CraftItemVerb : Verb
{
    private WorkbenchPropActor workbench;
    private FuelBurnerPropFacet burner;
    private ItemRecipe recipe;
    private List<CastedIngredient> ingredients;
    private int maxBatch;
    /// <summary>
    /// In-progress item on the bench. It stays null until the first successful work step creates
    /// it, and Tick fails whenever the bench's item is not this one.
    /// </summary>
    private ItemActor partial;
    private string skill;
    private EffectActor effect;
    /// <summary>
    /// Game time at which the next work step is tried; it is re-rolled from the skill after each
    /// step.
    /// </summary>
    private TimeStamp timeToCraft;

    public CraftItemVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public CraftItemVerb(WorkbenchPropActor workbench, FuelBurnerPropFacet burner, ItemRecipe recipe, List<CastedIngredient> ingredients, int maxBatch, ItemActor partial, string skill)
    {
        this.workbench = workbench;
        this.burner = burner;
        this.recipe = recipe;
        this.ingredients = ingredients;
        this.maxBatch = maxBatch;
        this.partial = partial;
        this.skill = skill;
    }

    /// <summary>
    /// Callback handed to TryReserve. If the reservation on the tracked partial item is cancelled,
    /// the verb fails; cancellations for any other actor are ignored.
    /// </summary>
    void CancelItemReservation(Actor actor)
    {
        if (actor == this.partial)
        {
            this.Failed();
        }
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        // Make sure we're always facing the crafting workbench.
        this.executor.character.SetForward((this.workbench.pos - this.executor.actor.pos).normalized);

        if (this.partial != null)
        {
            this.executor.character.TryReserve(this.partial, this.CancelItemReservation);
        }

        Character character = (Character)this.executor.actor;

        // Start crafting animation.
        character.animations.PlayAnimation("Armature|Craft");

        // Create crafting effect.
        this.timeToCraft = this.RollRate(this.skill, 1f, true);
        character.inventory.StowAll();
        this.effect = Manager<EffectsManager>.Instance.InstanceEffect("Crafting", this.workbench.ItemPosition());
        character.audio.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle(this.recipe.craftingLoop), "Verb", true, 1f);

        // Paired with PopInUse in Unassigned, so every assignment must end in exactly one
        // unassignment to keep the bench's in-use count balanced.
        this.workbench.PushInUse();
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        if (this.partial != null)
        {
            // Releases with the same callback that was passed to TryReserve, both in Assigned and
            // when the partial item is created in Tick.
            from.actor.ReleaseIfReserved(this.partial, this.CancelItemReservation);
        }

        // Stop the crafting effect.
        if (this.effect != null)
        {
            this.effect.Stop();
            this.effect = null;
        }

        from.character.audio.StopVoice("Verb");
        this.workbench.PopInUse();

        // The base call comes last, so the cleanup above still runs against the character in
        // `from`.
        base.Unassigned(from, nextVerb);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (this.executor == null)
        {
            return;
        }

        if (this.workbench == null)
        {
            this.Failed();
            return;
        }

        if (this.workbench.destroyed)
        {
            this.Failed();
            return;
        }

        if (!this.workbench.buildComplete)
        {
            this.Failed();
            return;
        }

        // Before the first item is created, both sides are null and this passes. Afterward, any
        // other item placed on the bench, or the partial being taken away, ends the verb.
        if (this.workbench.item != partial)
        {
            this.Failed();
            return;
        }

        // Make sure the burner is built and has fuel while crafting.
        if (this.burner != null)
        {
            if (this.burner.prop == null)
            {
                this.Failed();
                return;
            }

            if (!this.burner.prop.buildComplete)
            {
                this.Failed();
                return;
            }

            // The burner is used on every tick, not only on work steps, so crafting stops as soon
            // as TryUse reports it cannot run.
            if (!this.burner.TryUse())
            {
                this.Failed();
                return;
            }
        }

        // The partial flag turning false means the craft has finished, so completion is checked
        // before any further work step.
        if (this.partial != null && !this.partial.item.partial)
        {
            this.Complete();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToCraft)
        {
            this.timeToCraft = this.RollRate(this.skill, 1f, true);

            // Make some debris on progress to indicate that work is being done.
            Character character = this.executor.character;
            // Debris intensity is 1 - quality, so a higher roll spawns a weaker emitter.
            float quality = character.DistributedRoll(this.skill, 0.75f, 1f);
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", this.workbench.pos + Vector3.up * 0.5f, 1f - quality);

            // A failed roll still grants experience, and more than a success does (1.67 against
            // 1).
            if (character.SuccessRoll(this.skill, 0.5f, 1f))
            {
                InventoryFacet facet = this.workbench.GetFacet<InventoryFacet>();
                if (this.workbench.item == null)
                {
                    // Create the partial item.

                    // Consume our ingredients. Bump the batch count for each time we
                    // successfully consume the craft inputs.
                    int newBatch = 0;
                    List<IItemType> consumed = new List<IItemType>();
                    // Batches run up to min(recipe.batch, maxBatch). For example, batch 3 and
                    // maxBatch 2 give at most 2 passes. If the bench only holds enough for one,
                    // the second pass breaks early and newBatch ends at 1.
                    for (int batch = 0; batch < Mathf.Min(this.recipe.batch, this.maxBatch); batch++)
                    {
                        // Make sure that there are enough items to craft.
                        bool failed = false;
                        // Every ingredient is checked before any is consumed, so a batch is either
                        // taken whole or not at all.
                        foreach (CastedIngredient ingredient in this.ingredients)
                        {
                            if (facet.CountByFilter(ingredient.filter) < ingredient.count)
                            {
                                failed = true;
                                break;
                            }
                        }
                        if (failed)
                        {
                            break;
                        }

                        foreach (CastedIngredient ingredient in this.ingredients)
                        {
                            // `consumed` gathers the item types from all batches and is passed to
                            // CreatePartial.
                            int amount = facet.ConsumeByFilter(ingredient.filter, ingredient.count, consumed);
                            if (amount != ingredient.count)
                            {
                                // A short consume is only logged; the batch still counts.
                                Debug.LogError("Failed to consume based on assumption!");
                            }
                        }

                        ++newBatch;
                    }

                    // If we failed to be able to craft even a single batch, fail.
                    if (newBatch == 0)
                    {
                        this.Failed();
                        return;
                    }

                    this.partial = Manager<ItemManager>.Instance.CreatePartial(this.workbench, this.recipe.type, this.recipe, consumed, newBatch);
                    // The newly created item is reserved with the same callback so that Unassigned
                    // releases it.
                    this.executor.character.TryReserve(this.partial, this.CancelItemReservation);

                    // The active craft command is told about the new partial item so it can track
                    // the same item.
                    if (this.executor.character.commands.command is CraftItemCommand craftCommand)
                    {
                        craftCommand.SetPartial(this.partial);
                    }
                }

                // Skill amount is the stat value times effort and is passed to ProgressCraft along
                // with the step size.
                float skillAmount = character.stats.GetStatValue(this.skill) * character.GetEffort();
                // Step size is 0.05 × progressMultiplier, capped at the remaining progress. With
                // multiplier 2 the step is 0.1, but at craftProgress 0.95 it is cut to 0.05.
                float progress = Mathf.Min(this.recipe.progressMultiplier * 0.05f, 1f - this.partial.item.craftProgress);

                this.partial.item.ProgressCraft(progress, skillAmount);
                character.AwardExperience(this.skill, 1f);
            }
            else
            {
                character.AwardExperience(this.skill, 1.6666666f);
            }
        }
    }
}

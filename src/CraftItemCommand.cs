/*
 * Produces a recipe at a workbench. CanExecute checks skill, workbench, reservations, heat source
 * and fuel. It then finds an unclaimed partial item or casts a concrete ingredient list, handing
 * the result to Assigned through the casting context. Assigned reserves the workbench, burner and
 * partial and adopts the list, and Unassigned releases them. Each Tick revalidates and runs one
 * step: refuel or replace the burner, clear the workbench slot, haul the partial, withdraw then
 * deposit ingredients, walk close, and finally run CraftItemVerb. Ingredient lists come from a
 * shared static pool and go back to it when dropped.
 */
using System.Collections.Generic;
using UnityEngine;

public class CraftItemCommand : ProductionCommand {
    /// <summary>
    /// Backing field for recipe, set only by the main constructor.
    /// </summary>
    private ItemRecipe itemRecipe;

    /// <summary>
    /// Blocked codes specific to this command; only WORKBENCH_INCOMPLETE gets text from
    /// GetBlockedReason, and the other two are blocked with an explicit reason string wherever they
    /// are used.
    /// </summary>
    public const int CRAFT_ITEM_COMMAND_BLOCKED_WORKBENCH_INCOMPLETE = 5000;
    public const int CRAFT_ITEM_COMMAND_BLOCKED_CANNOT_LIGHT = 5001;
    public const int CRAFT_ITEM_COMMAND_BLOCKED_NO_FUEL = 5002;

    /// <summary>
    /// Per-frame cache of nutrition candidates shared by all instances; rebuilt when the frame,
    /// command, executor or recipe ingredient differs from the one it was built for.
    /// </summary>
    private static int availableIngredientsFrame = -1;
    /// <summary>
    /// Together with the frame counter, these keys identify which command, executor and ingredient
    /// the cached candidate list was built for.
    /// </summary>
    private static CraftItemCommand availableIngredientsOwner;
    private static CommandCharacterFacet availableIngredientsExecutor;
    private static RecipeIngredient availableIngredientsSource;
    /// <summary>
    /// Nutrition candidates sorted by descending Score, rebuilt inside CastIngredients.
    /// </summary>
    private static List<AvailableIngredient> availableIngredients = new List<AvailableIngredient>();
    /// <summary>
    /// Pool of emptied ingredient lists shared by all instances, filled by FreeCasting and drained
    /// by AllocCasting.
    /// </summary>
    private static List<List<CastedIngredient>> ingredientCastings = new List<List<CastedIngredient>>();

    private Vector3 targetPos;

    /// <summary>
    /// Hands out the first pooled list, already empty because FreeCasting clears it, or a new list
    /// when the pool is empty.
    /// </summary>
    List<CastedIngredient> AllocCasting() {
        if (ingredientCastings.Count > 0) {
            List<CastedIngredient> alloced = ingredientCastings[0];
            ingredientCastings.RemoveAt(0);
            return alloced;
        }

        return new List<CastedIngredient>();
    }

    /// <summary>
    /// After this call the caller must stop using the list, since the next AllocCasting may give it
    /// to another command.
    /// </summary>
    void FreeCasting(List<CastedIngredient> casting) {
        casting.Clear();
        ingredientCastings.Add(casting);
    }


    public WorkbenchPropActor workbench { get; private set; }

    /// <summary>
    /// Partials this command recently gave up on; CanExecute's partial search skips each one until
    /// its until time passes.
    /// </summary>
    public List<BlockedPartial> blockedPartials { get; private set; }

    void AddBlockedPartial(Item item) {
        if (blockedPartials == null) {
            blockedPartials = new List<BlockedPartial>();
        }
        BlockedPartial blocked = default(BlockedPartial);
        blocked.partial = item;
        // The block lasts 60 seconds scaled by OctoberMath.DistributedRandom(0.5, 1.5, 2); e.g. a
        // factor of 1 blocks the item for 60 seconds.
        blocked.until = Manager<TimeManager>.Instance.seconds + 60f * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
        blockedPartials.Add(blocked);
    }

    public override ItemRecipe recipe { get { return itemRecipe; } }
    public override bool canFilterIngredients { get { return recipe.canFilterIngredients; } }

    /// <summary>
    /// Concrete ingredient list adopted from the casting context or recast in Tick; this command
    /// owns it and returns it to the pool when it becomes invalid or on unassign.
    /// </summary>
    List<CastedIngredient> ingredients;
    /// <summary>
    /// Partly crafted item this command continues instead of starting from ingredients, held
    /// through an executor reservation.
    /// </summary>
    public ItemActor partial { get; private set; }
    /// <summary>
    /// Heat source used for crafting; it is separately reserved only when it is not the workbench
    /// itself.
    /// </summary>
    private FuelBurnerPropFacet burner;

    /// <summary>
    /// Needs an executor and reserves the partial for it, links the item back to this command and
    /// registers ClearCraftCommand so the link drops when this command is destroyed; if the
    /// reservation fails nothing changes and false is returned.
    /// </summary>
    public bool SetPartial(ItemActor partial) {
        if (executor == null) {
            return false;
        }

        if (!executor.actor.TryReserve(partial, ReservationCancelled)) {
            return false;
        }

        this.partial = partial;
        partial.SetCraftCommand(this);
        onDestroy += partial.ClearCraftCommand;
        return true;
    }

    /// <summary>
    /// Undoes SetPartial; the reservation is released only when an executor is passed.
    /// </summary>
    public void ClearPartial(CommandCharacterFacet forExecutor) {
        if (partial == null) {
            return;
        }

        if (forExecutor != null) {
            forExecutor.actor.ReleaseIfReserved(partial, ReservationCancelled);
        }
        partial.SetCraftCommand(null);
        onDestroy -= partial.ClearCraftCommand;
        partial = null;
    }

    /// <summary>
    /// Reservation-loss callback: losing the partial just drops it so another can be chosen, while
    /// losing any other reserved actor, the workbench or burner, blocks the command.
    /// </summary>
    void ReservationCancelled(Actor actor) {
        if (executor != null) {
            if (actor == partial) {
                ClearPartial(executor);
            } else {
                Blocked();
            }
        }
    }

    /// <summary>
    /// Turns the recipe's abstract ingredients into concrete (filter, count) entries. An item
    /// ingredient passes when its shortfall after workbench and carried stock fits within the
    /// player faction's available count. A nutrition ingredient picks, per required source, the
    /// best-scored unused type whose total stock covers its share. Any shortfall records
    /// COMMAND_BLOCKED_RESOURCES, frees the partial list and returns null; on success the caller
    /// owns the returned list.
    /// </summary>
    public List<CastedIngredient> CastIngredients(CommandCharacterFacet forExecutor) {
        List<CastedIngredient> castings = AllocCasting();
        foreach (RecipeIngredient recipeIngredient in recipe.ingredients) {
            IItemFilter filter = recipeIngredient.filter;
            // When ingredients are narrowed, the shared ingredientFilter is given this
            // ingredient's Includes predicate and used in place of the recipe filter.
            if (ingredientFilter != null) {
                ingredientFilter.SetIncluded(filter.Includes);
                filter = ingredientFilter;
            }

            ItemRecipeIngredient itemIngredient = recipeIngredient as ItemRecipeIngredient;
            if (itemIngredient != null) {
                // Example: count 5 with 1 on the workbench and 1 carried needs 3, which must not
                // exceed the faction's available count; the entry still records the full count 5.
                int needed = itemIngredient.count - workbench.inventory.CountByFilter(filter) - forExecutor.character.inventory.CountByFilter(filter);
                if (needed > 0) {
                    if (needed <= Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(filter)) {
                        castings.Add(new CastedIngredient(filter, itemIngredient.count));
                    } else {
                        BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, $"Insufficient {filter.GetName()}");

                        FreeCasting(castings);
                        return null;
                    }
                } else {
                    castings.Add(new CastedIngredient(filter, itemIngredient.count));
                }
            } else {
                NutritionRecipeIngredient nutritionIngredient = recipeIngredient as NutritionRecipeIngredient;
                if (nutritionIngredient != null) {
                    // The candidate list is rebuilt unless this same command, executor and
                    // ingredient already built it during this frame.
                    if (availableIngredientsFrame != Time.frameCount || availableIngredientsOwner != this || availableIngredientsExecutor != forExecutor || availableIngredientsSource != recipeIngredient) {
                        availableIngredients.Clear();
                        foreach (IItemType type in Manager<ItemManager>.Instance.types) {
                            // Candidates are concrete types the filter includes, with positive
                            // nutrition, not stacked food marked uncookable, allowed to be cooked
                            // by the faction, and present somewhere in workbench, carried or
                            // faction stock.
                            if (type.IsConcrete() && filter.Includes(type)) {
                                INutrition nutrition = type.definition as INutrition;
                                if (nutrition != null) {
                                    StackedFoodItemType asStacked = type.definition as StackedFoodItemType;
                                    if (asStacked == null || asStacked.cookable) {
                                        if (faction == null || faction.IsAllowedToCook(type)) {
                                            float nutritionPer = nutrition.NutritionPer();
                                            if (nutritionPer > 0) {
                                                int there = workbench.inventory.CountByFilter(type);
                                                int carried = forExecutor.character.inventory.CountByFilter(type);
                                                int available = Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCount(type);
                                                // opinion becomes the mean opinion of kingdom
                                                // members titled Noble or above, or stays 0 when
                                                // there are none.
                                                float opinion = 0f;
                                                int leaders = 0;
                                                foreach (Pawn member in Manager<KingdomManager>.Instance.playerKingdom.members) {
                                                    if (member.title.type >= PawnTitleType.Noble) {
                                                        opinion += member.GetOpinionValue(type, true);
                                                        leaders++;
                                                    }
                                                }
                                                if (leaders > 0) {
                                                    opinion /= leaders;
                                                }
                                                if (there + carried + available > 0) {
                                                    availableIngredients.Add(new AvailableIngredient(type, there, carried, available, opinion, nutritionPer));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Best-scored candidates come first, so the selection loop below tries
                        // them first.
                        availableIngredients.Sort((AvailableIngredient a, AvailableIngredient b) => b.Score().CompareTo(a.Score()));

                        availableIngredientsFrame = Time.frameCount;
                        availableIngredientsOwner = this;
                        availableIngredientsExecutor = forExecutor;
                        availableIngredientsSource = recipeIngredient;
                    }

                    float needNutrition = nutritionIngredient.nutrition;

                    // Needs at least as many candidates as sources; each round divides the
                    // remaining nutrition evenly over the rounds left. Example: nutrition 10 over
                    // 2 sources, first pick with nutritionPer 3 takes ceil(10/2/3) = 2 items worth
                    // 6, leaving 4; a second pick with nutritionPer 1 takes ceil(4/1/1) = 4.
                    if (availableIngredients.Count >= nutritionIngredient.sources) {
                        for (int i = 0; i < nutritionIngredient.sources; i++) {
                            bool added = false;
                            for (int j = 0; j < availableIngredients.Count; j++) {
                                bool skip = false;
                                // A type already cast is skipped by comparing each entry's filter
                                // with the candidate type, so every source is a different type.
                                foreach (CastedIngredient prev in castings) {
                                    if (prev.filter == availableIngredients[j].type) {
                                        skip = true;
                                        break;
                                    }
                                }
                                if (skip) {
                                    continue;
                                }

                                int count = OctoberMath.CeilToInt(needNutrition / (nutritionIngredient.sources - i) / availableIngredients[j].nutritionPer);

                                // A candidate too scarce for its share is passed over in favour of
                                // the next best.
                                if (availableIngredients[j].there + availableIngredients[j].carried + availableIngredients[j].available >= count) {
                                    castings.Add(new CastedIngredient(availableIngredients[j].type, count));
                                    needNutrition -= count * availableIngredients[j].nutritionPer;
                                    added = true;
                                    break;
                                }
                            }

                            if (!added) {
                                BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES);
                                FreeCasting(castings);
                                return null;
                            }
                        }
                    } else {
                        BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES);
                        FreeCasting(castings);
                        return null;
                    }
                }
            }
        }
        return castings;
    }

    /// <summary>
    /// Rechecks an adopted or earlier cast list against current stock and cook permissions; on any
    /// failure the list goes back to the pool and the field is nulled so Tick casts afresh.
    /// </summary>
    bool CastingValid(CommandCharacterFacet forExecutor) {
        if (ingredients == null) {
            return false;
        }

        foreach (CastedIngredient casted in ingredients) {
            IItemFilter filter = casted.filter;
            int needed = casted.count - workbench.inventory.CountByFilter(filter) - forExecutor.character.inventory.CountByFilter(filter);
            if (needed > 0) {
                if (needed > Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(filter)) {
                    FreeCasting(ingredients);
                    ingredients = null;
                    return false;
                }
            }

            if (faction != null) {
                // Only entries whose filter is a concrete item type, as nutrition picks are, get
                // the cook-permission check.
                IItemType type = filter as IItemType;
                if (type != null) {
                    if (!faction.IsAllowedToCook(type)) {
                        FreeCasting(ingredients);
                        ingredients = null;
                        return false;
                    }
                }
            }
        }

        return true;
    }

    public override string RelevantSkill() {
        return "Crafting";
    }

    public CraftItemCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public CraftItemCommand(Actor owner, WorkbenchPropActor workbench, ItemRecipe itemRecipe) : base(owner) {
        this.workbench = workbench;
        this.itemRecipe = itemRecipe;

        // Reports the recipe's queued tip action as performed.
        if (recipe.queuedTipAction != null) {
            Manager<TipsManager>.Instance.PerformedAction(recipe.queuedTipAction);
        }

        if (recipe.researchEntry != null && Manager<FactionManager>.Instance.IsPlayerFaction(faction) && !faction.kingdom.ResearchUnlocked(recipe.researchEntry)) {
            Manager<ResearchManager>.Instance.ResearchDirty();
        }

        // A quantity rule is raised to at least one recipe yield; e.g. remaining 1 with yield 4
        // becomes 4.
        QuantityProductionRule quantityRule = rule as QuantityProductionRule;
        if (quantityRule != null) {
            quantityRule.SetRemaining(Mathf.Max(quantityRule.remaining, recipe.yield));
        }
    }

    /// <summary>
    /// A generated item counts as a product only if all of its ingredients pass the ingredient
    /// filter; other types need only match the recipe type.
    /// </summary>
    public override bool IsProduct(IItemType type) {
        if (!recipe.type.Includes(type)) {
            return false;
        }

        GeneratedItemType generatedType = type as GeneratedItemType;
        if (generatedType != null && ingredientFilter != null) {
            bool included = true;
            generatedType.VisitIngredients((IItemType ingredient) => {
                if (!ingredientFilter.Includes(ingredient)) {
                    included = false;
                }
            });
            if (!included) {
                return false;
            }
        }

        return true;
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
        if (partial != null) {
            // The partial is visited first unless it already sits in the workbench storage; the
            // workbench is always visited.
            if (partial.storageSlot.IsNone() || partial.storageSlot.storage != workbench.storage) {
                visitor(partial.pos);
            }
        }
        visitor(workbench.pos);
    }

    public override string ToString() {
        return $"Crafting {recipe}";
    }

    public override ResearchEntry ResearchEntry() {
        return recipe.researchEntry;
    }

    protected override Actor ResearchAt() {
        return workbench;
    }

    public override bool Valid() {
        if (!base.Valid()) {
            return false;
        }

        if (workbench == null) {
            return false;
        }
        if (workbench.destroyed) {
            return false;
        }

        if (rule.IsComplete()) {
            return false;
        }

        return true;
    }

    public override string GetBlockedReason(int code) {
        switch (code) {
            case CRAFT_ITEM_COMMAND_BLOCKED_WORKBENCH_INCOMPLETE:
                return "Workbench Incomplete";
        }
        return base.GetBlockedReason(code);
    }

    /// <summary>
    /// On success the casting context receives the burner, then either the partial or the cast
    /// ingredients, for Assigned to adopt. Without a context the cast list is freed at once, so the
    /// call serves only as a feasibility test.
    /// </summary>
    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        if (recipe == null) {
            return false;
        }

        if (minSkill > 0) {
            if (forExecutor.character.stats.GetStatValue(RelevantSkill()) < minSkill) {
                BlockedFor(forExecutor, COMMAND_BLOCKED_INSUFFICIENT_SKILL);
                return false;
            }
        }

        if (!workbench.InWorld()) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNAVAILABLE);
            return false;
        }

        if (!workbench.buildComplete) {
            BlockedFor(forExecutor, CRAFT_ITEM_COMMAND_BLOCKED_WORKBENCH_INCOMPLETE);
            return false;
        }

        if (!workbench.CanPathTo(forExecutor.actor, "interact")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        if (workbench.reservedBy != null && workbench.reservedBy != forExecutor.character) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, $"{workbench.type.name} Reserved by {workbench.reservedBy.GetName()}");
            return false;
        }

        if (rule.IsSatisfied(true)) {
            BlockedFor(forExecutor, 100);
            return false;
        }

        // The workbench's own burner takes precedence; otherwise a workbench type requiring a
        // burner looks for a heat source near its tile and blocks if none is found.
        FuelBurnerPropFacet burner = null;
        if (workbench.fuelBurner != null) {
            burner = workbench.fuelBurner;
        } else if (workbench.workbenchType.requireNearbyBurner) {
            burner = Manager<PropManager>.Instance.CastHeatSource(workbench.tilePos, workbench.faction, 3, 3, forExecutor.character, true);
            if (burner == null) {
                BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES, "Requires Nearby Heat Source");
                return false;
            }
        }

        if (burner != null) {
            if (burner.mode == "Never") {
                BlockedFor(forExecutor, CRAFT_ITEM_COMMAND_BLOCKED_CANNOT_LIGHT, $"Not Allowed To Light {burner.prop.type.name}");
                return false;
            }

            // An empty burner is accepted only if it has a refuel command this executor could run.
            if (burner.fuel == 0) {
                if (burner.refuelCommand == null) {
                    BlockedFor(forExecutor, CRAFT_ITEM_COMMAND_BLOCKED_NO_FUEL, $"{burner.prop.type.name} Has Insufficient Fuel");
                    return false;
                } else {
                    if (!burner.refuelCommand.CanExecute(forExecutor, null, this, micro)) {
                        BlockedFor(forExecutor, CRAFT_ITEM_COMMAND_BLOCKED_NO_FUEL, $"{burner.prop.type.name} Has Insufficient Fuel");
                        return false;
                    }
                }
            }

            if (castingContext != null) {
                castingContext.SetValue("burner", burner);
            }
        }

        if (workbench.item != null && workbench.item.reservedBy != null && workbench.item.reservedBy != forExecutor.character) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, $"{workbench.item.GetName()} Reserved by {workbench.item.reservedBy.GetName()}");
            return false;
        }

        if (blockedPartials != null) {
            // Expired blocks are pruned walking backwards, so RemoveAt does not skip entries.
            for (int i = blockedPartials.Count - 1; i >= 0; i--) {
                if (Manager<TimeManager>.Instance.seconds >= blockedPartials[i].until) {
                    blockedPartials.RemoveAt(i);
                }
            }
        }

        // Picks the nearest partial of this recipe that is not destroyed, not bound to another
        // craft command, not reserved by someone else and not on the blocked list.
        ItemActor partial = Manager<ItemManager>.Instance.ClosestActorByItemPred(workbench.pos, (Item item) => {
            if (item.destroyed) {
                return false;
            }
            if (!item.partial) {
                return false;
            }
            if (item.recipe != recipe) {
                return false;
            }
            if (item.inActor.craftCommand != null) {
                return false;
            }
            if (item.inActor.reservedBy != null && item.inActor.reservedBy != forExecutor.character) {
                return false;
            }

            if (blockedPartials != null) {
                foreach (BlockedPartial blocked in blockedPartials) {
                    if (blocked.partial == item) {
                        return false;
                    }
                }
            }

            return true;
        });

        // When a partial is found, no ingredients are cast for this attempt.
        if (partial != null) {
            if (castingContext != null) {
                castingContext.SetValue("partial", partial);
            }
        } else {
            List<CastedIngredient> castings = CastIngredients(forExecutor);
            if (castings == null) {
                return false;
            }

            if (castingContext != null) {
                castingContext.SetValue("ingredients", castings);
            } else {
                FreeCasting(castings);
                castings = null;
            }
        }

        return true;
    }

    public override bool IngredientRelevant(IItemType type) {
        foreach (RecipeIngredient ingredient in recipe.ingredients) {
            if (ingredient.filter.Includes(type)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// While a partial is held, blocking puts it on the blocked list so the next search avoids it
    /// for a while, and the code is reset to 0 while any reason string is kept.
    /// </summary>
    public override void Blocked(int code = 0, string reason = null) {
        if (partial != null && partial.item != null) {
            AddBlockedPartial(partial.item);

            code = 0;
        }

        base.Blocked(code, reason);
    }

    /// <summary>
    /// Reserves the workbench, then a burner other than the workbench, then the partial; any failed
    /// reservation returns false.
    /// </summary>
    protected override bool Assigned(OctScriptContext castingContext) {
        if (!base.Assigned(castingContext)) {
            return false;
        }

        if (!executor.actor.TryReserve(workbench, ReservationCancelled)) {
            return false;
        }

        FuelBurnerPropFacet burner = castingContext.GetValue<FuelBurnerPropFacet>("burner");
        if (burner != null) {
            if (burner.actor != workbench) {
                if (executor.actor.TryReserve(burner.prop, ReservationCancelled)) {
                    this.burner = burner;
                } else {
                    return false;
                }
            } else {
                this.burner = burner;
            }
        }

        ItemActor partial = castingContext.GetValue<ItemActor>("partial");
        if (partial != null && !SetPartial(partial)) {
            return false;
        }

        // The ingredient list is adopted by reference; from here on this command is the one that
        // frees it.
        ingredients = castingContext.GetValue<List<CastedIngredient>>("ingredients");

        return true;
    }

    /// <summary>
    /// Releases what Assigned reserved and returns the ingredient list to the pool before the base
    /// cleanup.
    /// </summary>
    protected override void Unassigned(CommandCharacterFacet fromExecutor) {
        fromExecutor.actor.ReleaseIfReserved(workbench, ReservationCancelled);

        if (burner != null) {
            if (burner.actor != workbench) {
                fromExecutor.actor.ReleaseIfReserved(burner.prop, ReservationCancelled);
            }
            burner = null;
        }

        if (partial != null) {
            ClearPartial(fromExecutor);
        }

        if (ingredients != null) {
            FreeCasting(ingredients);
            ingredients = null;
        }

        base.Unassigned(fromExecutor);
    }

    /// <summary>
    /// Each tick checks skill, the workbench build and rule completion, revalidates the partial or
    /// ingredients, then starts at most one child command or verb.
    /// </summary>
    public override void Tick(float dt) {
        base.Tick(dt);

        Character character = executor.character;

        if (minSkill > 0) {
            if (executor.character.stats.GetStatValue(RelevantSkill()) < minSkill) {
                Blocked();
                return;
            }
        }

        if (!workbench.buildComplete) {
            Blocked();
            return;
        }

        if (rule.IsComplete()) {
            Complete();
            return;
        }

        // Without an active partial, a satisfied rule blocks with code 100 instead of starting a
        // new craft; a partial in progress may still be finished.
        if (partial == null || !partial.item.partial) {
            if (rule.IsSatisfied(false)) {
                Blocked(100);
                return;
            }
        }

        // A held item that is no longer partial has been finished, so it is released.
        if (partial != null && !partial.item.partial) {
            ClearPartial(executor);
        }

        // A null result from CastIngredients has already recorded a blocked reason, so the tick
        // just ends.
        if (partial == null && !CastingValid(executor)) {
            ingredients = CastIngredients(executor);
            if (ingredients == null) {
                return;
            }
        }

        if (bodyVerb != null) {
            if (bodyVerb.complete) {
                bodyVerb = null;
            } else if (bodyVerb.interrupted) {
                bodyVerb = null;
            } else if (bodyVerb.failed) {
                if (bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                } else {
                    bodyVerb = null;
                }
            }
        }

        if (bodyVerb == null) {
            // A missing, unfinished or unusable burner is dealt with: unless it is the workbench
            // itself, its reservation is dropped and a new heat source is found and reserved,
            // blocking if none exists; if the burner is still unusable its refuel command runs as
            // a child.
            if (burner != null) {
                bool bad = false;
                if (burner.prop == null) {
                    bad = true;
                } else if (!burner.prop.buildComplete) {
                    bad = true;
                } else if (!burner.IsUsable()) {
                    bad = true;
                }

                if (bad) {
                    if (burner.prop != workbench) {
                        if (burner.prop != null) {
                            executor.actor.ReleaseIfReserved(burner.prop, ReservationCancelled);
                        }

                        burner = Manager<PropManager>.Instance.CastHeatSource(workbench.tilePos, workbench.faction, 3, 3, executor.character, true);
                        if (burner != null) {
                            executor.actor.TryReserve(burner.prop, ReservationCancelled);
                        } else {
                            Blocked();
                            return;
                        }
                    }

                    if (!burner.IsUsable()) {
                        if (burner.refuelCommand == null) {
                            Blocked();
                            return;
                        }

                        if (!AttemptExecuteChild(burner.refuelCommand)) {
                            Blocked();
                            return;
                        }
                    }
                }
            }

            // An item on the workbench that is not our partial is moved off first, reusing its
            // existing move command if it has one.
            if (workbench.item != null) {
                if (workbench.item != partial) {
                    if (workbench.item.moveCommand != null) {
                        if (AttemptExecuteChild(workbench.item.moveCommand)) {
                            return;
                        }
                    } else {
                        if (AttemptExecuteChild(new MoveItemCommand(executor.actor, workbench.item))) {
                            return;
                        }
                    }
                    Blocked();
                    return;
                }
            } else if (partial != null) {
                // A partial not yet in the workbench storage is hauled into the workbench item
                // slot.
                if (partial.storageSlot.IsNone() || partial.storageSlot.storage != workbench.storage) {
                    if (!AttemptExecuteChild(new HaulItemCommand(executor.character, partial, new ItemTargetPos(workbench.itemSlot), "Crafting"))) {
                        Blocked();
                    }
                    return;
                }
            } else {
                // First pass withdraws when the workbench shortfall exceeds what is carried,
                // asking for up to count times batch; second pass deposits the shortfall. Example:
                // count 4, 1 on the bench, 2 carried gives 3 minus 2 = 1 > 0, so withdraw; once
                // enough is carried, deposit 3 with a cap of 4*batch-1.
                foreach (CastedIngredient ingredient in ingredients) {
                    int needed = ingredient.count - workbench.inventory.CountByFilter(ingredient.filter);
                    int carried = character.inventory.CountByFilter(ingredient.filter);
                    if (needed - carried > 0) {
                        if (!AttemptExecuteChild(new WithdrawItemsCommand(executor.character, ingredient.filter, needed, ingredient.count * recipe.batch, RelevantSkill()))) {
                            Blocked();
                        }
                        return;
                    }
                }

                foreach (CastedIngredient ingredient in ingredients) {
                    int count = ingredient.count;
                    int there = workbench.inventory.CountByFilter(ingredient.filter);
                    int needed = count - there;
                    if (needed > 0) {
                        if (!AttemptExecuteChild(new DepositItemsCommand(executor.character, workbench, ingredient.filter, needed, ingredient.count * recipe.batch - there, false))) {
                            Blocked();
                        }
                        return;
                    }
                }
            }

            // Within 0.25 of the interact point CraftItemVerb runs with the rule's MaxBatch;
            // farther away the character walks there first.
            if (workbench.GetPathingTargetDistance(character, "interact") > 0.25f) {
                AttemptTransitionToVerb(new GotoVerb(workbench, workbench.pos, true, RelevantSkill(), 0.25f, "interact"));
            } else {
                AttemptTransitionToVerb(new CraftItemVerb(workbench, burner, recipe, ingredients, rule.MaxBatch(), partial, RelevantSkill()));
            }
        }
    }

    /// <summary>
    /// Always uses the recipe's output type name, ignoring the default noun.
    /// </summary>
    public override string GetCommandNoun(string defaultNoun) {
        return recipe.type.name;
    }
}

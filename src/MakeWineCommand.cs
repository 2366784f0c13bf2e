/// <summary>
/// Runs one winery cycle: load ingredients, start the batch, then collect it once the winery
/// reports Complete. CanExecute rejects a crated or unreachable winery, or one whose reserver
/// differs from the current executor (an unassigned command therefore needs an unreserved winery).
/// It also rejects a winery In Progress (code 101), or one that is Empty while its rule is
/// satisfied (code 100). Assigned reserves the winery and Unassigned releases it. In an Empty
/// winery, Tick withdraws the first ingredient still short after counting the executor's items,
/// then deposits the first one short in the winery, then starts the wine.
/// </summary>
public class MakeWineCommand : ProductionCommand
{
    private WineryPropActor winery;
    private ItemRecipe wineRecipe;

    public override ItemRecipe recipe => this.wineRecipe;

    public override bool canFilterIngredients => true;

    public override string RelevantSkill() => "Cooking";

    public override string GetCommandNoun(string defaultNoun) => "Wine";

    public MakeWineCommand(OctSaveInitializer initializer) : base(initializer) { }

    public MakeWineCommand(Actor owner, WineryPropActor winery, ItemRecipe wineRecipe) : base(owner)
    {
        this.winery = winery;
        this.wineRecipe = wineRecipe;
    }

    public override void VisitFuturePathTargets(
      CommandCharacterFacet forExecutor,
      System.Action<UnityEngine.Vector3> visitor)
    {
        visitor((UnityEngine.Vector3) this.winery.pos);
    }

    public override string ToString() => "Making " + this.wineRecipe;

    public override bool IsProduct(IItemType type) => false;

    public override bool Valid()
    {
        return base.Valid() && this.winery != null && !this.winery.destroyed;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        if (this.winery.inCrate != null)
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }
        if (!this.winery.CanPathTo(forExecutor.actor))
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }
        Character character = (Character) null;
        if (this.executor != null)
            character = this.executor.character;
        if ((object)this.winery.reservedBy != (object)character)
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, this.winery.type.name + " Reserved By " + this.winery.reservedBy?.GetName());
            return false;
        }
        if (this.winery.state == WineryPropActor.State.InProgress)
        {
            this.BlockedFor(forExecutor, 101);
            return false;
        }
        // An empty winery whose rule is already satisfied gets code 100 and is not started.
        if (this.winery.state == WineryPropActor.State.Empty && this.rule.IsSatisfied(true))
        {
            this.BlockedFor(forExecutor, 100);
            return false;
        }
        return true;
    }

    public override bool IngredientRelevant(IItemType type)
    {
        foreach (RecipeIngredient ingredient in this.recipe.ingredients)
        {
            if (ingredient.filter.Includes(type))
                return true;
        }
        return false;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        return base.Assigned(castingContext) && this.executor.actor.TryReserve((Actor) this.winery, new System.Action<Actor>(this.BlockToCancelReservation));
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        fromExecutor.actor.ReleaseIfReserved((Actor) this.winery, new System.Action<Actor>(this.BlockToCancelReservation));
        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (this.rule.IsComplete())
        {
            this.Complete();
        }
        else
        {
            Character character = (Character) this.executor.actor;
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.interrupted)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.failed)
                {
                    if (this.bodyVerb is GotoVerb)
                    {
                        this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
                        return;
                    }
                    this.bodyVerb = (Verb) null;
                }
            }
            if (this.bodyVerb != null)
                return;
            if (this.winery.state == WineryPropActor.State.Complete)
            {
                if (this.winery.GetPathingTargetDistance(character) > 0.25f)
                    this.AttemptTransitionToVerb((Verb) new GotoVerb((IPathingTarget) this.winery, this.winery.pos, true, this.RelevantSkill(), 0.25f));
                else
                    this.AttemptTransitionToVerb((Verb) new FinishWineVerb(this.winery));
            }
            else
            {
                if (this.winery.state != WineryPropActor.State.Empty)
                {
                    this.Blocked();
                    return;
                }
                if (this.rule.IsSatisfied(true))
                {
                    this.Blocked(100);
                }
                else
                {
                    foreach (RecipeIngredient ingredient in this.recipe.ingredients)
                    {
                        ItemRecipeIngredient recipeIngredient;
                        if ((recipeIngredient = ingredient as ItemRecipeIngredient) != null)
                        {
                            int missing = recipeIngredient.count - this.winery.inventory.CountByFilter(ingredient.filter);
                            if (missing - this.executor.character.inventory.CountByFilter(ingredient.filter) > 0)
                            {
                                if (!this.AttemptExecuteChild((Command) new WithdrawItemsCommand((Actor) this.executor.character, ingredient.filter, missing, recipeIngredient.count * this.recipe.batch, this.RelevantSkill(), null)))
                                    this.Blocked();
                                return;
                            }
                        }
                    }
                    foreach (RecipeIngredient ingredient in this.recipe.ingredients)
                    {
                        ItemRecipeIngredient current;
                        if ((current = ingredient as ItemRecipeIngredient) != null)
                        {
                            int count = current.count;
                            int num = this.winery.inventory.CountByFilter(ingredient.filter);
                            int itemTotalLimit = count - num;
                            if (itemTotalLimit > 0)
                            {
                                if (!this.AttemptExecuteChild((Command) new DepositItemsCommand((Actor) this.executor.character, (Actor) this.winery, ingredient.filter, itemTotalLimit, current.count * this.recipe.batch - num, false)))
                                    this.Blocked();
                                return;
                            }
                        }
                    }
                    if (this.winery.GetPathingTargetDistance(character) > 0.25f)
                        this.AttemptTransitionToVerb((Verb) new GotoVerb((IPathingTarget) this.winery, this.winery.pos, true, this.RelevantSkill(), 0.25f));
                    else
                        this.AttemptTransitionToVerb((Verb) new StartWineVerb(this.winery, this));
                }
            }
        }
    }
}

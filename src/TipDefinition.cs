/*
 * Tip definitions plus the script conditions and the operation they rely on. A TipDefinition
 * registers itself with TipsManager unless it is built for defaults. It exposes Order for sorting,
 * along with four hooks that run operation lists in the manager's shared script context. Each
 * condition class returns a score. TipsManager and TipObjectiveDefinition multiply these scores,
 * so a single zero blocks the result. Most conditions return 1 or 0, but the layered-view
 * condition returns 10. PerformedTipActionOctScriptOperation raises the action counter that
 * TipActionPerformedOctScriptCondition reads.
 */
using System;
using System.Collections.Generic;

public class TipDefinition : OctDatGlobal
{
    private static int nextIndex;

    public string caption { get; private set; }
    public string details { get; private set; }
    public bool critical { get; private set; }

    /// <summary>
    /// TipsManager.Tick multiplies the scores of unlockConditions and of relevantConditions; each
    /// operation list is run by the matching hook method below.
    /// </summary>
    public List<OctScriptCondition> unlockConditions = new List<OctScriptCondition>();
    public List<OctScriptOperation> unlockOperations = new List<OctScriptOperation>();
    public List<OctScriptCondition> relevantConditions = new List<OctScriptCondition>();
    public List<OctScriptOperation> relevantOperations = new List<OctScriptOperation>();
    public List<OctScriptOperation> completeOperations = new List<OctScriptOperation>();
    public List<OctScriptOperation> shownOperations = new List<OctScriptOperation>();
    public List<TipObjectiveDefinition> objectives = new List<TipObjectiveDefinition>();

    public TipDefinition(OctDatGlobalInitializer initializer)
        : base(initializer)
    {
        // Default instances stay out of the manager's list, so only real definitions are sorted,
        // scored and displayed.
        if (!initializer.forDefaults)
        {
            Manager<TipsManager>.Instance.AddDefinition(this);
        }
    }


    /// <summary>
    /// Sort key used by TipsManager.BeginInitialization. It returns the days value of the first
    /// DaysPassed condition among the unlock conditions, or 0 if there is none. For example, unlock
    /// conditions of [Highest[DaysPassed 3]] give 3. The search descends into the first Highest
    /// condition it meets and returns whatever that yields, even 0, without looking at later
    /// entries.
    /// </summary>
    public float Order()
    {
        float GetTime(List<OctScriptCondition> conditions)
        {
            foreach(OctScriptCondition condition in conditions)
            {
                HighestOctScriptCondition highest;
                if ((highest = condition as HighestOctScriptCondition) != null)
                {
                    return GetTime(highest.conditions);
                }

                DaysPassedOctScriptCondition day;
                if ((day = condition as DaysPassedOctScriptCondition) != null)
                {
                    return day.days;
                }
            }

            return 0.0f;
        }

        return GetTime(unlockConditions);
    }

    /// <summary>
    /// Run once per definition when TipsManager.Tick first marks it unlocked.
    /// </summary>
    public void Unlocked()
    {
        foreach (OctScriptOperation operation in unlockOperations)
        {
            // Null entries in the list are skipped rather than executed.
            if (operation != null)
            {
                operation.Execute(Manager<TipsManager>.Instance.context);
            }
        }
    }

    /// <summary>
    /// Run by TipsManager.Tick each time relevance rises from 0 to a positive value.
    /// </summary>
    public void Relevant()
    {
        foreach (OctScriptOperation operation in relevantOperations)
        {
            if (operation != null)
            {
                operation.Execute(Manager<TipsManager>.Instance.context);
            }
        }
    }

    /// <summary>
    /// Run by TipsManager.Tick when all non-optional objectives first score above zero; the stored
    /// complete flag then stops further runs until the game is reset.
    /// </summary>
    public void Complete()
    {
        foreach (OctScriptOperation operation in completeOperations)
        {
            if (operation != null)
            {
                operation.Execute(Manager<TipsManager>.Instance.context);
            }
        }
    }

    /// <summary>
    /// Called from Tip's show callback and from TipsManager.Tick when a tip completes without
    /// having been shown.
    /// </summary>
    public void Shown()
    {
        foreach (OctScriptOperation operation in shownOperations)
        {
            if (operation != null)
            {
                operation.Execute(Manager<TipsManager>.Instance.context);
            }
        }
    }
}

public class TipActionPerformedOctScriptCondition : OctScriptCondition
{
    public string action;
    /// <summary>
    /// With the default of 1, a single performance of the action is enough.
    /// </summary>
    public int count = 1;

    public TipActionPerformedOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        // Compares against the count stored by TipsManager.PerformedAction; an action never
        // performed counts as 0.
        if (Manager<TipsManager>.Instance.ActionPerformedCount(action) >= count)
        {
            return 1f;
        }

        return 0f;
    }
}

public class JobAssignedOctScriptCondition : OctScriptCondition
{
    public string job;
    public JobAssignedOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    /// <summary>
    /// Scores 1 as soon as any player-faction character holds a job whose name matches exactly; 0
    /// without a player faction.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        if (Manager<FactionManager>.Instance.playerFaction != null)
        {
            foreach(Character character in Manager<FactionManager>.Instance.playerFaction.characters)
            {
                foreach(Job j in character.commands.jobs)
                {
                    // Exact, case-sensitive string comparison against the job name.
                    if (j.name == job)
                    {
                        return 1f;
                    }
                }
            }
        }

        return 0f;
    }
}

public class HasStockpileOctScriptCondition : OctScriptCondition
{
    public string category;

    public HasStockpileOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    /// <summary>
    /// Scores 1 when some stockpile allows every item type in the named category and in all of its
    /// subcategories; an unknown category scores 0.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        // Recursive check: any disallowed type at any depth fails the whole category, and a
        // category with no types and no children passes for every stockpile.
        bool AllowsCat(StockpileActor stockpile, ItemCategory testCat)
        {
            foreach (IItemType type in testCat.types)
            {
                if (!stockpile.settings.IsAllowed(type))
                {
                    return false;
                }
            }

            foreach(ItemCategory cat in testCat.children)
            {
                if (!AllowsCat(stockpile, cat))
                {
                    return false;
                }
            }

            return true;
        }

        ItemCategory foodCat = Manager<ItemManager>.Instance.GetCategory(category);

        if (foodCat != null)
        {
            foreach (OutlineActor actor in Manager<StockpileManager>.Instance.outlineActors)
            {
                if (AllowsCat(actor as StockpileActor, foodCat))
                {
                    return 1f;
                }
            }
        }

        return 0f; 
    }
}

public class DaysPassedOctScriptCondition : OctScriptCondition
{
    public float days;

    public DaysPassedOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    /// <summary>
    /// Returns 1 unconditionally while the time manager's ignoreDaysPassed flag is set.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        if (Manager<TimeManager>.Instance.ignoreDaysPassed)
        {
            return 1f;
        }

        // Play seconds are divided by 24*60 = 1440, so days = 2 is met once 2880 seconds have
        // passed since the start of play.
        if ((float)(float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay() / (24f * 60)) >= days)
        {
            return 1f;
        }

        return 0f;
    }
}

public class RulerSelectedOctScriptCondition : OctScriptCondition
{
    public RulerSelectedOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        // Only the kingdom is null-checked; the ruler's character behaviour must be in the current
        // selection.
        if (Manager<KingdomManager>.Instance.playerKingdom != null 
            && Manager<SelectionManager>.Instance.selected.Contains(Manager<KingdomManager>.Instance.playerKingdom.ruler.character.charBeh))
        {
            return 1f;
        }

        return 0f;
    }
}

public class KingdomMemberSelectedOctScriptCondition : OctScriptCondition
{
    public KingdomMemberSelectedOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        if (Manager<KingdomManager>.Instance.playerKingdom != null)
        {
            // Scores 1 if any member of the player kingdom is selected.
            foreach(Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
            {
                if (Manager<SelectionManager>.Instance.selected.Contains(pawn.character.charBeh))
                {
                    return 1f;
                }
            }
        }

        return 0f;
    }
}

public class InCombatOctScriptCondition : OctScriptCondition
{
    public InCombatOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }
    public override float Score(OctScriptContext context)
    {
        // Mirrors the global combat flag as 1 or 0.
        return ManagerBehavior.Instance.inCombat ? 1 : 0;
    }
}

public class VisitorPresentOctScriptCondition : OctScriptCondition
{
    public VisitorPresentOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    /// <summary>
    /// Scores 1 if at least one character is on the map, humanoid, not of the player faction, not
    /// an enemy of it and observed.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        if (Manager<KingdomManager>.Instance.playerKingdom == null)
        {
            return 0f;
        }

        bool visitor = false;

        Manager<CharacterManager>.Instance.VisitCharacters(delegate (Character character) {
            if (character.offMap)
            {
                // Each early return only skips this character; the visit continues with the next
                // one.
                return;
            }
            
            if (character.type.genus != CharacterType.Genus.Humanoid)
            {
                return;
            }

            if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
            {
                return;
            }

            if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
            {
                return;
            }

            if (!character.observed)
            {
                return;
            }

            visitor = true;
        });

        return visitor ? 1 : 0;
    }
}

public class HasUnsatisfiedWantOctScriptCondition : OctScriptCondition
{
    public HasUnsatisfiedWantOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    /// <summary>
    /// Scores 1 if any player-faction member has a want in the Asked state.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        bool hasWant = false;

        // Without a player faction there are no members to visit, as in the other conditions.
        if (Manager<FactionManager>.Instance.playerFaction == null)
        {
            return 0f;
        }

        Manager<FactionManager>.Instance.playerFaction.VisitFactionMembers(new FactionMemberVisitor(delegate (Character character) {
            if (character.wants != null)
            {
                foreach(CharacterWant want in character.wants.wants)
                {
                    if (want.state == CharacterWantState.Asked)
                    {
                        hasWant = true;
                        // This return only ends the current character's visit; later members are
                        // still visited, but the flag stays true.
                        return;
                    }
                }
            }
        }));

        return hasWant ? 1 : 0;
    }
}

public class LootableCorpseOctScriptCondition : OctScriptCondition
{
    public LootableCorpseOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        bool lootable = false;

        Manager<CharacterManager>.Instance.VisitCharacters(delegate (Character character) {
            if (character.dead && character.inventory != null && character.inventory.items.Count > 0)
            {
                lootable = true;
            }
        }, includeDead:true);

        return lootable ? 1 : 0;
    }
}

public class DownedEnemyOctScriptCondition : OctScriptCondition
{
    public DownedEnemyOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        if (Manager<FactionManager>.Instance.playerFaction == null)
        {
            return 0f;
        }

        if (Manager<FactionManager>.Instance.playerFaction.characters.Count == 0)
        {
            return 0f;
        }

        // The first player-faction character serves as the reference for the enemy test on every
        // downed character.
        Character ally = Manager<FactionManager>.Instance.playerFaction.characters[0];

        bool downed = false;

        Manager<CharacterManager>.Instance.VisitCharacters(delegate (Character character) {
            if (character.downed && ally.AreEnemies(character, true))
            {
                downed = true;
            }
        });

        return downed ? 1 : 0;
    }
}

public class InLayeredViewOctScriptCondition : OctScriptCondition
{
    public InLayeredViewOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        // Returns 10 rather than 1, so when multiplied into relevance it scales the result
        // tenfold. A tip at 1 * 10 = 10 beats a tip at 1 in TipsManager's selection.
        return Manager<PropManager>.Instance.layered ? 10 : 0;
    }
}

public class InThirdPersonOctScriptCondition : OctScriptCondition
{
    public InThirdPersonOctScriptCondition(OctDatGlobalInitializer initializer)
    : base(initializer)
    {
    }

    public override float Score(OctScriptContext context)
    {
        // Returns 0 while the camera has a third-person target and 1 when it has none.
        if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
        {
            return 0f;
        }

        return 1f;
    }
}

public class PerformedTipActionOctScriptOperation : OctScriptOperation
{
    public string action;
    public PerformedTipActionOctScriptOperation(OctDatGlobalInitializer initializer)
        : base(initializer)
    {
    }

    public override void Execute(OctScriptContext context)
    {
        base.Execute(context);

        // Increments the counter that TipActionPerformedOctScriptCondition compares; a null action
        // is ignored by the manager.
        Manager<TipsManager>.Instance.PerformedAction(action);
    }
}

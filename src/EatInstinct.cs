/*
 * Decides when a character eats and applies starvation penalties. Score and Tick both work out
 * whether the character is ordered to eat (a feast or an "eat" schedule slot with Food under 75,
 * or no schedule with Food under -25) and, at most once per 15 seconds through the shared
 * lastFoodCheck, whether food is in hand, in the inventory or in the world. Score returns 1 only
 * when both hold, and Execute then issues an EatCommand; a failed attempt blocks Score for 60
 * seconds through nextEatCheck. Tick also turns Food below -75 into Pain and a negative
 * HealthPerMinute modifier.
 */
using UnityEngine;

public class EatInstinct : Instinct
{
    protected override string NeedName { get { return "Food"; } }
    /// <summary>
    /// Best world food actor found by the last access check.
    /// </summary>
    public ItemActor nearbyFood { get; private set; }
    public EatInstinct() { }
    public EatInstinct(OctSaveInitializer initializer) : base(initializer) { }

    public override void Destroy()
    {
        if (pain != null)
        {
            instincts.character.stats.RemoveStatModifier(pain);
            pain = null;
        }
        if (health != null)
        {
            instincts.character.stats.RemoveStatModifier(health);
            health = null;
        }
        base.Destroy();
    }
    public override float Score()
    {
        if (instincts.character.commands.command as EatCommand != null)
        {
            // Extend from the current until the character has some delay where they're semi-indisposed by eating.
            return 1;
        }
        else
        {
            // A zero nextEatCheck means no back-off; otherwise Score returns 0 until that time
            // passes, then clears it.
            if (!nextEatCheck.IsZero())
            {
                if (Manager<TimeManager>.Instance.seconds < nextEatCheck)
                {
                    return 0;
                }
                else
                {
                    // Reset the override once it's reached.
                    nextEatCheck = TimeStamp.Zero;
                }
            }
        }
        // While anyone is executing a feed command for this character, the character does not seek
        // food itself.
        if (instincts.character.factionFeedCommand != null && instincts.character.factionFeedCommand.executor != null)
        {
            return 0;
        }
        if (instincts.character.playerFeedCommand != null && instincts.character.playerFeedCommand.executor != null)
        {
            return 0;
        }
        bool foodOrder = false;
        // Any other schedule value leaves foodOrder false, so outside eat slots the character eats
        // only at a feast.
        string schedule = instincts.character.GetScheduleAt(-1);
        float curFood = instincts.character.stats.GetStatValue("Food");
        FeastMoment feastMoment = instincts.character.GetMoment<FeastMoment>();
        if (feastMoment != null)
        {
            if (curFood < 75f)
            {
                foodOrder = true;
            }
        }
        else if (schedule == "eat")
        {
            if (curFood < 75f)
            {
                foodOrder = true;
            }
        }
        else if (schedule == null)
        {
            if (curFood < -25f)
            {
                foodOrder = true;
            }
        }
        if (foodOrder)
        {
            // The access check is rate-limited: with lastFoodCheck at 100, calls before 115 reuse
            // the cached hasFoodAccess.
            if (Manager<TimeManager>.Instance.seconds > lastFoodCheck + 15)
            {
                lastFoodCheck = Manager<TimeManager>.Instance.seconds;
                hasFoodAccess = false;
                new ItemPreds.Scope(feastMoment != null ? feastMoment.host.character : instincts.character, instincts.character, false, false);
                // Carried items are checked first, then the inventory; the world lookup runs even
                // when access was already found, so nearbyFood is refreshed too.
                foreach (Actor carriedActor in instincts.character.carrying)
                {
                    if (carriedActor is ItemActor itemActor && ItemPreds.FoodItemScorePred(itemActor.item) > 0)
                    {
                        hasFoodAccess = true;
                    }
                }
                if (!hasFoodAccess)
                {
                    if (instincts.character.inventory.BestByItemScorePred(ItemPreds.FoodItemScorePred) != null)
                    {
                        hasFoodAccess = true;
                    }
                }
                nearbyFood = Manager<ItemManager>.Instance.BestActorByItemScorePred(ItemPreds.FoodItemScorePred);
                hasFoodAccess = hasFoodAccess || nearbyFood != null;
            }
            return hasFoodAccess ? 1 : 0;
        }
        return 0;
    }
    public override void Tick(float dt)
    {
        base.Tick(dt);
        // deprivation is positive only below Food -75: Food -100 gives (100 - 75) / 25 = 1, so
        // Pain +10 and HealthPerMinute -12 / (SecondsPerDay * DaysPerYear); Food -125 doubles
        // both.
        float deprivation = (-instincts.character.stats.GetStatValue("Food") - 75f) / 25f;
        if (deprivation > 0)
        {
            if (pain == null)
            {
                pain = instincts.character.stats.AddStatModifier("Pain", "Starvation", deprivation * 10, -1);
            }
            else
            {
                pain.SetModifier(deprivation * 10);
            }
            if (health == null)
            {
                health = instincts.character.stats.AddStatModifier("HealthPerMinute", "Starvation", -deprivation * 12 / (TimeManager.SecondsPerDay * TimeManager.DaysPerYear), -1);
            }
            else
            {
                health.SetModifier(-deprivation * 12 / (TimeManager.SecondsPerDay * TimeManager.DaysPerYear));
            }
        }
        else
        {
            // At Food -75 or above both starvation modifiers are removed and nulled.
            if (pain != null)
            {
                instincts.character.stats.RemoveStatModifier(pain);
                pain = null;
            }
            if (health != null)
            {
                instincts.character.stats.RemoveStatModifier(health);
                health = null;
            }
        }
        // Check every so often if food can be gotten if hungry.
        if (Manager<TimeManager>.Instance.seconds > lastFoodCheck + 15)
        {
            lastFoodCheck = Manager<TimeManager>.Instance.seconds;
            hasFoodAccess = false;
            // Unlike Score, this check clears nearbyFood first, so it stays null when the
            // character is not ordered to eat.
            nearbyFood = null;
            bool foodOrder = false;
            string schedule = instincts.character.GetScheduleAt(-1);
            float curFood = instincts.character.stats.GetStatValue("Food");
            FeastMoment feastMoment = instincts.character.GetMoment<FeastMoment>();
            if (feastMoment != null)
            {
                if (curFood < 75f)
                {
                    foodOrder = true;
                }
            }
            else if (schedule == "eat")
            {
                if (curFood < 75f)
                {
                    foodOrder = true;
                }
            }
            else if (schedule == null)
            {
                if (curFood < -25f)
                {
                    foodOrder = true;
                }
            }
            if (foodOrder)
            {
                // As in Score, at a feast the item scope is built around the host.
                new ItemPreds.Scope(feastMoment != null ? feastMoment.host.character : instincts.character, instincts.character, false, false);
                foreach (Actor carriedActor in instincts.character.carrying)
                {
                    if (carriedActor is ItemActor itemActor && ItemPreds.FoodItemScorePred(itemActor.item) > 0)
                    {
                        hasFoodAccess = true;
                    }
                }
                if (!hasFoodAccess)
                {
                    if (instincts.character.inventory.BestByItemScorePred(ItemPreds.FoodItemScorePred) != null)
                    {
                        hasFoodAccess = true;
                    }
                }
                nearbyFood = Manager<ItemManager>.Instance.BestActorByItemScorePred(ItemPreds.FoodItemScorePred);
                if (nearbyFood != null)
                {
                    hasFoodAccess = true;
                }
            }
        }
    }
    public override NeedDeltaReason ComfortState()
    {
        // Comfort while eating depends on where the character relaxes: a seat gives 15, sitting
        // without one 10, otherwise 5.
        if (instincts.character.relaxSpot.seat != null)
        {
            return new("Sitting in a chair", 15f);
        }
        else if (instincts.character.relaxSpot.sit)
        {
            return new("Sitting", 10f);
        }
        return new("Relaxing", 5f);
    }
    public override void Execute()
    {
        base.Execute();
        Character character = instincts.character;
        if (character.commands.command as EatCommand == null)
        {
            Command command = new EatCommand(character, "Food");
            command.SetPriority(-20f);
            // On failure nextEatCheck makes Score return 0 for the next 60 seconds.
            if (AttemptCommand(command))
            {
                lastAte = Manager<TimeManager>.Instance.seconds;
            }
            else
            {
                nextEatCheck = Manager<TimeManager>.Instance.seconds + 60;
            }
        }
    }

    private StatModifier pain;
    private StatModifier health;
    private TimeStamp lastFoodCheck;
    /// <summary>
    /// Result of the last access check, written by both Score and Tick.
    /// </summary>
    public bool hasFoodAccess;
    private TimeStamp nextEatCheck;
    private TimeStamp lastAte;
}

/*
 * Item type for stackable food and drink. Its nutrition and comfort per instance are read from the
 * consumable modifiers named "Food" and "Comfort", scaled from percent to a fraction.
 * SetDefaultPermissions writes the player faction's starting rules for a type: general rules,
 * per-title eating rules, cooking rules, and selling turned off.
 */
using UnityEngine;

public class StackedFoodItemType : StackedItemType, INutrition
{
    public StackedFoodItemType(OctDatGlobalInitializer initializer) : base(initializer) { }
    public OctDatList rules;
    public OctDatList nobleRules;
    public OctDatList serfRules;
    public OctDatList prisonerRules;
    public bool drink;
    public float moodBoost;

    public bool noblesAllowed = true;
    public bool serfsAllowed = true;
    public bool prisonersAllowed = true;

    public bool cookingAllowed = true;
    public bool cookable = true;

    public float NutritionPer()
    {
        if (consumableModifiers != null)
        {
            foreach (var modifier in consumableModifiers)
            {
                // The first modifier with the name wins; no list or no match gives 0. For example,
                // a delta of 40 gives 0.4.
                if (modifier.name == "Food")
                {
                    return modifier.delta * 0.01f;
                }
            }
        }
        return 0f;
    }

    public float ComfortPer()
    {
        if (consumableModifiers != null)
        {
            foreach (var modifier in consumableModifiers)
            {
                if (modifier.name == "Comfort")
                {
                    return modifier.delta * 0.01f;
                }
            }
        }
        return 0f;
    }

    public void SetDefaultPermissions(IItemType type)
    {
        Faction faction = Manager<FactionManager>.Instance.playerFaction;
        // With no player faction yet, nothing is set.
        if (faction != null)
        {
            // General rules are written only when a rules list was given; the title rules below
            // are always written, using the allow flags even when their lists are null.
            if (rules != null)
            {
                faction.SetItemRules(type, new Rules(true, rules));
            }
            faction.SetTitleItemRules(PawnTitleType.Noble, type, new Rules(noblesAllowed, nobleRules));
            faction.SetTitleItemRules(PawnTitleType.Serf, type, new Rules(serfsAllowed, serfRules));
            faction.SetTitleItemRules(PawnTitleType.Prisoner, type, new Rules(prisonersAllowed, prisonerRules));
            if (cookable)
            {
                faction.SetCookItemRules(type, new Rules(cookingAllowed));
            }
            // Selling starts disallowed and any price markup is cleared, whatever the data says.
            faction.SetSellItemRules(type, Rules.Disallowed);
            faction.RemoveItemMarkup(type);
        }
    }

    public float Value()
    {
        // Value of one instance, for example 30 over a stack limit of 10 gives 3. Float division,
        // so a stack limit of 0 gives infinity or NaN rather than an exception.
        return value / stackLimit;
    }

    public bool IsDrink()
    {
        return drink;
    }

    public float MoodBoost()
    {
        return moodBoost;
    }
}

/*
 * Scores candidate food and drink items for a character. Scope writes the owner, eater, drink-only
 * and micro settings into static fields that FoodItemScorePred reads, so a Scope must be created
 * before scoring. Those values stay set after the Scope goes out of use. A score of 0 rejects an
 * item. Higher scores favour food over drink, mood boost and a good opinion, and they penalise
 * distance and high seller markup.
 */
using UnityEngine;

public static class ItemPreds
{
    static Character owner;
    static Character eater;
    static bool drink;
    static bool micro;

    public static float FoodItemScorePred(Item potItem)
    {
        if (potItem.belonging == null)
            return 0;

        if (potItem.partial)
            return 0;

        if (owner.faction == null)
            return 0;

        // An item inside an actor must be attached to the owner or be reachable on foot. Otherwise
        // the item must be in the owner's own inventory.
        if (potItem.inActor != null)
        {
            if (potItem.inActor.attachedTo != owner &&
                !Manager<PathingManager>.Instance.IsWalkableAndReachable(owner, potItem.inActor.tilePos))
                return 0;
        }
        else if (potItem.inInventory != owner.inventory)
            return 0;

        if (potItem.type.definition is INutrition nutrition && nutrition.NutritionPer() > 0)
        {
            var tickAmplified = false;
            var tickMarkup = 0f;
            // Items owned by another faction must be allowed for sale by it and not be enemy
            // goods, and the eater must have a pawn. Items owned by anything other than a faction
            // are rejected.
            if (potItem.belonging.owner != eater.faction.belongings)
            {
                if (potItem.belonging.owner != null)
                {
                    if (potItem.belonging.owner.actor is Faction fromFaction)
                    {
                        if (!fromFaction.IsAllowedToSell(potItem.type))
                            return 0;

                        if (eater.AreEnemies(fromFaction))
                            return 0;

                        if (eater.pawn == null)
                            return 0;

                        var sell = fromFaction.GetItemMarkup(potItem.type);
                        var markup = sell;
                        var value = nutrition.Value();
                        var maintainMultiplier = StackedItemType.MaintainMultiplier(1, value, sell);

                        // Rejects items that cost more than a quarter of the pawn's budget. For
                        // example, sell 2 × value 10 × multiplier 1 = 20 is over 15 for a budget
                        // of 60.
                        if (sell > 0 && sell * value * maintainMultiplier > eater.pawn.budget * 0.25f)
                            return 0;

                        tickMarkup = markup - 1;
                        tickAmplified = true;
                    }
                    else
                        return 0;
                }
            }
            else if (!micro && eater.faction.belongings == potItem.belonging.owner)
            {
                if (eater.pawn != null)
                {
                    var titleType = eater.pawn.title.type;
                    if (titleType == PawnTitleType.Ruler)
                        titleType = PawnTitleType.Noble;

                    if (!eater.faction.IsAllowed(titleType, potItem.type))
                        return 0;
                }
            }

            // For example, a food with mood boost 2 scores 1000 + 300 + 10000 = 11300, so any food
            // outranks any drink. In drink mode, food is rejected outright.
            var score = 1000 + nutrition.MoodBoost() * 150;
            if (!nutrition.IsDrink())
            {
                if (drink)
                    return 0;

                score += 10000;
            }
            
            if (eater.pawn != null)
            {
                var opinion = eater.pawn.GetOpinion(potItem.type);
                if (opinion !=null)
                    score += opinion.GetValue(false) * 50;
            }

            if (potItem.inActor != null && potItem.inActor.attachedTo != owner)
                score -= OctoberMath.DiffIgnoreFloorHeight(potItem.inActor.pos, owner.pos).magnitude;

            if (tickAmplified)
                score -= (tickMarkup - 0.5f) * 25;

            return score;
        }

        return 0;
    }

    /// <summary>
    /// Its only effect is to set the shared static fields. Nothing resets them, so each scoring
    /// pass should open its own Scope.
    /// </summary>
    public ref struct Scope
    {
        public Scope(Character owner, Character eater, bool drink = false, bool micro = false)
        {
            ItemPreds.owner = owner;
            ItemPreds.eater = eater;
            ItemPreds.drink = drink;
            ItemPreds.micro = micro;
        }
    }
}

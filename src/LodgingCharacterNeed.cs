/*
 * Compares the value of the character's best lodging with an expected value built from prestige
 * and ambition, and writes the gap as the Lodging percentage stat before base Tick. The host flag
 * from GetWarden marks a visitor, who is judged by rentals against a lower expectation. Everyone
 * else is judged by their own non-inherited belongings. GetTooltip spells out both the expectation
 * and the current lodging.
 */
using UnityEngine;

public class LodgingCharacterNeed : CharacterStatNeed
{
    public LodgingCharacterNeed(CharacterNeedType type) : base(type)
    {
    }

    public LodgingCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// A visitor's expectation is floor(max(prestige, ambition)/8). For a resident, the prestige of
    /// owned non-inherited lodgings is first subtracted, then floor(max(rest, ambition)/4) is
    /// taken. Prestige 100, lodging prestige 40 and ambition 50 give max(60, 50)/4 = 15.
    /// </summary>
    float GetExpectation(bool isVisitor)
    {
        if (isVisitor)
        {
            return Mathf.Floor(Mathf.Max(needs.character.pawn.GetPrestige(), needs.character.pawn.GetClampedAmbition()) * 1f/8);
        }

        float availableValue = needs.character.pawn.GetPrestige();
        foreach (var belonging in needs.character.belongings.belongings)
        {
            if (belonging.IsInherited() == false)
            {
                if (belonging.IsLodging())
                {
                    availableValue -= belonging.GetTotalPrestige();
                }
            }
        }
        return Mathf.Floor(Mathf.Max(availableValue, needs.character.pawn.GetClampedAmbition()) * 1f/4);
    }

    /// <summary>
    /// Keeps the highest total value, with ties going to the earlier entry. A lodging worth 0 or
    /// less is never chosen, so the method then returns false with a value of 0.
    /// </summary>
    bool GetLodging(bool isVisitor, out BelongingFacet lodging, out float lodgingValue)
    {
        lodging = null;
        lodgingValue = 0;

        if (isVisitor)
        {
            foreach (var rental in needs.character.belongings.rentals)
            {
                if (rental.IsLodging())
                {
                    float val = rental.GetTotalValue();
                    if (val > lodgingValue)
                    {
                        lodging = rental;
                        lodgingValue = val;
                    }
                }
            }
        }
        else
        {
            foreach (var belonging in needs.character.belongings.belongings)
            {
                if (belonging.IsInherited() == false)
                {
                    if (belonging.IsLodging())
                    {
                        float val = belonging.GetTotalValue();
                        if (val > lodgingValue)
                        {
                            lodging = belonging;
                            lodgingValue = val;
                        }
                    }
                }
            }
        }

        return lodging != null;
    }

    public override string GetTooltip(OctScriptContext context = null, Color? color = null)
    {
        string str = base.GetTooltip(context, color);

        bool isVisitor;
        // The host flag from GetWarden is used as the visitor flag.
        GetWarden(out isVisitor);
        float expectation = GetExpectation(isVisitor);

        if (isVisitor)
        {
            if (expectation > 0)
            {
                str += "\nI expect to rent a place to sleep worth at least " + UIManager.ColorText("" + expectation, Color.yellow) + " prestige.";
            }
            if (GetLodging(isVisitor, out BelongingFacet lodging, out float lodgingValue))
            {
                str += "\nMy rented " + lodging.GetName() + " is worth " + UIManager.ColorText("" + lodgingValue, Color.yellow) + " prestige.";
            }
            else
            {
                str += "\nI'm sleeping outside on a bedroll.";
            }
        }
        else
        {
            if (expectation > 0)
            {
                str += "\nI expect a place to sleep worth at least " + UIManager.ColorText("" + expectation, Color.yellow) + " prestige.";
            }
            if (GetLodging(isVisitor, out BelongingFacet lodging, out float lodgingValue))
            {
                str += "\nMy " + lodging.GetName() + " is worth " + UIManager.ColorText("" + lodgingValue, Color.yellow) + " prestige.";
            }
            else
            {
                str += "\nI don't have anywhere to sleep.";
            }
        }

        return str;
    }

    public override void Tick(float dt)
    {
        bool isVisitor;
        GetWarden(out isVisitor);
        // Floored at 0.1 so the division below never divides by zero.
        float expected = Mathf.Max(GetExpectation(isVisitor), 0.1f);
        GetLodging(isVisitor, out BelongingFacet lodging, out float lodgingValue);
        // percent = 100 × (value/expected − 1). Deficits are then scaled by expected/100, so small
        // expectations give mild penalties. With an expectation of 20, a value of 10 gives -50 →
        // -10 and a value of 30 gives +50.
        float percent = 100 * (lodgingValue / expected - 1);
        if (percent < 0)
        {
            percent *= expected / 100;
        }
        needs.character.stats.SetStat("Lodging", percent);

        base.Tick(dt);
    }
}

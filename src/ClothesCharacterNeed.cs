/*
 * Each tick, scores which clothing slots are filled and writes the result to the Clothes stat
 * before the base stat-need logic reads it.
 */
using UnityEngine;

public class ClothesCharacterNeed : CharacterStatNeed
{
    public ClothesCharacterNeed(CharacterNeedType type) : base(type)
    {
    }

    public ClothesCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        float score = 0;

        void ScoreEquipment(string slot, float met, float unmet)
        {
            if (needs.character.inventory.GetEquipped(slot) != null)
            {
                score += met;
            }
            else
            {
                score += unmet;
            }
        }
        
        // For characters not marked Male, an empty Upper slot costs 100 instead of 25. A full
        // outfit scores 4 × 12.5 + 25 = 75 in both cases; no clothing at all scores -250 here and
        // -175 for Male.
        if (needs.character.gender != "Male")
        {
            ScoreEquipment("Upper", 12.5f, -100);
            ScoreEquipment("Lower", 12.5f, -100);
            ScoreEquipment("Feet", 12.5f, -25);
            ScoreEquipment("Hands", 12.5f, -25);
            ScoreEquipment("Outer", 25, 0);
        }
        else
        {
            ScoreEquipment("Lower", 12.5f, -100);
            ScoreEquipment("Upper", 12.5f, -25);
            ScoreEquipment("Feet", 12.5f, -25);
            ScoreEquipment("Hands", 12.5f, -25);
            ScoreEquipment("Outer", 25, 0);
        }

        needs.character.stats.SetStat("Clothes", score);

        base.Tick(dt);
    }
}

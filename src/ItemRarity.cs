/*
 * Data record for a rarity tier, registered with ItemManager unless built for defaults. Its
 * fontColor gives the text colour, which is white when color is left clear.
 */
using UnityEngine;

public class ItemRarity : OctDatGlobal
{
    public string name;
    public Color color = Color.clear;
    public string lootSound;
    public float accentRange = 0.0f;
    public float linearStatMult = 0.0f;
    public float exponentialStatMult;

    public Color fontColor { get { return color == Color.clear ? Color.white : color; } }

    public ItemRarity(OctDatGlobalInitializer initializer) : base(initializer) {
        if (!initializer.forDefaults)
        {
            Manager<ItemManager>.Instance.AddRarity(this);
        }
    }
}

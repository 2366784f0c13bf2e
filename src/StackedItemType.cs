using UnityEngine;

public class StackedItemType : ItemType
{
    public int stackLimit;
    public int equipCount;
    public int quantityPerInstance = 1;
    public string dropItemType;
    public float dropItemChance;
    public float value;
    public System.Collections.Generic.List<StackedConsumableStatModifier> consumableModifiers;

    /// <summary>
    /// value is the price of a full stack; for example, 5 units of a 20-limit stack worth 40 come
    /// to 10.
    /// </summary>
    public int GetValue(int count)
    {
        return OctoberMath.FloorToInt(count * value / stackLimit);
    }

    public StackedItemType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override Item NewItem(IItemType type)
    {
        return System.Activator.CreateInstance(itemClass, new object[] { type }) as Item;
    }

    /// <summary>
    /// Raises count until count*value*multiplier rounds to within 5% of its exact value. A
    /// multiplier or value of zero prices every count at zero, so count is returned as it is.
    /// </summary>
    public static int MaintainMultiplier(int count, float value, float multiplier)
    {
        if (multiplier == 0f || value == 0f)
        {
            return count;
        }
        float factor;
        while (true)
        {
            factor = count * value;
            if (Mathf.Abs(Mathf.Round(factor * multiplier) / factor / multiplier - 1f) <= 0.05f)
            {
                break;
            }
            count++;
        }
        return count;
    }
}

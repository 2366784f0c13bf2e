/*
 * Data definition of a room type: the minimum size, ownership and lodging flags, cell permission
 * and relax preference that a room copies when UpdateType picks it. Its value range is computed
 * from the base value, the size and the value ranges of its specifications. Non-default instances
 * register themselves with the room manager when constructed.
 */
using UnityEngine;

public class RoomType : Specifications
{
    public int size = 0;

    public bool faction = false;

    public bool onlyInherit = false;

    public bool lodging = false;

    public int baseValue = 0;

    public bool canBeCell;

    public float relaxPreference;

    public RoomType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<RoomManager>.Instance.AddType(this);
        }
    }

    public override void GetValueRange(out int min, out int max)
    {
        // Computed once and cached in minValue and maxValue; later calls return the cached pair.
        if (!calculatedValue)
        {
            minValue = baseValue;
            maxValue = baseValue;
            float propMin, propMax;
            GetPropMinMax("Oct.Props.Categories.Floors", out propMin, out propMax);
            float doorMin, doorMax;
            GetPropMinMax("Oct.Props.Categories.Doors", out doorMin, out doorMax);
            float wallMin, wallMax;
            GetPropMinMax("Oct.Props.Categories.Walls", out wallMin, out wallMax);
            float roofMin, roofMax;
            GetPropMinMax("Oct.Props.Categories.Roofs", out roofMin, out roofMax);
            // Only sizes 4, 6, 9 and 16 add fixed counts of floors, walls and one door, with roofs
            // added to the maximum only. For size 4 with floor values from 2 to 5, the floors add
            // 8 to the minimum and 20 to the maximum. Any other size uses only the base value and
            // the specifications.
            switch (size)
            {
                case 4:
                    minValue += Mathf.FloorToInt(propMin * 4 + wallMin * 7 + doorMin);
                    maxValue += Mathf.FloorToInt(propMax * 4 + wallMax * 7 + doorMax + roofMax * 4);
                    break;
                case 6:
                    minValue += Mathf.FloorToInt(propMin * 6 + wallMin * 10 + doorMin);
                    maxValue += Mathf.FloorToInt(propMax * 6 + wallMax * 10 + doorMax + roofMax * 6);
                    break;
                case 9:
                    minValue += Mathf.FloorToInt(propMin * 9 + wallMin * 12 + doorMin);
                    maxValue += Mathf.FloorToInt(propMax * 9 + wallMax * 12 + doorMax + roofMax * 9);
                    break;
                case 16:
                    minValue += Mathf.FloorToInt(propMin * 16 + wallMin * 16 + doorMin);
                    maxValue += Mathf.FloorToInt(propMax * 16 + wallMax * 16 + doorMax + roofMax * 16);
                    break;
            }
            foreach (var spec in specifications)
            {
                spec.GetValueRange(out min, out max);
                minValue += min;
                maxValue += max;
            }
            calculatedValue = true;
        }
        min = minValue;
        max = maxValue;
    }

    internal static void GetPropMinMax(string category, out float propMin, out float propMax)
    {
        // Starts at int.MaxValue so the first match sets the minimum; the final clamp turns it
        // into 0 when no prop matched.
        propMin = int.MaxValue;
        propMax = 0;
        var floors = Manager<PropManager>.Instance.GetCategoryById(category);
        foreach (var type in Manager<PropManager>.Instance.types)
        {
            if (type.Is(floors))
            {
                // Non-wall types pass because the cast gives null, and short walls are left out.
                // Both bounds use each type's maxValue.
                if ((type as WallPropType) is var wall && (wall == null || !wall.shortWall))
                {
                    propMin = Mathf.Min(propMin, type.maxValue);
                    propMax = Mathf.Max(propMax, type.maxValue);
                }
            }
        }
        propMin = Mathf.Min(propMin, propMax);
    }
}

/*
 * A building type loaded from data definitions. It registers with BuildingManager unless it is
 * only the defaults instance, and its value range is its base value plus the summed ranges of its
 * specifications, computed once and then cached.
 */
using UnityEngine;

public class BuildingType : Specifications
{
    public bool lodging = false;
    public int baseValue = 0;
    public bool ownable = true;

    public BuildingType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
            Manager<BuildingManager>.Instance.AddType(this);
    }

    /// <summary>
    /// Example: base value 10 with specification ranges 0 to 5 and 2 to 3 gives a range of 12 to
    /// 18.
    /// </summary>
    public override void GetValueRange(out int min, out int max)
    {
        if (!calculatedValue)
        {
            minValue = baseValue;
            maxValue = baseValue;

            foreach (var specification in specifications)
            {
                specification.GetValueRange(out var specMin, out var specMax);

                minValue += specMin;
                maxValue += specMax;
            }

            calculatedValue = true;
        }

        min = minValue;
        max = maxValue;
    }
}

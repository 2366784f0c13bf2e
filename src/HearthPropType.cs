using UnityEngine;

//
//	A type for hearth props
//

public class HearthPropType : TilePropType
{
    /// <summary>
    /// Effect type used for the hearth's smoke; the constructor adds no setup beyond the base type.
    /// </summary>
    public EffectType smokeEffect;

    public HearthPropType(OctDatGlobalInitializer initializer)
        : base(initializer)
    {
    }
}

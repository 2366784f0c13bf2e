/*
 * Need variant whose target is a character stat named by the need type, rescaled from its
 * normalised value onto the -1 to 1 range.
 */
using UnityEngine;

public class CharacterStatNeedType : CharacterNeedType
{
    public string stat;

    public CharacterStatNeedType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}

public class CharacterStatNeed : CharacterNeed
{
    protected CharacterStatNeedType statNeedType { get { return type as CharacterStatNeedType; } }

    public CharacterStatNeed(CharacterNeedType type) : base(type)
    {
    }

    public CharacterStatNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override float GetCurrentValue()
    {
        // A normalised value of 0.75 gives 0.5, 0 gives -1 and 1 gives 1.
        return needs.character.stats.GetNormalizedStatValue(statNeedType.stat) * 2 - 1;
    }
}

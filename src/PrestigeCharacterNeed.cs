/*
 * Need whose target is rounded prestige minus rounded ambition, times 0.02 and clamped to -1..1,
 * so a gap of 50 or more saturates: prestige 80 against ambition 60 gives 0.4.
 */
using UnityEngine;

public class PrestigeCharacterNeed : CharacterNeed
{
    public PrestigeCharacterNeed(CharacterNeedType type) : base(type)
    {
    }

    public PrestigeCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override float GetCurrentValue()
    {
        float prestige = Mathf.Round(needs.character.pawn.GetPrestige());
        float desire = Mathf.Round(needs.character.pawn.GetClampedAmbition());

        return Mathf.Clamp((prestige - desire) * 0.02f, -1, 1);
    }
}

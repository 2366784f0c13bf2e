/*
 * Need whose target compares the warden's prestige with the character's own ambition on the same
 * 0.02 scale as prestige. It is 0 when there is no warden or the character is its own warden.
 */
using UnityEngine;

public class RespectCharacterNeed : CharacterNeed
{
    public RespectCharacterNeed(CharacterNeedType type) : base(type)
    {
    }

    public RespectCharacterNeed(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override float GetCurrentValue()
    {
        Pawn warden = GetWarden(out bool _);
        if (warden != null && warden != needs.character.pawn)
        {
            float prestige = Mathf.Round(warden.GetPrestige());
            float desire = Mathf.Round(needs.character.pawn.GetClampedAmbition());
            return Mathf.Clamp((prestige - desire) * 0.02f, -1, 1);
        }
        return 0;
    }
}

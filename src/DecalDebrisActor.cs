/*
 * Debris drawn as a decal instead of a GameObject. It allocates a non-expiring decal, keeps that
 * decal's fade tied to volume, and returns the decal to the pool when destroyed.
 */
using System;
using UnityEngine;

public class DecalDebrisActor : DebrisActor
{
    public DecalActor decal
    {
        get;
        private set;
    }

    public DecalDebrisActor(DebrisType type, DecalType decalType, Vector3 pos, Rotator rot, float scale, float volume) : base(type, pos, volume)
    {
        decal = Manager<DecalManager>.Instance.AllocActor(pos, rot, scale, decalType, type.color, -1f);
        // Fade is 0.25 + 0.25·min(sqrt(volume), 3), so volume 1 gives 0.5 and volume 9 or more
        // caps at 1.
        decal.SetFade(0.25f + Mathf.Min(Mathf.Sqrt(volume), 3f) * 0.25f);
        Manager<DebrisManager>.Instance.AddActor(this);
        // Debris that lands on a home-zone tile gets a clean command at once.
        if (Manager<ZoneManager>.Instance.home.tiles.Contains(tilePos))
        {
            tile.GetOrIssueCleanCommand();
        }
    }

    public DecalDebrisActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Destroyed()
    {
        if (decal != null)
        {
            if (!decal.destroyed && !decal.offMap)
            {
                decal.Recycle();
            }
            decal = null;
        }
        base.Destroyed();
    }

    public override void SetVolume(float volume)
    {
        base.SetVolume(volume);
        if (decal != null)
        {
            decal.SetFade(0.25f + Mathf.Min(Mathf.Sqrt(volume), 3f) * 0.25f);
        }
    }
}

/*
 * A ramp that fills one corner of a tile, oriented by yaw and mirrored by the type's left flag.
 * Whenever it is added, removed, moved or rotated, it marks the post corners at heights -1, 0 and
 * 1 as dirty in the PropManager. When it moves or rotates it does this for both the old and new
 * placement and drops its accents first. AddRamp and RemoveRamp write the tile's high corners,
 * blocked corners and ramp direction to the PathingManager. FloorHeight gives a surface that rises
 * with the angle around the tile corner.
 */
using System;
using UnityEngine;

public class CornerRampPropActor : RampPropActor {
  public CornerRampPropType cornerRampType { get { return type as CornerRampPropType; } }
  public CornerRampPropActor (PropType type, int prefab, Vector3 pos, int rot, Faction faction)
    : base(type, prefab, pos, rot, faction) {}
  public CornerRampPropActor (OctSaveInitializer initializer) : base(initializer) {}
    protected override void Rotated(Rotator from, Rotator to)
    {
        base.Rotated(from, to);
        if (accents != null)
        {
            // Iterating from the end keeps indices valid if RemoveAccent shrinks the accents list.
            for (int i = accents.Count - 1; i >= 0; i--)
            {
                RemoveAccent(accents[i]);
            }
        }
        // Both the old and the new rotation's posts are marked. The post the ramp left and the
        // post it now touches both get re-evaluated.
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, from, -1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, from, 0));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, from, 1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, to, -1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, to, 0));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(pos, to, 1));
    }
    protected override void Moved(Vector3 from, Vector3 to)
    {
        base.Moved(from, to);
        if (accents != null)
        {
            for (int i = accents.Count - 1; i >= 0; i--)
            {
                RemoveAccent(accents[i]);
            }
        }
        // Same as Rotated, but for the old and new positions under the current rotation.
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(from, rot, -1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(from, rot, 0));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(from, rot, 1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(to, rot, -1));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(to, rot, 0));
        Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(to, rot, 1));
    }

    public CornerPos PostCorner()
    {
        return PostCorner(pos, rot, 0);
    }

    public CornerPos PostCorner(int y)
    {
        return PostCorner(pos, rot, y);
    }

    /// <summary>
    /// Returns the post position for one yaw and left flag, offset y units vertically. Example: at
    /// pos (3,0,5), yaw 0 and left, the result is (3.5, y, 4.5); without left it is (2.5, y, 4.5).
    /// Yaws other than 0, 90, 180 and 270 return CornerPos.Invalid.
    /// </summary>
    public CornerPos PostCorner(Vector3 pos, Rotator rot, int y)
    {
        if (rot.iyaw == 0)
        {
            return pos + Vector3.right * (cornerRampType.left ? 0.5f : (-0.5f)) + Vector3.forward * (-0.5f) + Vector3.up * (float)y;
        }
        if (rot.iyaw == 90)
        {
            return pos + Vector3.right * (-0.5f) + Vector3.forward * (cornerRampType.left ? (-0.5f) : 0.5f) + Vector3.up * (float)y;
        }
        if (rot.iyaw == 180)
        {
            return pos + Vector3.right * (cornerRampType.left ? (-0.5f) : 0.5f) + Vector3.forward * 0.5f + Vector3.up * (float)y;
        }
        if (rot.iyaw == 270)
        {
            return pos + Vector3.right * 0.5f + Vector3.forward * (cornerRampType.left ? 0.5f : (-0.5f)) + Vector3.up * (float)y;
        }
        return CornerPos.Invalid;
    }
  protected override void AddToWorld () {
    base.AddToWorld();
    // Posts are marked dirty after the base add. In RemoveFromWorld they are marked before the
    // base removal runs.
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(-1));
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(0));
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(1));
    }
  protected override void RemoveFromWorld () {
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(-1));
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(0));
    Manager<PropManager>.Instance.AddDirtyPostCorner(PostCorner(1));
    base.RemoveFromWorld();
    }
    protected override void AddRamp()
    {
        // Each of the four yaws writes its own fixed high-corner mask, blocked-corner mask and
        // ramp code, with the two masks switched by left. For any other yaw, nothing is
        // registered.
        if (rot.iyaw == 0)
        {
            Manager<PathingManager>.Instance.SetHighCorners(tilePos, cornerRampType.left ? ((byte)224) : ((byte)176));
            Manager<PathingManager>.Instance.SetBlockedCorners(tilePos, cornerRampType.left ? ((byte)12) : ((byte)3));
            Manager<PathingManager>.Instance.AddRamp(tilePos, 8);
        }
        else if (rot.iyaw == 90)
        {
            Manager<PathingManager>.Instance.SetHighCorners(tilePos, cornerRampType.left ? ((byte)76) : ((byte)196));
            Manager<PathingManager>.Instance.SetBlockedCorners(tilePos, cornerRampType.left ? ((byte)3) : ((byte)48));
            Manager<PathingManager>.Instance.AddRamp(tilePos, 2);
        }
        else if (rot.iyaw == 180)
        {
            Manager<PathingManager>.Instance.SetHighCorners(tilePos, cornerRampType.left ? ((byte)11) : ((byte)14));
            Manager<PathingManager>.Instance.SetBlockedCorners(tilePos, cornerRampType.left ? ((byte)48) : ((byte)192));
            Manager<PathingManager>.Instance.AddRamp(tilePos, 4);
        }
        else if (rot.iyaw == 270)
        {
            Manager<PathingManager>.Instance.SetHighCorners(tilePos, cornerRampType.left ? ((byte)49) : ((byte)19));
            Manager<PathingManager>.Instance.SetBlockedCorners(tilePos, cornerRampType.left ? ((byte)192) : ((byte)12));
            Manager<PathingManager>.Instance.AddRamp(tilePos, 1);
        }
    }
    protected override void RemoveRamp()
    {
        // Clears the ramp and resets both corner masks to zero, whatever the yaw was.
        Manager<PathingManager>.Instance.RemoveRamp(tilePos);
        Manager<PathingManager>.Instance.SetHighCorners(tilePos, 0);
        Manager<PathingManager>.Instance.SetBlockedCorners(tilePos, 0);
    }
    /// <summary>
    /// Works in tile-local coordinates from 0 to 1. Atan2 gives an angle from 0 to π/2 around the
    /// tile corner, which is scaled to a fraction from 0 to 1, raised by 0.1 and capped at 1.
    /// Example: yaw 0, not left, local x = 0.5 and z = 0.5 gives atan2(0.5, 0.5) = π/4, so 0.5 +
    /// 0.1 = 0.6 above tilePos.y. On the local x = 0 edge the result is 0.1.
    /// </summary>
    public override float FloorHeight(Vector3 pos)
    {
        Rotator rot = this.rot;
        int iyaw = rot.iyaw;
        if (iyaw == 0)
        {
            float angle = Mathf.Atan2(cornerRampType.left ? (1f - (pos.x - (float)tilePos.x)) : (pos.x - (float)tilePos.x), pos.z - (float)tilePos.z);
            return (float)tilePos.y + Mathf.Min(angle / ((float)Math.PI / 2f) + 0.1f, 1f);
        }
        if (iyaw == 90)
        {
            float angle = Mathf.Atan2(cornerRampType.left ? (pos.z - (float)tilePos.z) : (1f - (pos.z - (float)tilePos.z)), pos.x - (float)tilePos.x);
            return (float)tilePos.y + Mathf.Min(angle / ((float)Math.PI / 2f) + 0.1f, 1f);
        }
        if (iyaw == 180)
        {
            float angle = Mathf.Atan2(cornerRampType.left ? (pos.x - (float)tilePos.x) : (1f - (pos.x - (float)tilePos.x)), 1f - (pos.z - (float)tilePos.z));
            return (float)tilePos.y + Mathf.Min(angle / ((float)Math.PI / 2f) + 0.1f, 1f);
        }
        if (iyaw == 270)
        {
            float angle = Mathf.Atan2(cornerRampType.left ? (1f - (pos.z - (float)tilePos.z)) : (pos.z - (float)tilePos.z), 1f - (pos.x - (float)tilePos.x));
            return (float)tilePos.y + Mathf.Min(angle / ((float)Math.PI / 2f) + 0.1f, 1f);
        }
        // An unrecognised yaw gives a flat floor at the tile's base height.
        return tilePos.y;
    }
}

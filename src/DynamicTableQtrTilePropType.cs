/*
 * Chooses the piece a table quarter shows toward each step direction. It returns "table" when
 * QtrPropTypeAt finds an actor in the neighbouring quarter and no wall lies between the two cells.
 * Otherwise it returns "corner" for a diagonal step and "edge" for a straight one, and "empty" for
 * a zero step. The wall check runs first, so a wall always wins over a neighbour.
 */
using UnityEngine;

public class DynamicTableQtrTilePropType : QtrTilePropType
{
    public DynamicTableQtrTilePropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// The actor must be a QtrTilePropActor, since qtrActor.qtrTile is read with no null check. For
    /// example, qx 1 and qz 0 gives "edge" when a wall separates the cells or the neighbouring
    /// quarter is empty, and "table" otherwise.
    /// </summary>
    public override string DirectionResolutionDescriptor(PropActor actor, StepDirection dir)
    {
        QtrTilePropActor qtrActor = actor as QtrTilePropActor;
        QtrTilePos qtrDir = dir;
        if (qtrDir.qx > 0)
        {
            if (qtrDir.qz > 0)
            {
                if (BlockedByWall())
                {
                    return "corner";
                }
                // Any non-null actor returned for the neighbouring quarter counts as joining. The
                // method passes this type to the lookup.
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "corner";
            }
            else if (qtrDir.qz < 0)
            {
                if (BlockedByWall())
                {
                    return "corner";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "corner";
            }
            else
            {
                if (BlockedByWall())
                {
                    return "edge";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "edge";
            }
        }
        else if (qtrDir.qx < 0)
        {
            if (qtrDir.qz > 0)
            {
                if (BlockedByWall())
                {
                    return "corner";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "corner";
            }
            else if (qtrDir.qz < 0)
            {
                if (BlockedByWall())
                {
                    return "corner";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "corner";
            }
            else
            {
                if (BlockedByWall())
                {
                    return "edge";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "edge";
            }
        }
        else
        {
            if (qtrDir.qz > 0)
            {
                if (BlockedByWall())
                {
                    return "edge";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "edge";
            }
            else if (qtrDir.qz < 0)
            {
                if (BlockedByWall())
                {
                    return "edge";
                }
                PropActor propType1 = Manager<PropManager>.Instance.QtrPropTypeAt(qtrActor.qtrTile + qtrDir, this);
                if (propType1 != null)
                {
                    return "table";
                }
                return "edge";
            }
            else
            {
                return "empty";
            }
        }

        // Compares the cell of the neighbouring quarter with the actor's own cell. When both
        // quarters share a cell, diff is zero and no wall is checked. Otherwise it looks for a
        // wall of any type on the neighbour cell's side facing back: a +X step checks the NegX
        // slot of that cell. A diagonal checks both its x and z slots, and either one blocks.
        bool BlockedByWall()
        {
            // check for walls that block being in the direction of exterior (or interior)
            QtrTilePos other = qtrActor.qtrTile + qtrDir;
            TilePos mine = qtrActor.tilePos;
            TilePos diff = (TilePos)other - mine;
            if (diff.x > 0)
            {
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(mine + diff, WallPos.WallSlot.NegX), WallTypes.All))
                {
                    return true;
                }
            }
            else if (diff.x < 0)
            {
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(mine + diff, WallPos.WallSlot.PosX), WallTypes.All))
                {
                    return true;
                }
            }

            if (diff.z > 0)
            {
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(mine + diff, WallPos.WallSlot.NegZ), WallTypes.All))
                {
                    return true;
                }
            }
            else if (diff.z < 0)
            {
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(mine + diff, WallPos.WallSlot.PosZ), WallTypes.All))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

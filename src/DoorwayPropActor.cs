/*
 * An open doorway in a wall. Once building has started, it lets single-tile moves and path queries
 * through, and blocks only steps that cover more than one horizontal tile and characters whose
 * GetCell is non-null. For line of sight it blocks only during a testingLineOfSight check; short
 * walls and unstarted builds defer to the wall base.
 */
using UnityEngine;

public class DoorwayPropActor : WallPropActor
{
    public override bool SnapToSurface
    {
        get
        {
            return false;
        }
    }

    public DoorwayPropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction)
    {
    }

    public DoorwayPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
    {
        if (this.buildStarted)
        {
            if (query == BlockingQuery.Movement)
            {
                TilePos d = delta;
                d.y = 0;
                if (d.magnitude > 1)
                {
                    return new BlockingResult(true, this);
                }

                Character character = actor as Character;
                if (character != null && character.GetCell() != null)
                {
                    return new BlockingResult(true, this);
                }

                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.Pathing)
            {
                TilePos d = delta;
                d.y = 0;
                if (d.magnitude > 1)
                {
                    return new BlockingResult(true, this);
                }

                Character character = actor as Character;
                if (character != null && character.GetCell() != null)
                {
                    return new BlockingResult(true, this);
                }

                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.LineOfSight)
            {
                // Short walls fall through to the base. A tall doorway blocks sight only while
                // testingLineOfSight is set.
                if (!this.IsShortWall())
                {
                    if (this.testingLineOfSight)
                    {
                        return new BlockingResult(true, this);
                    }

                    return BlockingResult.Clear;
                }
            }
            else if (query == BlockingQuery.Indoors)
            {
                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.Items)
            {
                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.Nearby)
            {
                return BlockingResult.Clear;
            }
        }

        return base.IsBlocking(actor, query, from, delta);
    }
}

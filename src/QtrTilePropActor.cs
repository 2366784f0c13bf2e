/*
 * A prop actor that occupies one quarter-tile, qtrTile, kept in step with its position by SetPos
 * and Moved. It registers with PathingManager under that quarter-tile when added to the world or
 * when loaded while in the world, and it unregisters on removal. Placement and non-preview removal
 * make items on the quarter-tile update their storage state. Build start and breakage report a
 * floor shift for the enclosing tile.
 */
using UnityEngine;

public class QtrTilePropActor : PropActor
{
    public QtrTilePos qtrTile;

    public override bool FloorHeightIncludeProps
    {
        get
        {
            return false;
        }
    }

    public QtrTilePropType qtrType
    {
        get
        {
            return type as QtrTilePropType;
        }
    }

    public override void SetPos(Vector3 pos)
    {
        base.SetPos(pos);
        // The quarter-tile is derived from the position each time it is set, so the two never
        // diverge after SetPos.
        qtrTile = (QtrTilePos)pos;
    }

    public QtrTilePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw ,faction)
    {

    }

    public QtrTilePropActor(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void Loaded()
    {
        base.Loaded();
        // Only actors already in the world are added to pathing on load.
        if (InWorld())
        {
            Manager<PathingManager>.Instance.AddQtrTileProp(qtrTile, this);
        }
    }

    public override bool Includes(QtrTilePos qtr)
    {
        return qtrTile == qtr;
    }
    
    protected override void Placed()
    {
        base.Placed();
        Manager<ItemManager>.Instance.VisitAt(qtrTile, (ItemActor actor) => 
        {
            actor.UpdateStorageState();
        });
    }

    protected override void BuildStarted()
    {
        base.BuildStarted();
        // When the type forbids items, items on the quarter-tile are redropped as soon as building
        // starts.
        if (!qtrType.itemsAllowed)
        {
            Manager<ItemManager>.Instance.RedropItems(qtrTile);
        }
        ManagerBehavior.Instance.FloorShifted(tilePos);
    }

    protected override void Broken(Actor by)
    {
        base.Broken(by);
        ManagerBehavior.Instance.FloorShifted(tilePos);
    }

    protected override void AddToWorld()
    {
        base.AddToWorld();
        Manager<PathingManager>.Instance.AddQtrTileProp(qtrTile, this);
    }

    protected override void RemoveFromWorld()
    {
        // The actor leaves pathing before the base removal runs. Preview actors skip the item
        // storage update.
        Manager<PathingManager>.Instance.RemoveQtrTileProp(qtrTile, this);
        if (!preview)
        {
            Manager<ItemManager>.Instance.VisitAt(qtrTile, (ItemActor actor) =>
            {
                actor.UpdateStorageState();
            });
        }
        base.RemoveFromWorld();
    }

    protected override void Moved(Vector3 from, Vector3 to)
    {
        QtrTilePos newQtr = (QtrTilePos)to;
        // Pathing is updated only when the quarter-tile actually changes, and this happens before
        // base.Moved runs.
        if (qtrTile != newQtr)
        {
            MovedQtrTile(qtrTile, newQtr);
        }
        base.Moved(from, to);
    }

    protected virtual void MovedQtrTile(QtrTilePos from, QtrTilePos to)
    {
        Manager<PathingManager>.Instance.RemoveQtrTileProp(from, this);
        Manager<PathingManager>.Instance.AddQtrTileProp(to, this);
    }
    
    public override void VisitReplaces(System.Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted)
    {
        // Scans props on the enclosing tilePos in the given state. Only other quarter-tile actors
        // on the same quarter-tile reach the visitor.
        Manager<PropManager>.Instance.VisitPropsAt((PropActor existingProp) =>
        {
            if (existingProp != this)
            {
                if (existingProp is QtrTilePropActor qtrTileActor && qtrTileActor.qtrTile == qtrTile)
                {
                    visitor(existingProp);
                }
            }
        }, tilePos, state);
    }
}

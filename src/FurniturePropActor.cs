/*
 * Furniture placed on tiles. While in the world it is registered as a pathing prop, and that
 * registration follows tile moves. It sits at the height of any floor on its tile. It is ignored
 * by room boundary and indoors queries. Placing it, and removing it unless it is a preview, makes
 * the items on its tile update their storage state. Starting a build and breaking both shift the
 * floor.
 */
using UnityEngine;
public class FurniturePropActor : TilePropActor
{
    public override bool FloorHeightIncludeProps
    {
        get
        {
            return false;
        }
    }

    public FurniturePropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
    {
    }

    public FurniturePropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Loaded()
    {
        base.Loaded();
        if (InWorld())
        {
            Manager<PathingManager>.Instance.AddProp(tilePos, this);
        }
    }

    public override void SetPos(Vector3 pos)
    {
        // With a started or completed floor on the tile, y comes from that floor's FloorHeight;
        // otherwise y is rounded down to a whole tile, for example 3.7 becomes 3.
        PropActor floor = Manager<PropManager>.Instance.PropCategoryAt((TilePos)pos, "Oct.Props.Categories.Floors", PropState.StartedOrCompleted, PropYaw.Any);
        if (floor != null)
        {
            pos.y = floor.FloorHeight(pos);
        }
        else
        {
            pos.y = Mathf.Floor(pos.y);
        }
        base.SetPos(pos);
    }

    protected override void Placed()
    {
        base.Placed();
        Manager<ItemManager>.Instance.VisitAt(tilePos, (actor) =>
        {
            // Items on this tile recheck their storage state once the furniture is placed.
            actor.UpdateStorageState();
        });
    }

    protected override void BuildStarted()
    {
        base.BuildStarted();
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
        Manager<PathingManager>.Instance.AddProp(tilePos, this);
    }

    protected override void MovedTile(TilePos from, TilePos to)
    {
        base.MovedTile(from, to);
        Manager<PathingManager>.Instance.RemoveProp(from, this);
        Manager<PathingManager>.Instance.AddProp(to, this);
    }

    protected override void RemoveFromWorld()
    {
        Manager<PathingManager>.Instance.RemoveProp(tilePos, this);
        if (!preview)
        {
            Manager<ItemManager>.Instance.VisitAt(tilePos, (actor) =>
            {
                actor.UpdateStorageState();
            });
        }
        base.RemoveFromWorld();
    }

    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
    {
        // Furniture is clear for room boundary and indoors queries; all other queries go to the
        // base rules.
        if (query == BlockingQuery.RoomBoundary || query == BlockingQuery.Indoors)
        {
            return BlockingResult.Clear;
        }
        return base.IsBlocking(actor, query, from, delta);
    }
}

/*
 * Keeps every room and turns tile edits into room changes. TileModified only queues a tile. Tick
 * then checks queued tiles one enclosed region at a time, creating, resizing, merging or
 * destroying rooms and placing them in buildings. Next it re-evaluates queued room types in order,
 * and last it checks one room per tick for indoor state, round robin. Types are sorted by
 * descending priority at initialization, so UpdateType takes the highest-priority type that fits.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RoomManager : OutlineManager<RoomManager>
{
    /// <summary>
    /// Tiles waiting for CheckForRoom; as a set, repeated edits to one tile queue it only once.
    /// </summary>
    private HashSet<TilePos> dirtyTiles = new HashSet<TilePos>();

    [field: OctSaveIgnoreField]
    public List<RoomType> types { get; private set; } = new List<RoomType>();

    public void AddType(RoomType type)
    {
        types.Add(type);
    }
    /// <summary>
    /// First-in, first-out queue of rooms whose type must be re-evaluated; the Contains check keeps
    /// each room in it at most once.
    /// </summary>
    private List<RoomActor> dirtyRoomTypes = new List<RoomActor>();

    public void MarkRoomTypeDirty(RoomActor actor)
    {
        if (!dirtyRoomTypes.Contains(actor))
        {
            dirtyRoomTypes.Add(actor);
        }
    }

    public override void AddOutlineActor(OutlineActor actor)
    {
        base.AddOutlineActor(actor);
        ManagerBehavior.Instance.RoomUpdated(actor.tilePos);
        MarkRoomTypeDirty(actor as RoomActor);
    }

    public override void RemoveOutlineActor(OutlineActor actor)
    {
        foreach (TilePos tile in actor.tileIndex)
        {
            ManagerBehavior.Instance.RoomUpdated(tile);
        }
        // Taking the room out of the queue keeps Tick from calling UpdateType on a removed room.
        dirtyRoomTypes.Remove(actor as RoomActor);
        base.RemoveOutlineActor(actor);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();
        Manager<PropManager>.Instance.AddVisibileCategory("Rooms (Common)", false, RefreshVisible);
        Manager<PropManager>.Instance.AddVisibileCategory("Rooms (Ownable)", true, RefreshVisible);
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Belongings", delegate (bool visible) { RefreshVisible(); });
        // Sorts in descending order: types with priorities 5 and 1 end up as 5 then 1, so
        // UpdateType tries 5 first.
        types.Sort((type1, type2) => type2.priority.CompareTo(type1.priority));
        var debugLeaf = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Rooms");
        new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugLeaf, null, "Specs")
            .SetModal(false)
            .AddActivatedCallback(() => ShowSpecificationsBrowser(null));
    }

    public void ShowSpecificationsBrowser(RoomActor room)
    {
        var specs = new List<Specifications>();
        foreach (RoomType type in types)
        {
            specs.Add(type);
        }
        Manager<BelongingsManager>.Instance.ShowSpecificationsBrowser("Room Specs", room, specs);
    }

    public override void ResetGame()
    {
        roomIndoorIter = 0;
        dirtyTiles.Clear();
        base.ResetGame();
    }

    public override void PostLoad()
    {
        base.PostLoad();
        if (Manager<OctSaveManager>.Instance.savedInBuild == null)
        {
            Manager<PropManager>.Instance.SetVisibleManual("Rooms (Ownable)", true);
        }
    }

    public RoomActor HighestScoringRoom(RoomScorer scorer)
    {
        // The score starts at zero, so only a room scoring above zero can be returned, and null
        // otherwise. On equal scores the first room found is kept.
        RoomActor room = null;
        var score = 0f;
        foreach (var outlineActor in outlineActors)
        {
            if (outlineActor is RoomActor rm)
            {
                var newScore = scorer(rm);
                if (newScore > score)
                {
                    room = rm;
                    score = newScore;
                }
            }
        }
        return room;
    }

    public RoomActor GetRoomAt(TilePos tile) => GetActorAt(tile) as RoomActor;

    #region BVH

    private void CheckForRoom(TilePos pos)
    {
        bool IncludeInRoom(TilePos tile) => true;
        // Fills the pathing manager's enclosed workspace with the region reached from pos and
        // reports whether room boundaries close it off.
        var isEnclosed = Manager<PathingManager>.Instance.IsEnclosed(BlockingQuery.RoomBoundary, pos);
        var posToRoom = Manager<PathingManager>.Instance.enclosedWorkspace;
        foreach (var p in posToRoom)
        {
            // This one call handles the whole region, so its tiles leave the dirty set and Tick
            // does not check them again.
            dirtyTiles.Remove(p);
        }
        if (isEnclosed)
        {
            RoomActor room = null;
            foreach (var p in posToRoom)
            {
                var other = GetRoomAt(p);
                // Reconciles existing rooms over the region. The first one found becomes the
                // candidate. A later room with no more tiles than the candidate is destroyed and
                // the scan ends; a larger one replaces the candidate, which is destroyed.
                if (other != null && other != room)
                {
                    if (room != null && other.tileIndex.Count <= room.tileIndex.Count)
                    {
                        other.Destroy();
                        break;
                    }
                    else
                    {
                        if (other != null)
                        {
                            if (room != null)
                            {
                                room.Destroy();
                            }
                            room = other;
                        }
                    }
                }
            }
            if (room != null)
            {
                // ToArray takes a snapshot because RemoveTile changes the index while it is
                // walked. Tiles now outside the region are dropped before the region's tiles are
                // added.
                foreach (var p in room.tileIndex.ToArray())
                {
                    if (!posToRoom.Contains(p))
                    {
                        room.RemoveTile(p);
                    }
                    else if (!IncludeInRoom(p))
                    {
                        room.RemoveTile(p);
                    }
                }
                foreach (var p in posToRoom)
                {
                    if (IncludeInRoom(p))
                    {
                        room.AddTile(p);
                    }
                }
            }
            else
            {
                foreach (var p in posToRoom)
                {
                    if (IncludeInRoom(p))
                    {
                        if (room == null)
                        {
                            // With no existing room, the first region tile creates the room and
                            // the remaining tiles are added to it.
                            room = new RoomActor(p);
                        }
                        else
                        {
                            room.AddTile(p);
                        }
                    }
                }
            }
            if (room != null)
            {
                if (room.building != null)
                {
                    room.building.UpdateTilesFromRooms();
                }
                var buildings = new HashSet<BuildingActor>();
                // Collects the buildings of other rooms next to this one across the six axis
                // steps; neighbouring tiles inside this room are ignored.
                void AddBuilding(TilePos adjacentTile)
                {
                    if (room.tileIndex.Contains(adjacentTile))
                    {
                        return;
                    }
                    var other = GetRoomAt(adjacentTile);
                    if (other != null && other.building != null)
                    {
                        buildings.Add(other.building);
                    }
                }
                if (room.building != null)
                {
                    buildings.Add(room.building);
                }
                foreach (var tile in room.tileIndex)
                {
                    AddBuilding(tile + TilePos.StepXPos);
                    AddBuilding(tile + TilePos.StepXNeg);
                    AddBuilding(tile + TilePos.StepYPos);
                    AddBuilding(tile + TilePos.StepYNeg);
                    AddBuilding(tile + TilePos.StepZPos);
                    AddBuilding(tile + TilePos.StepZNeg);
                }
                if (buildings.Count == 0)
                {
                    // Neither this room nor any neighbour has a building, so a new building is
                    // created around this room.
                    new BuildingActor(room);
                }
                else if (buildings.Count == 1)
                {
                    if (room.building == null)
                    {
                        buildings.First().AddRoom(room, true);
                    }
                    else
                    {
                        Manager<BuildingManager>.Instance.RefreshBehavior(buildings.First());
                    }
                }
                else
                {
                    // When several buildings touch, the one with the most tiles takes all their
                    // rooms; for example, buildings of 12 and 30 tiles merge into the 30-tile one.
                    // Rooms are moved from the end of each list so that removals don't shift
                    // entries not yet visited.
                    BuildingActor maxBuilding = null;
                    var max = 0;
                    foreach (var building in buildings)
                    {
                        var count = building.tileIndex.Count;
                        if (count > max)
                        {
                            maxBuilding = building;
                            max = count;
                        }
                    }
                    // Copies the set to an array so the set isn't walked while rooms move between
                    // buildings.
                    var buldingArray = new BuildingActor[buildings.Count];
                    buildings.CopyTo(buldingArray);
                    foreach (var building in buldingArray)
                    {
                        if (building != maxBuilding)
                        {
                            for (var i = building.rooms.Count - 1; i >= 0; i--)
                            {
                                var otherRoom = building.rooms[i];
                                building.RemoveRoom(otherRoom, false, false);
                                maxBuilding.AddRoom(otherRoom, false);
                            }
                        }
                    }
                    if (room.building != maxBuilding)
                    {
                        maxBuilding.AddRoom(room, false);
                    }
                    Manager<BuildingManager>.Instance.RefreshBehavior(maxBuilding);
                }
                RefreshBehavior(room);
            }
        }
        else
        {
            // An open region holds no room, so any room found on its tiles is destroyed.
            foreach (var p in posToRoom)
            {
                var room = GetRoomAt(p);
                if (room != null)
                {
                    room.Destroy();
                }
            }
        }
    }

    public void TileModified(TilePos pos)
    {
        dirtyTiles.Add(pos);
    }

    public override OutlineBehavior InstanceBehavior(GameObject go)
    {
        go.transform.position = Vector3.up * 0.075f;
        var roomBeh = go.AddComponent<RoomBehavior>();
        roomBeh.SetEdge(0.2125f);
        return roomBeh;
    }

    private int roomIndoorIter = 0;

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Takes one arbitrary tile per pass. The loop ends only because CheckForRoom removes the
        // processed region from dirtyTiles. Belonging parents are cleaned after every region.
        while (dirtyTiles.Count > 0)
        {
            foreach (var pos in dirtyTiles)
            {
                CheckForRoom(pos);
                break;
            }
            Manager<BelongingsManager>.Instance.CleanBelongingParents();
        }
        while (dirtyRoomTypes.Count > 0)
        {
            dirtyRoomTypes[0].UpdateType();
            dirtyRoomTypes.RemoveAt(0);
        }
        if (outlineActors.Count > 0)
        {
            // Wraps the cursor back to the start, including when rooms were removed since the last
            // tick.
            if (roomIndoorIter >= outlineActors.Count)
            {
                roomIndoorIter = 0;
            }
            if (outlineActors[roomIndoorIter] is RoomActor room)
            {
                var wasIndoors = room.indoors;
                var isIndoors = Manager<PathingManager>.Instance.IsEnclosed(BlockingQuery.Indoors, room.tilePos);
                room.SetIndoors(isIndoors);
                // Tiles are refreshed only when the indoor state actually changed.
                if (room.indoors != wasIndoors)
                {
                    foreach (var tile in room.tileIndex)
                    {
                        ManagerBehavior.Instance.RoomUpdated(tile);
                    }
                }
            }
            roomIndoorIter++;
        }
    }

    #endregion
}

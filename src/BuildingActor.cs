/*
 * Represents a building as a group of connected rooms. Its tiles are the union of its rooms'
 * tiles, and it holds a belonging facet attached to the player faction's belongings. Adding or
 * removing a room updates the tiles, makes nearby walls re-evaluate their prefabs, and marks the
 * building's type dirty so BuildingManager later calls UpdateType. SplitIfNecessary regroups rooms
 * by flood-filling across adjacent tiles and creates a new building for each group that is no
 * longer connected. UpdateType picks the first type in the manager's order whose specifications
 * all pass, then applies that type's ownership and lodging flags.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BuildingActor : OutlineActor
{
    /// <summary>
    /// Uses the ownable category once the belongings gate is open and the building can be assigned;
    /// BuildingManager registers both category names.
    /// </summary>
    public override string VisibilityCategory
    {
        get
        {
            if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Belongings") && belonging.IsAssignable())
                return "Buildings (Ownable)";
            else
                return "Buildings (Common)";
        }
    }

    public BuildingType type { get; private set; }
    public BuildingBelongingFacet belonging { get; private set; }

    public List<RoomActor> rooms = new List<RoomActor>();

    /// <summary>
    /// Creates the belonging facet before adding the first room, because the visibility category
    /// and later type evaluation both read it.
    /// </summary>
    public BuildingActor(RoomActor room) : base(room.pos)
    {
        belonging = new BuildingBelongingFacet(this, Manager<FactionManager>.Instance.playerFaction.belongings);

        AddRoom(room);
    }

    /// <summary>
    /// Clears the owner before destroying the facet, then nulls it so a second call skips this
    /// block.
    /// </summary>
    protected override void Destroyed()
    {
        if (belonging != null)
        {
            belonging.SetOwner(null);
            belonging.Destroy();
            belonging = null;
        }

        base.Destroyed();
    }

    public override string GetName()
    {
        if (type != null)
            return type.name;

        return "Building";
    }

    /// <summary>
    /// Passing refreshBeh as false lets SplitIfNecessary move many rooms and refresh each rebuilt
    /// building only once.
    /// </summary>
    public void AddRoom(RoomActor room, bool refreshBeh = true)
    {
        rooms.Add(room);
        room.SetBuilding(this);

        foreach (var tile in room.tileIndex)
            AddTile(tile);

        if (refreshBeh)
            Manager<BuildingManager>.Instance.RefreshBehavior(this);

        room.belonging.ParentDirty();
        Manager<BuildingManager>.Instance.MarkBuildingTypeDirty(this);
    }

    /// <summary>
    /// Detaches the room first and then drops its tiles; the follow-up work is skipped once the
    /// building is destroyed. With autoCleanup set, the building is split if this removal
    /// disconnected it.
    /// </summary>
    public void RemoveRoom(RoomActor room, bool autoCleanup = true, bool refreshBeh = true)
    {
        room.SetBuilding(null);
        rooms.Remove(room);

        if (!room.belonging.destroyed) // HACK
            room.belonging.ParentDirty();

        foreach (var tile in room.tileIndex)
            RemoveTile(tile);

        if (!destroyed)
        {
            if (autoCleanup)
                SplitIfNecessary();

            if (refreshBeh)
                Manager<BuildingManager>.Instance.RefreshBehavior(this);

            Manager<BuildingManager>.Instance.MarkBuildingTypeDirty(this);
        }
    }

    /// <summary>
    /// Adds every room tile first, then removes old tiles whose room is gone or now belongs to
    /// another building.
    /// </summary>
    public void UpdateTilesFromRooms()
    {
        var oldTiles = tileIndex.ToArray();

        foreach (var room in rooms)
        {
            foreach (var dat in room.tileIndex)
                AddTile(dat);
        }

        foreach (var tile in oldTiles)
        {
            var room = Manager<RoomManager>.Instance.GetRoomAt(tile);

            if (room == null || room.building != this)
                RemoveTile(tile);
        }
    }

    public override IOutlineManager Manager => Manager<BuildingManager>.Instance;

    /// <summary>
    /// Looks up a wall prop of the given yaw at the tile and makes it re-pick its prefab.
    /// </summary>
    void DeresolveWall(TilePos tile, PropYaw yaw)
    {
        var wall = Manager<PropManager>.Instance.PropCategoryAt(tile, "Oct.Props.Categories.Walls", yaw: yaw);

        if (wall != null)
            wall.EvaluatePrefab();
    }

    public override void AddTile(TilePos tile)
    {
        base.AddTile(tile);
            
        // Attempt to tell surrounding walls they should resolve properly now belonging to a building...
        DeresolveWall(tile, PropYaw.ZeroOrOneEighty);
        DeresolveWall(tile, PropYaw.NinetyOrTwoSeventy);
        DeresolveWall(tile + TilePos.StepZPos, PropYaw.ZeroOrOneEighty);
        DeresolveWall(tile + TilePos.StepXPos, PropYaw.NinetyOrTwoSeventy);
    }

    public override void RemoveTile(TilePos tile)
    {
        base.RemoveTile(tile);

        // Attempt to tell surrounding walls they should resolve properly now no longer belonging to a building...
        DeresolveWall(tile, PropYaw.ZeroOrOneEighty);
        DeresolveWall(tile, PropYaw.NinetyOrTwoSeventy);
        DeresolveWall(tile + TilePos.StepZPos, PropYaw.ZeroOrOneEighty);
        DeresolveWall(tile + TilePos.StepXPos, PropYaw.NinetyOrTwoSeventy);
    }

    public BuildingActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// Detaches every room except rooms[0] into rest, with autoCleanup off so RemoveRoom does not
    /// call back into this method, and records which room owns each tile. It then flood-fills from
    /// rooms[0] across the six axis neighbours, re-adding each detached room it reaches. Every room
    /// in rest still unattached afterwards seeds a new BuildingActor with its own fill. Example:
    /// with rooms A, B and C where only A and B touch, A keeps B and C becomes a new building.
    /// </summary>
    public void SplitIfNecessary()
    {
        var rest = new List<RoomActor>();

        var roomTiles = new Dictionary<TilePos, RoomActor>();
        var processed = new HashSet<TilePos>();

        for (int i = rooms.Count - 1; i >= 0; i--)
        {
            var room = rooms[i];

            if (i > 0)
            {
                rest.Add(room);
                RemoveRoom(room, false, false);
            }

            foreach (var tile in room.tileIndex)
                roomTiles[tile] = room;
        }

        var building = this;

        // Recursive fill: processed stops revisits, a tile with no room ends the branch, and rooms
        // that already have a building are passed over.
        void FloodFill(TilePos tile)
        {
            if (processed.Contains(tile))
                return;

            processed.Add(tile);

            if (roomTiles.TryGetValue(tile, out var room))
            {
                if (room.building == null)
                    building.AddRoom(room, false);

                FloodFill(tile + new TilePos(1, 0, 0));
                FloodFill(tile + new TilePos(-1, 0, 0));
                FloodFill(tile + new TilePos(0, 1, 0));
                FloodFill(tile + new TilePos(0, -1, 0));
                FloodFill(tile + new TilePos(0, 0, 1));
                FloodFill(tile + new TilePos(0, 0, -1));
            }
        }

        // Requires at least one room, since rooms[0] seeds the first fill.
        FloodFill(rooms[0].tilePos);

        Manager<BuildingManager>.Instance.RefreshBehavior(building);

        // Clearing processed lets later fills visit tiles again; the local function adds rooms to
        // whatever building currently holds.
        building = null;
        processed.Clear();

        foreach (var room in rest)
        {
            if (room.building == null)
            {
                building = new BuildingActor(room);
                FloodFill(room.tilePos);

                Manager<BuildingManager>.Instance.RefreshBehavior(building);

                building = null;
                processed.Clear();
            }
        }
    }

    /// <summary>
    /// Prestige is shown only for ownable buildings; the Type choice opens the spec browser for
    /// this building.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        if (belonging.IsOwnable())
            visitor.VisitSingleTextProperty("Prestige", UIManager.ColorText(belonging.GetValue(true).ToString(), Color.yellow));

        visitor.VisitSharedChoiceProperty("Type", type != null ? type.name : "None", () =>
        {
            Manager<BuildingManager>.Instance.ShowSpecificationsBrowser(this);
        });
    }

    /// <summary>
    /// Types are tried in the manager's list order, which BeginInitialization sorts by descending
    /// priority, and the first type whose specifications all evaluate true wins. Each attempt gets
    /// a fresh workspace seeded with the belonging's children and releases it afterwards. When no
    /// type passes, the current type is kept.
    /// </summary>
    public void UpdateType()
    {
        foreach (var type in Manager<BuildingManager>.Instance.types)
        {
            var queue = Specification.AllocWorkspace();

            if (belonging.children != null)
                queue.AddRange(belonging.children);

            bool pass = true;

            foreach (var spec in type.specifications)
            {
                if (!spec.Evaluate(this, ref queue, 0, null))
                {
                    pass = false;
                    break;
                }
            }

            Specification.ReleaseWorkspace(queue);

            if (pass)
            {
                if (this.type != type)
                {
                    new BuildingChangeHistoryEvent(this, this.type, type); // Alert!

                    var ownable = belonging.IsOwnable();

                    this.type = type;

                    // Non-ownable types switch to faction ownership, and lodging types become
                    // rentable.
                    belonging.SetFactionOwnership(!this.type.ownable);
                    belonging.SetRentable(this.type.lodging);

                    Manager<BuildingManager>.Instance.RefreshBehavior(this);
                }

                break;
            }
        }
    }
}

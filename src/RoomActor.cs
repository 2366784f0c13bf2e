/*
 * Represents a room as a set of tiles tracked as an outline actor, with a belonging facet that
 * holds ownership, a cell flag, indoor state, an optional building and a room type. Each tile
 * change notifies the manager behaviour, queues the room's type for re-evaluation and dirties
 * belonging parents. The room manager later calls UpdateType, which picks the first type whose
 * specifications all pass and pushes that type's settings into the facet and the building.
 * Destroyed undoes these links before the base class runs.
 */
using System;
using UnityEngine;

public class RoomActor : OutlineActor
{
	/// <summary>
	/// The room counts as "Rooms (Ownable)" only while the belongings gate is open and the facet
	/// can be assigned with a null argument; otherwise it is common.
	/// </summary>
	public override string VisibilityCategory => Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Belongings") && belonging.IsAssignable(null) ? "Rooms (Ownable)" : "Rooms (Common)";

	public RoomType type { get; private set; } = null;

	public bool cell { get; private set; } = false;

	public void SetCell(bool cell)
	{
		this.cell = cell;
		// The null check covers rooms built through the save-initializer constructor, which
		// creates no facet.
		if (belonging != null)
		{
			belonging.Assigned();
		}
	}

	public bool indoors { get; private set; } = false;

	/// <summary>
	/// UpdateValue runs when the room is indoors now or was indoors before, so only a room that
	/// stays outdoors skips it.
	/// </summary>
	public void SetIndoors(bool indoors) { bool indoors1 = this.indoors; this.indoors = indoors;
        if (indoors)
		{
			belonging.UpdateValue();
		}
		else if (indoors1)
		{
			belonging.UpdateValue();
		}
	}

	public BuildingActor building { get; private set; } = null;

	public void SetBuilding(BuildingActor building)
	{
		this.building = building;
	}

	public RoomBelongingFacet belonging { get; private set; } = null;

    public override void AddTile(TilePos tile)
    {
        base.AddTile(tile);
        ManagerBehavior.Instance.RoomUpdated(tile);
        Manager<RoomManager>.Instance.MarkRoomTypeDirty(this);
        Manager<BelongingsManager>.Instance.DirtyParents(tile);
    }

    public override void RemoveTile(TilePos tile)
    {
        base.RemoveTile(tile);
        ManagerBehavior.Instance.RoomUpdated(tile);
        Manager<RoomManager>.Instance.MarkRoomTypeDirty(this);
        Manager<BelongingsManager>.Instance.DirtyParents(tile);
    }

    public override IOutlineManager Manager => Manager<RoomManager>.Instance;

    public RoomActor(TilePos tile) : base(tile)
    {
        belonging = new RoomBelongingFacet(this, Manager<FactionManager>.Instance.playerFaction.belongings);
        belonging.onOwnerChanged += OwnerChanged;
    }

    public RoomActor(OctSaveInitializer initializer) : base(initializer) { }

    public override void PostLoad()
    {
        base.PostLoad();
        // Only the first tile in the index is tested. If the manager maps that tile to this room,
        // the method returns; otherwise the room is destroyed and the loop stops. An empty index
        // does nothing.
        foreach (TilePos tile in tileIndex)
        {
            if ((RoomActor)Manager<RoomManager>.Instance.GetRoomAt(tile) == this)
            {
                return;
            }
            Destroy();
            break;
        }
    }

    public void OwnerChanged()
    {
        // Checked only when the owner has a faction. The cell flag is cleared when the facet is
        // not faction-owned or no longer allows the "cell" assignment.
        if (belonging.owner != null && belonging.owner.Faction() != null)
        {
            if (!belonging.IsFactionOwned())
            {
                cell = false;
            }
            else if (!belonging.IsAssignable("cell"))
            {
                cell = false;
            }
        }
    }

    public override string GetName() => type != null ? type.name : cell ? "Cell" : "Room";

    protected override void Destroyed()
    {
        foreach (TilePos tile in tileIndex)
        {
            ManagerBehavior.Instance.RoomUpdated(tile);
        }
        // Skipped while quitting; otherwise the building drops this room.
        if (!ManagerBehavior.Instance.quitting && building != null)
        {
            building.RemoveRoom(this, true, true);
        }
        if (belonging != null)
        {
            belonging.Destroy();
            belonging = null;
        }
        base.Destroyed();
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        var visitor1 = visitor;
        var caption = "Type";
        var value = (type != null ? type.name : "None");
        Action valueAction = () =>
        {
            Manager<RoomManager>.Instance.ShowSpecificationsBrowser(this);
        };
        var enabled = true;
        bool allowCopy5 = true;
        visitor1.VisitSharedChoiceProperty(caption, value, valueAction, enabled, allowCopy5);
        var visitor2 = visitor;
        var caption1 = "Cell";
        var checked4 = cell;
        var value1 = new Action<bool>(SetCell);
        var enabled1 = belonging.IsAssignable("cell");
        visitor2.VisitSharedToggleProperty(caption1, checked4, value1, enabled1);
        if (belonging.IsOwnable())
        {
            // Shown only for ownable rooms, as the facet's GetValue(true) coloured yellow.
            visitor.VisitSingleTextProperty("Prestige", UIManager.ColorText(belonging.GetValue(true).ToString(), Color.yellow));
        }
        visitor.VisitSingleTextProperty("Indoors", indoors ? "true" : "false");
    }

    public Vector3 Centroid()
    {
        // Returns the mean of the tiles converted to Vector3; for example, tiles at (0,0,0) and
        // (2,0,0) give (1,0,0). An empty room returns negative infinity.
        if (tileIndex.Count > 0)
        {
            Vector3 total = Vector3.zero;
            foreach (TilePos tile in tileIndex)
            {
                total += (Vector3)tile;
            }
            total /= tileIndex.Count;
            return total;
        }
        return Vector3.negativeInfinity;
    }

    public bool FindSuitableQtrTile(Func<QtrTilePos, bool> suitable, out QtrTilePos qtr)
    {
        // Starts the scan at a random tile and wraps around: with 5 tiles and offset 3, the order
        // is 3, 4, 0, 1, 2. With no tiles the loop doesn't run and the result is Invalid.
        int offset = UnityEngine.Random.Range(0, tileList.Count);
        for (int j = 0; j < tileList.Count; j++)
        {
            int i = (j + offset) % tileList.Count;
            TilePos tilePos = tileList[i];
            // Only walkable tiles are tried, and each of their four quarter positions goes to the
            // predicate in index order.
            if (Manager<PathingManager>.Instance.IsWalkable(null, tilePos, BlockingQuery.Movement))
            {
                for(int k = 0; k < 4; k++)
                {
                    var qtrTilePos = new QtrTilePos(tilePos, k);
                    if (suitable(qtrTilePos))
                    {
                        qtr = qtrTilePos;
                        return true;
                    }
                }
            }
        }
        qtr = QtrTilePos.Invalid;
        return false;
    }

    public void UpdateType()
    {
        bool matched = false;
        foreach (RoomType type in Manager<RoomManager>.Instance.types)
        {
            // A size of zero or less means no minimum; otherwise the room needs at least that many
            // tiles.
            if (type.size <= 0 || type.size <= tileIndex.Count)
            {
                // Specifications are evaluated against a pooled copy of the facet's children,
                // passed by reference. Each type therefore starts from the full set, and the
                // workspace is released after every type.
                var children = Specification.AllocWorkspace();
                if (belonging.children != null)
                {
                    children.AddRange(belonging.children);
                }
                var ok = true;
                foreach (var spec in type.specifications)
                {
                    if (!spec.Evaluate(this, ref children, 0, null))
                    {
                        ok = false;
                        break;
                    }
                }
                Specification.ReleaseWorkspace(children);
                if (ok)
                {
                    // The change work (history entry, cell reset, facet settings, building and
                    // behaviour refresh) only happens when the match differs from the current
                    // type. Either way, the first matching type ends the search.
                    if (this.type != type)
                    {
                        new RoomChangeHistoryEntry(this, this.type, type);
                        var inherited = belonging.IsOwnable() ? belonging.onlyInheritOwnership : false;
                        this.type = type;
                        if (!this.type.canBeCell)
                        {
                            SetCell(false);
                        }
                        belonging.SetOnlyInheritOwnership(this.type.onlyInherit);
                        belonging.SetRentable(this.type.lodging);
                        Manager<BuildingManager>.Instance.MarkBuildingTypeDirty(building);
                        Manager<RoomManager>.Instance.RefreshBehavior(this);
                    }
                    matched = true;
                    break;
                }
            }
        }
        if (!matched)
        {
            // No type matched, so the room loses its type and its building is marked for
            // re-evaluation.
            this.type = null;
            Manager<BuildingManager>.Instance.MarkBuildingTypeDirty(building);
        }
    }

    /// <summary>
    /// Returns nonzero only when the room has a type and its owner is the belongings object of the
    /// owner's own faction.
    /// </summary>
    public float RelaxPreference() => type != null && belonging.owner != null && belonging.owner.Faction() != null && belonging.owner == belonging.owner.Faction().belongings ? type.relaxPreference : 0;
}

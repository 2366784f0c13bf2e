/*
 * Makes a room ownable and valuable. Its parent is its building's belonging, and its value is the
 * indoor base value plus each prop inside that has no belonging facet of its own. Adding or
 * removing children, or a change in a child's ownership, marks the room type dirty, while owner or
 * ownability changes refresh the room's behavior. A room used as a cell counts as assigned.
 */
using UnityEngine;

public class RoomBelongingFacet : BelongingFacet
{
    public RoomActor room { get; private set; }
    public int value { get; private set; }

    protected override void AddChild(BelongingFacet child)
    {
        base.AddChild(child);
        Manager<RoomManager>.Instance.MarkRoomTypeDirty(room);
    }

    protected override void RemoveChild(BelongingFacet child)
    {
        // Marked before the base removal, while AddChild marks after the base add.
        Manager<RoomManager>.Instance.MarkRoomTypeDirty(room);
		base.RemoveChild(child);
    }

    public RoomBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public RoomBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        this.room = (RoomActor)actor;

        // Dirties parent lookups on each tile the room covers, since a new room changes which
        // parent facets on those tiles resolve to.
        foreach (var tile in room.tileIndex)
        {
            Manager<BelongingsManager>.Instance.DirtyParents(tile);
        }
    }

    public override void Destroyed()
    {
        SetOwner(null);
        base.Destroyed();
    }

    public override bool IsAssignable(string type = null)
    {
        if (!base.IsAssignable(type))
        {
            return false;
        }
        // Assigning as a cell needs a room type that allows it; an untyped room fails.
        if (type == "cell")
        {
            if (room.type == null)
            {
                return false;
            }
            return room.type.canBeCell;
        }
        else if (room.cell && type != null)
        {
            // A room already used as a cell accepts only an untyped assignment.
            return false;
        }
        return true;
    }

    public override bool IsAssigned()
    {
        if (base.IsAssigned())
        {
            return true;
        }
        // Cells count as assigned even without an owner.
        if (room.cell)
        {
            return true;
        }
        return false;
    }

    protected override void ChildOwnershipChanged()
    {
        base.ChildOwnershipChanged();
        Manager<RoomManager>.Instance.MarkRoomTypeDirty(room);
    }

    protected override void OwnabilityChanged()
    {
        base.OwnabilityChanged();
        Manager<RoomManager>.Instance.RefreshBehavior(room);
    }

    public override int GetBaseValue()
    {
        // Outdoor rooms have no base value.
        if (!room.indoors)
        {
            return 0;
        }
        return room.type.baseValue;
    }

    public override void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        base.SetOwner(owner, reason, suppressMoraleRewards);
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && room != null)
        {
            Manager<RoomManager>.Instance.RefreshBehavior(room);
        }
    }

    protected override int ComputeValue()
    {
        // No room type means a value of 0, and the value sources are left untouched.
        if (room.type == null)
        {
            return 0;
        }
        var total = (float)GetBaseValue();
        // Sources are cleared first so each recompute records every counted prop once.
        ClearValueSources();
        Manager<PropManager>.Instance.VisitPropsIn(room.tileIndex, delegate (PropActor prop)
        {
            // Props with their own belonging facet are valued through that facet and skipped here.
            if (prop.belonging != null)
            {
                return;
            }
            float propValue = prop.GetValue();
            AddValueSource(prop.type, propValue);
            total += propValue;
        }, PropState.PlacedStartedOrCompleted);
        // Example: a base of 10 with props worth 3.4 and 2.2 totals 15.6, which rounds to 16.
        return Mathf.RoundToInt(total);
    }

    public override void CalculateParent()
    {
        SetParent(room.building.belonging);
    }

	public override bool IsLodging()
	{
        if (room.type == null)
        {
            return false;
        }
        return room.type.lodging;
	}

	public override string GetName()
    {
        if (room.type == null)
        {
            return ("Room");
        }
        return (room.type.name);
    }

    public override string GetSizeText()
    {
        return (room.tileIndex.Count.ToString());
    }

    public override Color GetIconColor()
    {
        return ManagerBehavior.Instance.roomColor;
    }

    public override Texture GetIconTexture()
    {
        return ManagerBehavior.Instance.Borders4;
    }

    public override string GetIconText()
    {
        return room.tileIndex.Count.ToString();
    }
}

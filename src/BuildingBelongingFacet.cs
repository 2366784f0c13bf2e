/*
 * Lets a building be owned. Its value comes from the building type, and its parent is an area that
 * contains the building's whole footprint. The building manager is asked to refresh the building's
 * behavior or re-mark its type when ownership, ownability or child ownership change.
 */
using UnityEngine;

public class BuildingBelongingFacet : BelongingFacet
{
    public BuildingActor building;

    public BuildingBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public BuildingBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        // The cast throws if the actor is not a BuildingActor.
        this.building = (BuildingActor)actor;
    }

    public override void Destroyed()
    {
        // Releasing the owner first runs SetOwner's behavior refresh before the base teardown.
        SetOwner(null);
        base.Destroyed();
    }

    protected override void ChildOwnershipChanged()
    {
        base.ChildOwnershipChanged();
        Manager<BuildingManager>.Instance.MarkBuildingTypeDirty(building);
    }

    protected override void OwnabilityChanged()
    {
        base.OwnabilityChanged();
        Manager<BuildingManager>.Instance.RefreshBehavior(building);
    }

    /// <summary>
    /// The parent is the area at the building's tilePos, but only if every building tile lies in
    /// that area; a single tile outside means no parent.
    /// </summary>
    public override void CalculateParent()
    {
        AreaBelongingFacet newParent = null;
        AreaActor areaActor = Manager<AreaManager>.Instance.GetAreaAt(building.tilePos);
        if (areaActor != null)
        {
            newParent = areaActor.belonging;
            foreach (var tile in building.tileIndex)
            {
                if (!areaActor.tileIndex.Contains(tile))
                {
                    newParent = null;
                    break;
                }
            }
        }
        SetParent(newParent);
    }

    public override void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        base.SetOwner(owner, reason, suppressMoraleRewards);
        // Skipped during a game reset and when no building is set.
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && building != null)
        {
            Manager<BuildingManager>.Instance.RefreshBehavior(building);
        }
    }

    public override bool IsLodging()
    {
        return building.type.lodging;
    }

    /// <summary>
    /// Any outdoor room makes the building worth 0; otherwise the type's base value applies.
    /// </summary>
    public override int GetBaseValue()
    {
        var hasOutdoorRooms = false;
        foreach (RoomActor room in building.rooms)
        {
            if (!room.indoors)
            {
                hasOutdoorRooms = true;
            }
        }
        if (hasOutdoorRooms)
            return 0;
        return building.type.baseValue;
    }

    protected override int ComputeValue()
    {
        return GetBaseValue();
    }

    public override string GetName()
    {
        return building.GetName();
    }

    public override string GetSizeText()
    {
        return building.tileIndex.Count.ToString();
    }

    public override Color GetIconColor()
    {
        return ManagerBehavior.Instance.buildingColor;
    }

    public override Texture GetIconTexture()
    {
        return ManagerBehavior.Instance.Borders4;
    }

    public override string GetIconText()
    {
        return building.tileIndex.Count.ToString();
    }
}

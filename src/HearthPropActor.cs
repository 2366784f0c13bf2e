/*
 * Hearth furniture that blocks its pathing cell and needs a built chimney above to be usable. Each
 * Tick scans from y 15 down to just above the hearth. Once it finds a floor above, a roof or a
 * line-of-sight blocker, every tile from there down must hold a chimney furniture prop, and each
 * must be build complete. If a tile lacks one, the hearth becomes unusable with "Chimney
 * required". While the hearth is usable and its fuel burner is lit, a smoke effect sits above the
 * topmost chimney tile; it stops when the hearth becomes unusable, goes out or is removed.
 */
using UnityEngine;
public class HearthPropActor : FurniturePropActor
{
    public override bool SnapToSurface
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilt on every tick and not saved.
    /// </summary>
    [OctSaveIgnoreField]
    string status;

    public HearthPropType hearthType {
        get {
            return type as HearthPropType;
        }
    }

    public bool usable {
        get;
        private set;
    }

    public FuelBurnerPropFacet fuelBurner {
        get;
        private set;
    }

    public EffectActor smokeActor
    {
        get;
        private set;
    }

    public HearthPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
    {
    }

    public HearthPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Loaded()
    {
        base.Loaded();
        if (InWorld())
        {
            // A loaded hearth in the world blocks its cell again.
            Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
        }
    }

    protected override void AddToWorld()
    {
        base.AddToWorld();
        // The fuel burner facet is looked up here; IsLit reads it.
        fuelBurner = GetFacet<FuelBurnerPropFacet>();
    }

    protected override void Placed()
    {
        base.Placed();
        Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    }

    protected override void RemoveFromWorld()
    {
        if (!preview)
        {
            // Previews skip unblocking the cell.
            Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
        }
        if (smokeActor != null)
        {
            smokeActor.Stop();
            smokeActor = null;
        }
        base.RemoveFromWorld();
    }

    protected override void BuildStarted()
    {
        base.BuildStarted();
        Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    }

    protected override void Broken(Actor by)
    {
        base.Broken(by);
        Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    }

    public bool IsLit()
    {
        return fuelBurner.lit;
    }

    public override bool IsUsable()
    {
        return usable;
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        if (status != null)
        {
            visitor.VisitSingleTextProperty("Status", status);
        }
    }

    public override CommandStatus GetStatus()
    {
        CommandStatus retValue = base.GetStatus();
        // The status joins the command status only while the hearth is unusable and has a message.
        if (!usable && status != null)
        {
            retValue |= new CommandStatus(status, true);
        }
        return retValue;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (!InWorld())
        {
            return;
        }
        // A hearth whose build is not complete is unusable and skips the chimney scan.
        usable = buildComplete;
        status = null;
        bool foundFloorAbove = false;
        TilePos uppermostChimneyTile = tilePos;
        TilePos topmostChimneyTile = tilePos;
        if (usable)
        {
            uppermostChimneyTile.y = 15;
            while (uppermostChimneyTile.y > tilePos.y)
            {
                // Floors in any state count, including ones not yet built.
                if (!foundFloorAbove && uppermostChimneyTile.y < 16 && Manager<PropManager>.Instance.PropCategoryAt(uppermostChimneyTile + TilePos.StepYPos, "Oct.Props.Categories.Floors", PropState.All, PropYaw.Any) != null)
                {
                    foundFloorAbove = true;
                }
                // Before any cover is found, a roof or any line-of-sight blocker on the scanned
                // tile also starts the chimney requirement.
                if (!foundFloorAbove)
                {
                    if (Manager<PropManager>.Instance.PropCategoryAt(uppermostChimneyTile, "Oct.Props.Categories.Roofs", PropState.All, PropYaw.Any) != null)
                    {
                        foundFloorAbove = true;
                    }
                    else if (Manager<PathingManager>.Instance.GetProp(null, uppermostChimneyTile, BlockingQuery.LineOfSight, true, true, true) != null)
                    {
                        foundFloorAbove = true;
                    }
                }
                if (foundFloorAbove)
                {
                    // From the first covered tile downward each tile needs a chimney; tiles above
                    // it need nothing. For example, with the hearth at y 2 and a floor at y 5,
                    // tiles 4 and 3 must be chimneys and tile 4 becomes the topmost. With no cover
                    // at all, the topmost stays the hearth's own tile.
                    FurniturePropActor actor = Manager<PropManager>.Instance.FurniturePropAt(uppermostChimneyTile, PropState.All);
                    if (actor != null)
                    {
                        if (actor.type is ChimneyPropType)
                        {
                            // A chimney that is not yet built makes the hearth unusable but sets
                            // no status text.
                            usable &= actor.buildComplete;
                            if (uppermostChimneyTile.y > topmostChimneyTile.y)
                            {
                                topmostChimneyTile.y = uppermostChimneyTile.y;
                            }
                        }
                        else
                        {
                            usable = false;
                            status = UIManager.ColorText("Chimney required", ManagerBehavior.Instance.badUIColor);
                        }
                    }
                    else
                    {
                        usable = false;
                        status = UIManager.ColorText("Chimney required", ManagerBehavior.Instance.badUIColor);
                    }
                }
                --uppermostChimneyTile.y;
            }
        }
        if (usable)
        {
            if (IsLit())
            {
                // Smoke is restarted when the topmost chimney changes, so it follows the new top.
                if (smokeActor != null && smokeActor.tilePos != topmostChimneyTile + TilePos.StepYPos)
                {
                    smokeActor.Stop();
                    smokeActor = null;
                }
                if (smokeActor == null && hearthType.smokeEffect != null)
                {
                    // Smoke is created only when the hearth type has a smoke effect; it sits 1.25
                    // above the topmost chimney tile.
                    smokeActor = new EffectActor(hearthType.smokeEffect, new EffectPositioning((Vector3)topmostChimneyTile + Vector3.up * 1.25f));
                }
            }
            else
            {
                if (smokeActor != null)
                {
                    smokeActor.Stop();
                    smokeActor = null;
                }
            }
        }
        else
        {
            if (smokeActor != null)
            {
                smokeActor.Stop();
                smokeActor = null;
            }
        }
    }
}

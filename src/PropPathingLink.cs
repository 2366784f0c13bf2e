/*
 * Pathing links join a prop to the navigation grid, and each instance is bound by index to one
 * entry of its prop type's link table. EvaluateLink sweeps the world to find the two cells the
 * link joins, registers them with PathingManager through SetCellsLinked, and observes every tile
 * the sweep covered, so a change to any of them runs Evaluate again. The climb subclasses price
 * and follow the link for characters through a thrown or equipped climbing rope. Destroying a
 * climb link unlinks its cells, drops its observers and returns its pooled visualizer.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Concrete instance of a pathing link for a prop.
/// 
/// These exist concurrently when the prop exists in the world.
/// 
/// They can choose to adapt themselves to terrain state, register observers for that state, etc.
/// </summary>
public abstract class PropPathingLinkInstance : INavigationCellLinker, IPathingTarget
{
    public PropActor prop { get; private set; }
    /// <summary>
    /// Selects this link's entry in prop.type.pathingLinks; GetPosition and every EvaluateLink read
    /// it.
    /// </summary>
    public int index { get; private set; }
    /// <summary>
    /// Not saved; it holds a pooled visualizer only while SetVisualizerEnabled(true) is in effect.
    /// </summary>
    [field: OctSaveIgnoreField]
    public PropLinkVisualizer visualizer { get; private set; }

    public PropPathingLinkInstance(PropActor prop, int index)
    {
        this.prop = prop;
        this.index = index;
    }

    public PropPathingLinkInstance(OctSaveInitializer initializer)
    {
    }

    /// <summary>
    /// Called by tile observers and by SetProjectile; the visualizer line is redrawn after the link
    /// so it shows the new endpoints.
    /// </summary>
    public void Evaluate()
    {
        EvaluateLink();

        if(visualizer != null)
        {
            visualizer.UpdateLine();
        }
    }

    public bool destroyed { get; private set; }
    /// <summary>
    /// destroying is raised before teardown, so a second Destroy returns at once and EvaluateLink
    /// does nothing, while destroyed is set only at the end of the base Destroyed.
    /// </summary>
    public bool destroying { get; private set; }
    protected abstract void     EvaluateLink();

    // OBSERVING TILE HELPERS
    [OctSaveIgnoreField]
    protected List<TilePos> observedTiles = new List<TilePos>();
    /// <summary>
    /// Handed to PathingManager for every observed tile, so any change there runs the whole link
    /// evaluation again.
    /// </summary>
    private void    PathingTileChanged(TilePos tile)
    {
        Evaluate();
    }
    /// <summary>
    /// Duplicates are ignored, so each tile carries at most one observer from this instance and
    /// EvaluateLink can re-add its whole workspace on every pass.
    /// </summary>
    protected void  StartObservingTile(TilePos tile)
    {
        if(observedTiles.Contains(tile))
        {
            return;
        }
        Manager<PathingManager>.Instance.AddObserver(tile, PathingTileChanged);
        observedTiles.Add(tile);
    }
    /// <summary>
    /// Tiles this instance is not observing are ignored.
    /// </summary>
    protected void  StopObservingTile(TilePos tile)
    {
        if(observedTiles.Contains(tile))
        {
            Manager<PathingManager>.Instance.RemoveObserver(tile, PathingTileChanged);
            observedTiles.Remove(tile);
        }
    }

    public void Destroy()
    {
        if(destroying)
        {
            return;
        }

        destroying = true;
        Destroyed();
    }

    /// <summary>
    /// Subclass overrides release their pathing state first and call this last.
    /// </summary>
    protected virtual void  Destroyed()
    {
        SetVisualizerEnabled(false);
        destroyed = true;
    }

    /// <summary>
    /// Rotates the link's prop-space point by the prop's rotation and adds the prop's position: a
    /// prop at (5,0,5) with no rotation and a link at (0,2,0.5) gives (5,2,5.5).
    /// </summary>
    public Vector3 GetPosition()
    {
        PropPathingLink link = prop.type.pathingLinks[index];
        return prop.pos + (prop.rot * link.pos);
    }

    /// <summary>
    /// Enabling allocates and binds a visualizer only when none is held; disabling unbinds it
    /// before returning it to PropManager's pool.
    /// </summary>
    public void SetVisualizerEnabled(bool enabled)
    {
        if(enabled)
        {
            if(visualizer == null)
            {
                visualizer = Manager<PropManager>.Instance.AllocVisualizer();
                visualizer.SetLink(this);
            }
        }
        else
        {
            if(visualizer != null)
            {
                visualizer.SetLink(null);
                Manager<PropManager>.Instance.FreeVisualizer(visualizer);
                visualizer = null;
            }
        }
    }

    #region helpers

    /// <summary>
    /// Asks for the first valid target from the actor's current position and keeps only the success
    /// flag.
    /// </summary>
    public virtual bool CanPathTo(Actor actor, string interaction = null)
    {
        Vector3 target;
        return GetPathingTargetPos(actor, actor.pos, out target, interaction, true);
    }

    public virtual Vector3 GetPathingTargetRefPos()
    {
        // return prop's position because I'm thinky that it should only matter for pathing
        // to the surface of the prop to walk
        return prop.GetPathingTargetRefPos();
    }

    public virtual void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
    {
        prop.GetPathingTargetPositions(actor, positions, interaction);
    }

    public virtual bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
        return prop.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
    }

    /// <summary>
    /// Measures from the actor's resolved nav position to the chosen target, ignoring floor height;
    /// float.MaxValue means no target was found.
    /// </summary>
    public virtual float GetPathingTargetDistance(Actor actor, string interaction = null)
    {
        Vector3 actorPos = Manager<PathingManager>.Instance.ResolveNavPos(actor.pos, null, BlockingQuery.Pathing);
        Vector3 targetPos;
        if(!GetPathingTargetPos(actor, actor.pos, out targetPos, interaction))
        {
            return float.MaxValue;
        }
        return OctoberMath.DiffIgnoreFloorHeight(targetPos, actorPos).magnitude;
    }
    #endregion

    #region INavigationCellLinker implementation

    /// <summary>
    /// One list shared by every instance, so each EvaluateLink clears it before use and its
    /// contents only have meaning during that call.
    /// </summary>
    protected static List<TilePos> workspace = new List<TilePos>();

    public abstract int RequiredCapability(TilePos fromTile, TilePos toTile);
    public abstract float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile);
    public abstract bool CanWalkThrough(PathingFacet pather, TilePos fromTile, TilePos toTile);
    public abstract bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile);
    public abstract void VisitLinkPoints(System.Action<Vector3> visitor);
    #endregion
}

public abstract class ClimbPropPathingLinkInstance : PropPathingLinkInstance
{
    /// <summary>
    /// A non-null rope changes the cost, the required capability and how FollowLink moves the
    /// character.
    /// </summary>
    public   ClimbingRopeProjectileActor projectile { get; private set; }

    /// <summary>
    /// The pair of cells currently linked in PathingManager, both TilePos.Invalid while no link
    /// exists; they are not saved and EvaluateLink rebuilds them.
    /// </summary>
    [field: OctSaveIgnoreField]
    public TilePos   linkedFrom { get; protected set; } = TilePos.Invalid;
    [field: OctSaveIgnoreField]
    public TilePos   linkedTo { get; protected set; } = TilePos.Invalid;

    public ClimbPropPathingLinkInstance(PropActor prop, int index)
        : base(prop, index)
    {
    }

    public ClimbPropPathingLinkInstance(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public override bool CanWalkThrough(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        // you definitely can't walk through here regardless :)
        return false;
    }

    /// <summary>
    /// Yields linkedTo, the link point and linkedFrom in that order, and nothing while unlinked;
    /// the TilePos values convert to Vector3 implicitly.
    /// </summary>
    public override void VisitLinkPoints(System.Action<Vector3> visitor)
    {
        if(linkedFrom != TilePos.Invalid)
        {
            visitor(linkedTo);
            visitor(GetPosition());
            visitor(linkedFrom);
        }
    }

    /// <summary>
    /// Cost rises by 5 per tile climbed: from y 6 to a link at y 10 it is 40 + 5 * 4 = 60 with a
    /// rope already thrown, and 25 + 20 = 45 with a rope in the Secondary slot. Non-humanoids, and
    /// humanoids with neither, get float.MaxValue.
    /// </summary>
    public override float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null && character.type.genus == CharacterType.Genus.Humanoid)
        {
            if(character.upperVerbs.verb is CarryUpperVerb)
            {
                // it's not that you couldn't have a rope in one hand and move up a limb in the other
                // it's just silly to model actions the character can't actually do. Without this, he'll
                // try to traverse a rope limb, fail out once he's up at the top, run back down to the
                // start of the rope/limb and try to traverse it again ad infinitum
                return float.MaxValue;
            }

            TilePos destPos = (TilePos)GetPosition();
            if(projectile != null)
            {
                // character has already thrown a rope here
                return 40 + 5 * (destPos.y - fromTile.y);
            }

            InstancedItem ropeItem = character.inventory.GetEquipped("Secondary") as InstancedItem;
            if(ropeItem != null && ropeItem.instancedType is ClimbingRopeInstancedItemType)
            {
                // character has a rope equipped in offhand
                return 25 + 5 * (destPos.y - fromTile.y);
            }
        }
        return float.MaxValue;
    }

    /// <summary>
    /// The old rope is destroyed before the new one is stored, and passing null only clears it;
    /// Evaluate then runs, and the climb-up and climb-over links resize or drop a rope that is not
    /// in flight.
    /// </summary>
    public void SetProjectile(ClimbingRopeProjectileActor projectile)
    {
        if(this.projectile != null)
        {
            this.projectile.Destroy();
            this.projectile = null;
        }
        this.projectile = projectile;

        Evaluate();
    }

    public override int RequiredCapability(TilePos fromTile, TilePos toTile)
    {
        if(projectile != null)
        {
            return 4;
        }
        else
        {
            return 8;
        }
    }

    /// <summary>
    /// The cell pair is unlinked first, and observers are dropped from the end because
    /// StopObservingTile removes from observedTiles; the base then frees the visualizer.
    /// </summary>
    protected override void Destroyed()
    {
        if(linkedFrom != TilePos.Invalid)
        {
            Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, false, true);
        }

        for(int i = observedTiles.Count - 1; i >= 0; i--)
        {
            StopObservingTile(observedTiles[i]);
        }

        base.Destroyed();
    }

    /// <summary>
    /// The link's resolved bottom cell is added to the prop's own targets when the actor can walk
    /// to it and reach it.
    /// </summary>
    public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
    {
        prop.GetPathingTargetPositions(actor, positions, interaction);

        if(linkedFrom != TilePos.Invalid)
        {
            TilePos linkedFromNav = Manager<PathingManager>.Instance.ResolveNavPos(linkedFrom, null, BlockingQuery.Pathing);
            if(Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, linkedFromNav))
            {
                positions.Add(linkedFromNav);
            }
        }
    }

    public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
        // Takes whichever is closer to from, ignoring floor height: the prop's own target or the
        // link's resolved bottom cell; if the prop gives no target, the bottom cell is used alone.
        bool closestSet = prop.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);

        if(linkedFrom != TilePos.Invalid)
        {
            TilePos linkedFromNav = Manager<PathingManager>.Instance.ResolveNavPos(linkedFrom, null, BlockingQuery.Pathing);
            if(Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, linkedFromNav))
            {
                if(closestSet)
                {
                    if(OctoberMath.DiffIgnoreFloorHeight(linkedFromNav, from).magnitude < OctoberMath.DiffIgnoreFloorHeight(interactPos, from).magnitude)
                    {
                        interactPos = linkedFromNav;
                    }
                }
                else
                {
                    closestSet = true;
                    interactPos = linkedFromNav;
                }
            }
        }

        return closestSet;
    }
}

public class ClimbUpPropPathingLinkInstance : ClimbPropPathingLinkInstance
{
    public ClimbUpPropPathingLinkInstance(PropActor prop, int index)
        : base(prop, index)
    {
    }

    public ClimbUpPropPathingLinkInstance(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    /// <summary>
    /// fromTile equal to linkedTo means leaving from the top, which any character may do, at 2
    /// while fighting and 30 otherwise. Climbing up is for humanoids only: a flat 45 on a thrown
    /// rope or 30 to deploy an equipped one, with none of the base class's height term.
    /// </summary>
    public override float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null)
        {
            if(fromTile == linkedTo)
            {
                if(character.instincts.instinct is FightInstinct)
                {
                    return 2f;
                }
                return 30f;
            }

            if(character.type.genus == CharacterType.Genus.Humanoid)
            {
                if(character.upperVerbs.verb is CarryUpperVerb)
                {
                    // it's not that you couldn't have a rope in one hand and move up a limb in the other
                    // it's just silly to model actions the character can't actually do. Without this, he'll
                    // try to traverse a rope limb, fail out once he's up at the top, run back down to the
                    // start of the rope/limb and try to traverse it again ad infinitum
                    return float.MaxValue;
                }
                else if(projectile != null)
                {
                    // extra cost
                    return 45f;
                }

                InstancedItem ropeItem = character.inventory.GetEquipped("Secondary") as InstancedItem;
                if(ropeItem != null && ropeItem.instancedType is ClimbingRopeInstancedItemType)
                {
                    // extra-ish cost for deploying my own rope
                    return 30f;
                }
            }
        }
        return float.MaxValue;
    }

    /// <summary>
    /// From the top, the character jumps to the floor under toTile. Climbing up on a landed rope
    /// chains a climb to a point straight above the character at toTile's height with a jump onto
    /// the floor there. Without a rope, an equipped one starts DeployClimbingRopeVerb. false means
    /// no transition was accepted.
    /// </summary>
    public override bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null)
        {
            if(fromTile == linkedTo)
            {
                // jump off
                Vector3 nav = toTile;
                BlockingResult br;
                nav.y = Manager<PathingManager>.Instance.GetFloorBelow(character, nav, BlockingQuery.Movement, out br);
                if(character.bodyVerbs.AttemptTransition(new JumpInterpVerb(character.pos, nav)))
                {
                    return true;
                }
            }
            else
            {
                if(projectile != null)
                {
                    if(!projectile.inFlight)
                    {
                        Vector3 top = character.pos;
                        top.y = toTile.y;
                        Vector3 topNav = toTile;
                        BlockingResult br;
                        topNav.y = Manager<PathingManager>.Instance.GetFloorBelow(character, topNav, BlockingQuery.Movement, out br);
                        if(character.bodyVerbs.AttemptTransition(new ClimbInterpVerb(
                            this,
                            character.pos,
                            top,
                            new JumpInterpVerb(top, topNav))))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // A rope still in flight counts as success without starting a new verb.
                        return true;
                    }
                }
                else
                {
                    InstancedItem ropeItem = character.inventory.GetEquipped("Secondary") as InstancedItem;
                    if(ropeItem != null && ropeItem.instancedType is ClimbingRopeInstancedItemType)
                    {
                        if(character.bodyVerbs.AttemptTransition(new DeployClimbingRopeVerb(this)))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    public override int RequiredCapability(TilePos fromTile, TilePos toTile)
    {
        if(fromTile == linkedTo)
        {
            // jumping off to adjacent spot
            return 1;
        }
        else if(projectile != null)
        {
            // climb the existing rope
            return 4;
        }
        else
        {
            // climb a temporary rope. Triggers rope deployment if necessary.
            return 8;
        }
    }

    /// <summary>
    /// Sweeps from the prop's tile to the link point, then drops up to 33 units. The link joins
    /// that landing cell to the prop's tile only when the drop ends in a different tile and both
    /// cells are walkable.
    /// </summary>
    protected override void EvaluateLink()
    {
        if(destroying)
        {
            return;
        }

        PropPathingLink link = prop.type.pathingLinks[index];

        // check pathing content by sweeping down from the source position
        workspace.Clear();
        // The prop's own tile is always observed, because the walkable test below reads it.
        workspace.Add(prop.tilePos);

        TilePos newLinkedFrom = TilePos.Invalid;

        Vector3 linkWorldPos = GetPosition();
        Vector3 linkNavPos = linkWorldPos;
        // linkNavPos is passed by ref, and the position the sweep leaves there serves as the top
        // of the drop.
        if(Manager<PathingManager>.Instance.Sweep(null, prop.tilePos, ref linkNavPos, 0.25f, BlockingQuery.LineOfSight, 0.01f))
        {
            // add the sweep so those points don't change out from under this thing without notification
            workspace.Add(linkNavPos);

            Vector3 dropPos = linkNavPos + Vector3.down * 33f;
            Manager<PathingManager>.Instance.Sweep(null, linkNavPos, ref dropPos, 0.25f, BlockingQuery.LineOfSight, 0.01f);

            TilePos topl = linkNavPos;
            TilePos dropl = dropPos;

            if(dropl != topl)
            {
                // find the tiles covered by this phase, and observe all of them
                for(int y = topl.y - 1; y >= dropl.y - 1; y--)
                {
                    // Observes the column under the top down to one below the landing: a top at y
                    // 8 and a landing at y 3 add y 7 through y 2.
                    workspace.Add(new TilePos(topl.x, y, topl.z));
                }

                // make sure the bottom is a valid thing to link to
                if(Manager<PathingManager>.Instance.IsWalkable(null, dropl, BlockingQuery.Pathing) && Manager<PathingManager>.Instance.IsWalkable(null, prop.tilePos, BlockingQuery.Pathing))
                {
                    // a link is possible!
                    newLinkedFrom = dropl;
                }
            }
        }

        // On a changed result the old pair is unlinked before the new pair is linked, so both are
        // never registered at once.
        if(newLinkedFrom != linkedFrom)
        {
            if(linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, false, true);
            }

            linkedFrom = newLinkedFrom;

            if(linkedFrom != TilePos.Invalid)
            {
                // mark new links
                linkedTo = prop.tilePos;

                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, true, true);
            }
            else
            {
                linkedTo = TilePos.Invalid;
            }

            // Ropes still in flight are left alone here.
            if(projectile != null && !projectile.inFlight)
            {
                // rebuild the rope mesh
                if(linkedFrom != TilePos.Invalid)
                {
                    projectile.RefreshLength();
                }
                else
                {
                    // rope no longer hooked anywhere. Fall down
                    projectile.DropItemAndDestroy(projectile.tilePos);
                }
            }
        }
        else
        {
            // A resting rope is resized on every evaluation, even when the link is unchanged.
            if(projectile != null && !projectile.inFlight)
            {
                // rebuild the rope mesh
                projectile.RefreshLength();
            }
        }

        // update pathing manager observations
        for(int i = observedTiles.Count - 1; i >= 0; i--)
        {
            // Observers are removed for tiles the sweep no longer covers, walking from the end
            // because StopObservingTile removes entries; StartObservingTile then skips tiles
            // already observed.
            if(!workspace.Contains(observedTiles[i]))
            {
                StopObservingTile(observedTiles[i]);
            }
        }
        foreach(TilePos t in workspace)
        {
            StartObservingTile(t);
        }
    }
}

public class MantlePropPathingLinkInstance : ClimbPropPathingLinkInstance
{
    public MantlePropPathingLinkInstance(PropActor prop, int index)
        : base(prop, index)
    {
    }

    public MantlePropPathingLinkInstance(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    /// <summary>
    /// Mantling is one jump from the current position onto the floor under toTile, with no rope
    /// involved.
    /// </summary>
    public override bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null)
        {
            Vector3 nav = toTile;
            BlockingResult br;
            nav.y = Manager<PathingManager>.Instance.GetFloorBelow(character, nav, BlockingQuery.Movement, out br);
            if(character.bodyVerbs.AttemptTransition(new JumpInterpVerb(character.pos, nav)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only humanoids can mantle, at 2 while fighting and 30 otherwise, whatever the height or rope
    /// state.
    /// </summary>
    public override float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null && character.type.genus == CharacterType.Genus.Humanoid)
        {
            if(character.instincts.instinct is FightInstinct)
            {
                return 2f;
            }
            return 30f;
        }
        return float.MaxValue;
    }

    public override int RequiredCapability(TilePos fromTile, TilePos toTile)
    {
        return 2;
    }

    /// <summary>
    /// Takes sample points half a unit in front of and behind the prop, half a unit up, and drops
    /// each up to 33 units. The two landing cells are linked when each is walkable and is either
    /// level with its sample tile or one tile lower on a ramp toward the other side, and when the
    /// straight sweep between the samples succeeds.
    /// </summary>
    protected override void EvaluateLink()
    {
        if(destroying)
        {
            return;
        }

        PropPathingLink link = prop.type.pathingLinks[index];

        // reset workspace. we're about to sweep again
        workspace.Clear();

        // check pathing content by sweeping down from the source position
        TilePos newLinkedFrom = TilePos.Invalid;
        TilePos newLinkedTo = TilePos.Invalid;

        // For a prop at (4,0,4) facing +z, the from sample is (4,0.5,4.5) and the to sample is
        // (4,0.5,3.5).
        Vector3 dropPosWorldFrom = prop.pos + prop.rot.forward * .5f + Vector3.up * .5f;
        Vector3 dropPosNavFrom = dropPosWorldFrom + Vector3.down * 33f;
        // The position the sweep leaves in dropPosNavFrom gives the from-side landing tile.
        Manager<PathingManager>.Instance.Sweep(null, dropPosWorldFrom, ref dropPosNavFrom, 0.25f, BlockingQuery.LineOfSight, 0.01f);

        TilePos dropPosTileFrom = dropPosWorldFrom;
        TilePos dropPosNomFrom = dropPosNavFrom;

        workspace.Add(dropPosTileFrom);
        workspace.Add(dropPosNomFrom);

        Vector3 dropPosWorldTo = prop.pos - prop.rot.forward * .5f + Vector3.up * .5f;
        Vector3 dropPosNavTo = dropPosWorldTo + Vector3.down * 33f;
        TilePos dropPosTileTo = dropPosWorldTo;

        bool notSteep = false;
        if(Manager<PathingManager>.Instance.IsWalkable(null, dropPosNomFrom, BlockingQuery.Pathing))
        {
            // A landing in the sample's own tile row is level; one tile lower counts only if it is
            // a ramp matching the direction from the from side to the to side.
            notSteep = dropPosTileFrom.y == dropPosNomFrom.y;
            if(!notSteep && dropPosNomFrom.y == dropPosTileFrom.y - 1 && Manager<PathingManager>.Instance.IsRamp(dropPosNomFrom, PathingManager.RampFromDelta(dropPosTileTo - dropPosTileFrom)))
            {
                notSteep = true;
            }
        }

        // sweep down from the destination
        Manager<PathingManager>.Instance.Sweep(null, dropPosWorldTo, ref dropPosNavTo, 0.25f, BlockingQuery.LineOfSight, 0.01f);

        TilePos dropPosNomTo = dropPosNavTo;

        workspace.Add(dropPosTileTo);
        workspace.Add(dropPosNomTo);

        // The cross sweep runs only when the from side passed, and it takes dropPosWorldTo by ref;
        // dropPosTileTo was taken before the sweep, so the later tile checks use the unswept
        // sample.
        if(notSteep && Manager<PathingManager>.Instance.Sweep(null, dropPosWorldFrom, ref dropPosWorldTo, 0.25f, BlockingQuery.LineOfSight, 0.01f))
        {
            if(!Manager<PathingManager>.Instance.IsWalkable(null, dropPosNomTo, BlockingQuery.Pathing))
            {
                notSteep = false;
            }
            else
            {
                notSteep = dropPosTileTo.y == dropPosNomTo.y;
                // On the to side the ramp must match the reverse direction, from the to side back
                // to the from side.
                if(!notSteep && dropPosNomTo.y == dropPosTileTo.y - 1 && Manager<PathingManager>.Instance.IsRamp(dropPosNomTo, PathingManager.RampFromDelta(dropPosTileFrom - dropPosTileTo)))
                {
                    notSteep = true;
                }
            }

            if(notSteep)
            {
                // find the tiles covered by this phase, and observe all of them
                for(int y = dropPosTileFrom.y - 1; y >= dropPosNomFrom.y - 1; y--)
                {
                    workspace.Add(new TilePos(dropPosTileFrom.x, y, dropPosTileFrom.z));
                }
                for(int y = dropPosTileTo.y - 1; y >= dropPosNomTo.y - 1; y--)
                {
                    workspace.Add(new TilePos(dropPosTileTo.x, y, dropPosTileTo.z));
                }

                newLinkedFrom = dropPosNomFrom;
                newLinkedTo = dropPosNomTo;
            }
        }

        // A change in either endpoint relinks the pair; this link has no rope to resize.
        if(newLinkedFrom != linkedFrom || newLinkedTo != linkedTo)
        {
            if(linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(this.linkedFrom, this.linkedTo, this, false, true);
            }

            linkedFrom = newLinkedFrom;
            linkedTo = newLinkedTo;

            if(linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, true, true);
            }
        }

        // update pathing manager observations
        for(int i = observedTiles.Count - 1; i >= 0; i--)
        {
            if(!workspace.Contains(observedTiles[i]))
            {
                StopObservingTile(observedTiles[i]);
            }
        }
        foreach(TilePos a in workspace)
        {
            StartObservingTile(a);
        }
    }
}

public class ClimbOverPropPathingLinkInstance : ClimbPropPathingLinkInstance
{
    public ClimbOverPropPathingLinkInstance(PropActor prop, int index)
        : base(prop, index)
    {
    }

    public ClimbOverPropPathingLinkInstance(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    /// <summary>
    /// With a resting rope, the character climbs from where it stands to the link point and then
    /// jumps down to the floor under toTile. A rope in flight counts as success, and with no rope
    /// an equipped one is deployed.
    /// </summary>
    public override bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        Character character = pather.actor as Character;
        if(character != null)
        {
            if(projectile != null)
            {
                if(!projectile.inFlight)
                {
                    Vector3 fromPos = character.pos;
                    Vector3 overPos = GetPosition();
                    Vector3 toPosNav = toTile;
                    BlockingResult br;
                    toPosNav.y = Manager<PathingManager>.Instance.GetFloorBelow(character, toPosNav, BlockingQuery.Movement, out br);
                    if(character.bodyVerbs.AttemptTransition(new ClimbInterpVerb(
                        this,
                        fromPos,
                        overPos,
                        new JumpInterpVerb(overPos, toPosNav))))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            else
            {
                InstancedItem ropeItem = character.inventory.GetEquipped("Secondary") as InstancedItem;
                if(ropeItem != null && ropeItem.instancedType is ClimbingRopeInstancedItemType)
                {
                    if(character.bodyVerbs.AttemptTransition(new DeployClimbingRopeVerb(this)))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    protected override void EvaluateLink()
    {
        if(destroying)
        {
            return;
        }

        PropPathingLink link = prop.type.pathingLinks[index];

        // check pathing content by sweeping down from the source position
        workspace.Clear();

        TilePos newLinkedFrom = TilePos.Invalid;
        TilePos newLinkedTo = TilePos.Invalid;

        Vector3 linkWorldPos = GetPosition();

        // add the wrapped from and wrapped to positions
        workspace.Add(linkWorldPos);
        // Mirrors the link point through the prop's position at the same height to get the far
        // side: a prop at (4,0,4) with the link at (4,2,3.5) gives (4,2,4.5).
        Vector3 linkToWorld = prop.pos - linkWorldPos + prop.pos;
        linkToWorld.y = linkWorldPos.y;
        workspace.Add(linkToWorld);

        Vector3 dropPosFromNav = linkWorldPos + (Vector3.down * 33f);
        Manager<PathingManager>.Instance.Sweep(null, linkWorldPos, ref dropPosFromNav, 0.25f, BlockingQuery.LineOfSight, 0.01f);

        TilePos linkFroml = linkWorldPos;
        TilePos dropFroml = dropPosFromNav;

        // A link needs a real drop on the near side, a successful sweep across to the far point
        // and a drop on the far side, and both landing cells must be walkable.
        if(linkFroml != dropFroml && Manager<PathingManager>.Instance.Sweep(null, linkWorldPos, ref linkToWorld, 0.25f, BlockingQuery.LineOfSight, 0.01f))
        {
            Vector3 afterWall = linkToWorld + (Vector3.down * 33f);
            Manager<PathingManager>.Instance.Sweep(null, linkToWorld, ref afterWall, 0.25f, BlockingQuery.LineOfSight, 0.01f);

            TilePos linkTol = linkToWorld;
            TilePos afterWalll = afterWall;

            if(linkTol != afterWalll)
            {
                // find the tiles covered by this phase, and observe all of them
                for(int y = linkFroml.y - 1; y >= dropFroml.y - 1; y--)
                {
                    workspace.Add(new TilePos(linkFroml.x, y, linkFroml.z));
                }
                for(int y = linkTol.y - 1; y >= afterWalll.y - 1; y--)
                {
                    workspace.Add(new TilePos(linkTol.x, y, linkTol.z));
                }

                if(Manager<PathingManager>.Instance.IsWalkable(null, dropFroml, BlockingQuery.Pathing) && Manager<PathingManager>.Instance.IsWalkable(null, afterWalll, BlockingQuery.Pathing))
                {
                    newLinkedFrom = dropFroml;
                    newLinkedTo = afterWalll;
                }
            }
        }

        if(newLinkedFrom != this.linkedFrom || newLinkedTo != this.linkedTo)
        {
            if(linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, false, false);
            }

            linkedFrom = newLinkedFrom;
            linkedTo = newLinkedTo;

            if(linkedFrom != TilePos.Invalid)
            {
                // mark new links
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, true, false);
            }

            if(projectile != null && !projectile.inFlight)
            {
                // rebuild the rope mesh
                if(linkedFrom != TilePos.Invalid)
                {
                    projectile.RefreshLength();
                }
                else
                {
                    // rope no longer hooked anywhere. Fall down
                    projectile.DropItemAndDestroy(projectile.tilePos);
                }
            }
        }

        // update pathing manager observations
        for(int i = observedTiles.Count - 1; i >= 0; i--)
        {
            // Same observer update as the climb-up link: stale tiles are dropped from the end,
            // then the whole workspace is re-added.
            if(!workspace.Contains(observedTiles[i]))
            {
                StopObservingTile(observedTiles[i]);
            }
        }
        foreach(TilePos t in workspace)
        {
            StartObservingTile(t);
        }
    }
}

/// <summary>
/// Data for one pathing link of a prop type: its point in prop space and the
/// PropPathingLinkInstance subclass built for it with (PropActor, int index).
/// </summary>
public class PropPathingLink
{
    /// <summary>
    /// Link point in prop space; GetPosition rotates it by the prop's rotation and adds the prop's
    /// position.
    /// </summary>
    public Vector3 pos;

    public System.Type linkClass;
}

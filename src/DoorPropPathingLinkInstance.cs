/*
 * A pathing link between the floor cells in front of and behind a door. EvaluateLink sweeps down
 * from both sides and keeps the link only when both floors are walkable. Each floor must be level
 * with the door tile or one step down onto a ramp facing across the door. The PathingManager link
 * is then swapped to the new cells, and every tile the result depends on is observed. Cost,
 * walk-through and following all change when the door has a barricade, which requires capability
 * bit 16. Destroyed unlinks and stops observing, and pathing targets are forwarded to the prop.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DoorPropPathingLinkInstance : PropPathingLinkInstance
{
    public DoorPropActor door
    {
        get
        {
            return prop as DoorPropActor;
        }
    }

    public TilePos front
    {
        get
        {
            return linkedFrom;
        }
    }

    public TilePos back
    {
        get
        {
            return linkedTo;
        }
    }

    /// <summary>
    /// Not saved. These stay Invalid until EvaluateLink finds a valid link, and return to Invalid
    /// after a failed evaluation.
    /// </summary>
    [field: OctSaveIgnoreField]
    public TilePos linkedFrom { get; protected set; } = TilePos.Invalid;
    [field: OctSaveIgnoreField]
    public TilePos linkedTo { get; protected set; } = TilePos.Invalid;

    public DoorPropPathingLinkInstance(PropActor prop, int index) : base(prop, index)
    {
    }
    public DoorPropPathingLinkInstance(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void VisitLinkPoints(Action<Vector3> visitor)
    {
        visitor(front);
        visitor(back);
    }

    public override float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        // Barricaded: cost 50 for pathers with capability bit 16, otherwise float.MaxValue. An
        // unbarricaded but blocked door costs 3, and an open door costs 0.
        if (door.barricade != null)
        {
            if ((pather.GetCapabilities() & 16) == 16)
            {
                return 50f;
            }
            return float.MaxValue;
        }
        else if (door.blocked)
        {
            return 3;
        }
        return 0;
    }
    public override int RequiredCapability (TilePos fromTile, TilePos toTile) => door.barricade != null ? 16 : 0;
    public override bool CanWalkThrough (PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
      // A barricade stops walking through unless the test flag is set or the pather is a character
      // with a scale above 2.
      if (door.barricade == null)
        return true;
      if (CharacterManager.TestWalkthrough)
        return true;
      if (pather.actor is Character character && character.type.scale > 2)
        return true;
      return false;
    }
    public override bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile)
    {
        // A barricaded link is followed only by a pather with bit 16 that is a character with a
        // FightInstinct. A FightCommand against the door at priority -20 must also be accepted. It
        // becomes a child of the current command if there is one, otherwise a top-level command.
        // Every other barricaded case returns false, and an unbarricaded door always succeeds.
        if (door.barricade != null)
        {
            if ((pather.GetCapabilities() & 16) == 16)
            {
                if (pather.actor is Character character && character.instincts.GetInstinctOfType<FightInstinct>() != null)
                {
                    if (character.commands != null)
                    {
                        Command command = new FightCommand(character, door);
                        command.SetPriority(-20f);
                        if (character.commands.command != null)
                        {
                            if (character.commands.command.AttemptExecuteChild(command))
                            {
                                return true;
                            }
                        }
                        else if (character.commands.AttemptExecute(command))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            return false;
        }
        return true;
    }
    protected override void EvaluateLink()
    {
        // Skips evaluation while destroying, so no link or observation is added after teardown
        // starts.
        if (destroying)
        {
            return;
        }
        // The workspace collects every tile this evaluation relies on. After the evaluation, it
        // becomes the observed set.
        workspace.Clear();
        _ = prop.type.pathingLinks[index];
        TilePos newFrom = TilePos.Invalid;
        TilePos newTo = TilePos.Invalid;
        // The sweep starts half a tile in front of the door and half a tile up, and reaches at
        // most 33 units down. Sweep takes end by ref, and the floor tile is read from end
        // afterwards.
        Vector3 start = prop.pos + prop.rot.forward * 0.5f + Vector3.up * 0.5f;
        Vector3 end = start + Vector3.down * 33f;
        Manager<PathingManager>.Instance.Sweep(null, start, ref end, 0.25f, BlockingQuery.LineOfSight);
        TilePos frontTop = (TilePos)start;
        TilePos frontFloor = (TilePos)end;
        workspace.Add(frontTop);
        workspace.Add(frontFloor);
        Vector3 start2 = prop.pos - prop.rot.forward * 0.5f + Vector3.up * 0.5f;
        Vector3 end2 = start2 + Vector3.down * 33f;
        // backTop is taken before the back sweep because the front ramp check needs the direction
        // from frontTop to backTop.
        TilePos backTop = (TilePos)start2;
        bool linkValid = false;
        if (Manager<PathingManager>.Instance.IsWalkable(null, frontFloor, BlockingQuery.Pathing))
        {
            linkValid = frontTop.y == frontFloor.y;
            // One step down is allowed only onto a ramp whose direction RampFromDelta derives from
            // the front-to-back tile offset.
            if (!linkValid && frontFloor.y == frontTop.y - 1 && Manager<PathingManager>.Instance.IsRamp(frontFloor, PathingManager.RampFromDelta(backTop - frontTop)))
            {
                linkValid = true;
            }
        }
        // The back sweep runs even when the front failed, so the back tiles are still observed and
        // a change there triggers re-evaluation.
        Manager<PathingManager>.Instance.Sweep(null, start2, ref end2, 0.25f, BlockingQuery.LineOfSight);
        TilePos backFloor = (TilePos)end2;
        workspace.Add(backTop);
        workspace.Add(backFloor);
        if (linkValid)
        {
            if (!Manager<PathingManager>.Instance.IsWalkable(null, backFloor, BlockingQuery.Pathing))
            {
                linkValid = false;
            }
            else
            {
                linkValid = backTop.y == backFloor.y;
                if (!linkValid && backFloor.y == backTop.y - 1 && Manager<PathingManager>.Instance.IsRamp(backFloor, PathingManager.RampFromDelta(frontTop - backTop)))
                {
                    linkValid = true;
                }
            }
            if (linkValid)
            {
                // Observes the column from one below the top down to one below the floor. Example:
                // top y 5 and floor y 5 adds y 4 only, while a floor at y 4 adds y 4 and 3.
                for (int i = frontTop.y - 1; i >= frontFloor.y - 1; i--)
                {
                    workspace.Add(new TilePos(frontTop.x, i, frontTop.z));
                }
                for (int j = backTop.y - 1; j >= backFloor.y - 1; j--)
                {
                    workspace.Add(new TilePos(backTop.x, j, backTop.z));
                }
                newFrom = frontFloor;
                newTo = backFloor;
            }
        }
        // The link is rewritten only when an endpoint changed. The old link is removed before the
        // new one is set, and an Invalid result just unlinks.
        if (newFrom != linkedFrom || newTo != linkedTo)
        {
            if (linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, false);
            }
            linkedFrom = newFrom;
            linkedTo = newTo;
            if (linkedFrom != TilePos.Invalid)
            {
                Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, true);
            }
        }
        // Iterating from the end keeps indices valid if StopObservingTile shrinks observedTiles.
        for (int i = observedTiles.Count - 1; i >= 0; i--)
        {
            if (!workspace.Contains(observedTiles[i]))
            {
                StopObservingTile(observedTiles[i]);
            }
        }
        foreach (TilePos t in workspace)
        {
            StartObservingTile(t);
        }
    }

    protected override void Destroyed()
    {
        // Unlinks and stops observing before base.Destroyed runs.
        if (linkedFrom != TilePos.Invalid)
        {
            Manager<PathingManager>.Instance.SetCellsLinked(linkedFrom, linkedTo, this, false);
        }
        for (int i = observedTiles.Count - 1; i >= 0; i--)
        {
            StopObservingTile(observedTiles[i]);
        }
        base.Destroyed();
    }
    public override void GetPathingTargetPositions (Actor actor, List<TilePos> positions, string interaction = null)
    {
      // Pathing targets for the link are the door prop's own targets.
      prop.GetPathingTargetPositions(actor, positions, interaction);
    }
    public override bool GetPathingTargetPos (Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
      return prop.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
    }
}

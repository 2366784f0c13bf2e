/*
 * A detail prop placed on a quarter tile. SetPos keeps qtrTile in step with the position, and the
 * prop snaps to surfaces while counting other quarter-tile props in floor height. It replaces only
 * other detail props on its quarter tile. It adds prop blockers from its own tile and the tile
 * below to line-of-sight checks. When building starts, items on its quarter tile are redropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DetailPropActor : PropActor {

    public QtrTilePos qtrTile;
    /// <summary>
    /// Every position change recomputes qtrTile, which VisitReplaces and BuildStarted read.
    /// </summary>
    public override void SetPos (Vector3 pos) {
    base.SetPos(pos);
    qtrTile = (QtrTilePos)pos;
    }
    public override bool SnapToSurface { get => true; }

    public override bool FloorHeightIncludeQtrProps { get => true; }
    public DetailPropActor (PropType type, int prefab, Vector3 pos, int yaw, Faction faction)
    : base(type, prefab, pos, yaw, faction) {}
  public DetailPropActor (OctSaveInitializer initializer) : base(initializer) {}
  protected override void PopulateLineOfSightBlockerList (Actor forActor, List<Actor> blockerList) {
    base.PopulateLineOfSightBlockerList(forActor, blockerList);
    PropActor blockerForTile;
    // The line-of-sight query checks the prop's own tile first, then the tile one step below. Each
    // prop found is added to the list.
    if ((blockerForTile = Manager<PathingManager>.Instance.GetProp(forActor, tilePos, BlockingQuery.LineOfSight, true, true, true) as PropActor) != null)
      blockerList.Add(blockerForTile);
    PropActor blockerForOverhangTile;
    if ((blockerForOverhangTile = Manager<PathingManager>.Instance.GetProp(forActor, tilePos + TilePos.StepYNeg, BlockingQuery.LineOfSight, true, true, true) as PropActor) != null)
      blockerList.Add(blockerForOverhangTile);
    }
  public override void VisitReplaces (Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) {
    // Walks the props on this tile in the given state and skips itself. It passes on only detail
    // props whose quarter tile equals this one.
    Manager<PropManager>.Instance.VisitPropsAt(existing => {
      if (existing != this && existing is DetailPropActor det && det.qtrTile == qtrTile)
        visitor(det);
      }, tilePos, state);
    }
  protected override void BuildStarted () {
    base.BuildStarted();
    Manager<ItemManager>.Instance.RedropItems(qtrTile);
    }
  }

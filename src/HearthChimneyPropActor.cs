/*
 * Furniture for a chimney piece stacked on a hearth. It blocks its cell while placed or loaded in
 * the world, and on removal it clears the block unless it is a preview. It refreshes the blocked
 * state when building starts or the piece breaks. Pathing targets go to the hearth found by
 * walking down through chimney pieces, and fall back to the furniture's own targets when no hearth
 * is found.
 */
using System.Collections.Generic;
using UnityEngine;

public class HearthChimneyPropActor : FurniturePropActor {
  public override bool SnapToSurface { get { return false; } }
  public HearthChimneyPropActor (PropType type, int prefab, Vector3 pos, int rot, Faction faction)
    : base(type, prefab, pos, UnityEngine.Mathf.RoundToInt(UnityEngine.Random.value * 360f), faction) {}
  public HearthChimneyPropActor (OctSaveInitializer initializer) : base(initializer) {}
  protected override void Placed () {
    base.Placed();
    Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    }
  public override void Loaded () {
    base.Loaded();
    if (InWorld()) Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    }
  protected override void RemoveFromWorld () {
    if (!preview) Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
    base.RemoveFromWorld();
    }
  /// <summary>
  /// Recurses one tile down per chimney piece. Example: pieces at y 3 and 2 above a hearth at y 1
  /// return that hearth. Null comes back at y -16 or below, or when the tile below holds anything
  /// else or nothing.
  /// </summary>
  public HearthPropActor GetHearth ()
    {
        if (tilePos.y > -16) {
            TilePos tile = tilePos + TilePos.StepYNeg;
            FurniturePropActor furniturePropActor = Manager<PropManager>.Instance.FurniturePropAt(tile);
            if (furniturePropActor is HearthChimneyPropActor)
            {
                return (furniturePropActor as HearthChimneyPropActor).GetHearth();
            }
            if (furniturePropActor is HearthPropActor)
            {
              return furniturePropActor as HearthPropActor;
            }
      }
      return null;
    }
    public override float GetPathingTargetDistance (Actor actor, string interaction = null)
    {
      HearthPropActor hearth = GetHearth();
      // A hearth below supplies the distance; without one, the base furniture distance is used.
      if (hearth != null)
        return hearth.GetPathingTargetDistance(actor, interaction);
      return base.GetPathingTargetDistance(actor, interaction);
    }
    public override bool GetPathingTargetPos (Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
      HearthPropActor hearth = GetHearth();
      if (hearth != null)
        return hearth.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
      return base.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
    }
    public override void GetPathingTargetPositions (Actor actor, List<TilePos> positions, string interaction = null)
    {
      HearthPropActor hearth = GetHearth();
      if (hearth != null)
        hearth.GetPathingTargetPositions(actor, positions, interaction);
      else
        base.GetPathingTargetPositions(actor, positions, interaction);
    }
  protected override void BuildStarted () {
    base.BuildStarted();
    Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    }
  protected override void Broken (Actor by) {
    base.Broken(by);
    Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    }
  }

/*
 * A prop actor positioned on a corner instead of a tile. When it moves to a different corner it
 * reports the change to subclasses through MovedCorner, and it reports no props as replaced.
 */
using System;
using UnityEngine;

public class CornerPropActor : PropActor {
  public CornerPos corner { get { return (CornerPos)pos; } }
  public CornerPropActor (PropType type, int prefab, CornerPos corner, Faction faction)
    : base(type, prefab, corner, 0, faction) {}
  public CornerPropActor (OctSaveInitializer initializer) : base(initializer) {}
  protected override void Moved (Vector3 from, Vector3 to) {
    var c_to = (CornerPos)to;
    // MovedCorner runs only when the destination converts to a different corner than the current
    // one, and it runs before base.Moved.
    if (corner != c_to)
      MovedCorner(corner, c_to);
    base.Moved(from, to);
    }
    protected virtual void MovedCorner(CornerPos from, CornerPos to)
    {
    }
    /// <summary>
    /// Empty on purpose: corner props visit nothing as replaced.
    /// </summary>
    public override void VisitReplaces (Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) {}
  }

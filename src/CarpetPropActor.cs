/*
 * Makes a carpet a tile prop that keeps its carpet neighbours' shapes up to date. Whenever a
 * carpet enters, leaves or moves between tiles, the carpet-category resolvables on the eight
 * surrounding tiles are unresolved. This lets them work out their edges and corners again. After a
 * move, the carpet also re-evaluates its own prefab.
 */
using UnityEngine;

public class CarpetPropActor : TilePropActor {
    /// <summary>
    /// Predicate for filtering tile props down to carpets only.
    /// </summary>
    public static bool FilterCarpet(TilePropActor actor) {
        return actor is CarpetPropActor;
    }
    /// <summary>
    /// Carpets do not raise the floor height reported for their tile.
    /// </summary>
    public override bool FloorHeightIncludeProps => false;

    public CarpetPropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction) { }

    public CarpetPropActor(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Covers the eight surrounding tiles but not the given tile itself.
    /// </summary>
    void EvaluateNeighbors(TilePos tile) {
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNegZNeg);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNeg);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXNegZPos);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepZPos);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXPosZPos);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXPos);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepXPosZNeg);
        Manager<PropManager>.Instance.UnresolveResolvables("Oct.Props.Categories.Carpets", tile + TilePos.StepZNeg);
    }

    protected override void Moved(Vector3 from, Vector3 to) {
        TilePos fromPos = from;
        TilePos toPos = to;

        // A move that stays inside one tile skips the neighbour work; only the prefab is
        // re-evaluated.
        if (fromPos != toPos) {
            // Runs before base.Moved so that the old neighbours are unresolved while this carpet
            // still counts as being at the old tile.
            EvaluateNeighbors(fromPos);
        }

        base.Moved(from, to);

        if (fromPos != toPos) {
            // Runs after base.Moved, when the carpet is already on the new tile.
            EvaluateNeighbors(toPos);
        }

        EvaluatePrefab();
    }

    /// <summary>
    /// Empty override: a carpet reports no props that it replaces.
    /// </summary>
    public override void VisitReplaces(System.Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted) { }

    protected override void AddToWorld() {
        base.AddToWorld();
        // Runs after the base add, so neighbours are unresolved once this carpet is in the world.
        EvaluateNeighbors(tilePos);
    }

    protected override void RemoveFromWorld() {
        // Runs before the base removal, while tilePos still refers to the carpet's tile.
        EvaluateNeighbors(tilePos);
        base.RemoveFromWorld();
    }
}

/*
 * A quarter-tile prop whose look depends on neighbours of the same category. Whenever it enters,
 * leaves or changes quarter, it asks the prop manager to unresolve that category's resolvables in
 * its own cell and in the three cells touching the corner it occupies. Moved unresolves around the
 * old quarter before the base move and around the new one after, then re-evaluates its own prefab.
 */
using UnityEngine;

public class DynamicQtrTilePropActor : QtrTilePropActor
{
    public DynamicQtrTilePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction)
    {
    }

    public DynamicQtrTilePropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// The quarter index picks the corner: 0 uses StepXNeg, StepZNeg and StepXNegZNeg; 1 uses the
    /// XPos and ZNeg steps; 2 uses the XNeg and ZPos steps; 3 uses the XPos and ZPos steps. Each
    /// set covers the two side neighbours and the diagonal. Any other index unresolves only the
    /// prop's own cell.
    /// </summary>
    private void EvaluateNeighbors(QtrTilePos qtr)
    {
        TilePos cellPos = qtr;
        Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos);
        switch (qtr.qtr)
        {
            case 0:
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXNeg);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepZNeg);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXNegZNeg);
                break;

            case 1:
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXPos);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepZNeg);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXPosZNeg);
                break;


            case 2:
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXNeg);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepZPos);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXNegZPos);
                break;

            case 3:
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXPos);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepZPos);
                Manager<PropManager>.Instance.UnresolveResolvables(this.type.GetCategory().id, cellPos + TilePos.StepXPosZPos);
                break;
        }
    }

    /// <summary>
    /// When the quarter does not change, neighbours are left alone and only the prefab is
    /// re-evaluated.
    /// </summary>
    protected override void Moved(Vector3 from, Vector3 to)
    {
        QtrTilePos fromQtr = from;
        QtrTilePos toQtr = to;
        if (fromQtr != toQtr)
        {
            this.EvaluateNeighbors(fromQtr);
        }

        base.Moved(from, to);

        if (fromQtr != toQtr)
        {
            this.EvaluateNeighbors(toQtr);
        }

        this.EvaluatePrefab();
    }

    protected override void AddToWorld()
    {
        base.AddToWorld();
        // Neighbours are unresolved after the base has added the prop.
        this.EvaluateNeighbors(this.qtrTile);
    }

    protected override void RemoveFromWorld()
    {
        // Neighbours around its quarter are unresolved before the base removes it.
        this.EvaluateNeighbors(this.qtrTile);
        base.RemoveFromWorld();
    }
}

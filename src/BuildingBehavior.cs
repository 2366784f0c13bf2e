/*
 * Scene component for a building outline: it registers with BuildingManager while enabled, draws
 * in the building colour using the stockpile mesh set, and has selection priority -3.
 */
using UnityEngine;

public class BuildingBehavior : OutlineBehavior
{
    public override int SelectionPriority => -3;

    protected override void OnEnable()
    {
        base.OnEnable();

        Manager<BuildingManager>.Instance.AddOutlineBehavior(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        Manager<BuildingManager>.Instance.RemoveOutlineBehavior(this);
    }

    public override Color GetColor()
    {
        return ManagerBehavior.Instance.buildingColor;
    }

    public override OutlineMeshSet GetMeshSet()
    {
        return Manager<StockpileManager>.Instance.meshSet;
    }
}

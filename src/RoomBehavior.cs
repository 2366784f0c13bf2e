/*
 * Outline behaviour for rooms that registers with the room manager while enabled and draws with
 * the room colour and the stockpile manager's mesh set.
 */
using UnityEngine;

public class RoomBehavior : OutlineBehavior
{
    public override int SelectionPriority => -2;

    protected override void OnEnable()
    {
        base.OnEnable();
        Manager<RoomManager>.Instance.AddOutlineBehavior(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Manager<RoomManager>.Instance.RemoveOutlineBehavior(this);
    }

    public override Color GetColor() => ManagerBehavior.Instance.roomColor;

    public override OutlineMeshSet GetMeshSet() => Manager<StockpileManager>.Instance.meshSet;
}

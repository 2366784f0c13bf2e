/// <summary>
/// Unity component for a stockpile's outline. It registers with StockpileManager while enabled and
/// unregisters when disabled, and uses the manager's shared mesh set and the global stockpile
/// color. It reports selection priority -1 and a tip action when selected.
/// </summary>
public class StockpileBehavior : OutlineBehavior
{
    public override int SelectionPriority { get { return -1; } }

    protected override void OnEnable()
    {
        base.OnEnable();
        Manager<StockpileManager>.Instance.AddOutlineBehavior(this);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Manager<StockpileManager>.Instance.RemoveOutlineBehavior(this);
    }

    public override OutlineMeshSet GetMeshSet()
    {
        return Manager<StockpileManager>.Instance.meshSet;
    }

    public override UnityEngine.Color GetColor()
    {
        return ManagerBehavior.Instance.stockpileColor;
    }

    public override void Selected()
    {
        base.Selected();

        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Stockpiles.Select");
    }
}

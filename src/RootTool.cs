/// <summary>
/// Tool constructed with a null first base argument; building its UI renders its own base UI first,
/// then its children's UI.
/// </summary>
public class RootTool : BaseTool
{
    public RootTool()
        : base(null, true)
    {
    }

    public override void GenerateUI()
    {
        base.GenerateUI();
        GenerateChildUI();
    }
}

/// <summary>
/// Workbench prop data: whether it needs nearby heat, and its in-use transform name.
/// </summary>
public class WorkbenchPropType : TilePropType
{
	public bool requireNearbyBurner;

	public string inUseTransform;

	public WorkbenchPropType(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}
}

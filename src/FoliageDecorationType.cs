/// <summary>
/// Data record for a decoration prefab and its uniform placement scale.
/// </summary>
public class FoliageDecorationType : OctDatGlobal
{
	public FoliageDecorationBehavior prefab;
	public float scale = 1f;

	public FoliageDecorationType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}

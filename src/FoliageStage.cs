/// <summary>
/// Growth stage data record: prefab, maturation and ripeness values, dead flag.
/// </summary>
public class FoliageStage : OctDatGlobal
{
	public FoliageBehavior prefab;
	public float maturation;
	public float ripeness;
	public bool dead;

	public FoliageStage(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
}

/// <summary>
/// Pairs a variant name string with the InstancedItemSubstance it refers to.
/// </summary>
public struct InstancedItemSubstanceVariant
{
	public string name;

	public InstancedItemSubstance substance;
}

/// <summary>
/// Tannery settings: a tannable item filter, plus default slot count and queue length.
/// </summary>
public class TanneryPropType : TilePropType
{
	public IItemFilter tannableFilter;
	public int slots = 5;
	public int queueLength = 3;

	public TanneryPropType(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}
}

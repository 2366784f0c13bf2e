/// <summary>
/// Records a deal: the untyped object it concerns plus separate float value and price.
/// </summary>
public struct DealRecord
{
	public object on;

	public float value;

	public float price;
}

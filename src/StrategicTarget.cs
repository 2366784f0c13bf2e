/// <summary>
/// What lies around one strategic address: the summed value and burn rate of the player's
/// strategic props. Held in a large array and updated in place.
/// </summary>
public struct StrategicTarget
{
	public float value;

	public float burnRate;
}

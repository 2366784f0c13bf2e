/// <summary>
/// Returns true for strategic addresses that may be picked.
/// </summary>
public delegate bool StrategicAddressPred(StrategicAddress address);

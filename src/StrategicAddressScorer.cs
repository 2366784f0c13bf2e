/// <summary>
/// Scores a strategic address from what lies there; only scores above zero can be picked.
/// </summary>
public delegate float StrategicAddressScorer(StrategicAddress address, StrategicTarget target);

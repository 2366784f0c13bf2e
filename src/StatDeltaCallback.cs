/// <summary>
/// Called when a timed stat delta runs out. Multicast.
/// </summary>
public delegate void StatDeltaCallback();

/// <summary>
/// Scores a room; only scores above zero can be picked.
/// </summary>
public delegate float RoomScorer(RoomActor room);

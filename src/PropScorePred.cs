/// <summary>
/// Scores a prop actor; only scores above zero can be picked.
/// </summary>
public delegate float PropScorePred(PropActor prop);

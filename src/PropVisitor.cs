/// <summary>
/// Callback per prop actor; the visits skip destroying props and props outside the state mask.
/// </summary>
public delegate void PropVisitor(PropActor prop);

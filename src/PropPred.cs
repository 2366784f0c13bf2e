/// <summary>
/// Returns true for prop actors that pass the test.
/// </summary>
public delegate bool PropPred(PropActor prop);

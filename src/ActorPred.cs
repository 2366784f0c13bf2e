/// <summary>
/// Returns true for actors that pass the test.
/// </summary>
public delegate bool ActorPred(Actor actor);

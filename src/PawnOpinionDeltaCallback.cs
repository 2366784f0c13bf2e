/// <summary>
/// Told of each change in a pawn's opinion of a subject, with the amount and its reason. Multicast.
/// </summary>
public delegate void PawnOpinionDeltaCallback(Pawn pawn, ISubject of, float delta, FeelingReason reason);

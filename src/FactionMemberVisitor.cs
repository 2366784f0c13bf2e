/// <summary>
/// Void visitor delegate invoked with one Character at a time, returning no result.
/// </summary>
public delegate void FactionMemberVisitor(Character character);

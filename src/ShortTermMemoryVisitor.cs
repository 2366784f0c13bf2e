/// <summary>
/// Callback per short-term memory of a pawn; it may destroy the memory it is given.
/// </summary>
public delegate void ShortTermMemoryVisitor(FeelingMemory memory);

/// <summary>
/// Returns true to hide an entry of a vertical scroll list.
/// </summary>
public delegate bool UIVerticalScrollListEntryFilter(int entry);

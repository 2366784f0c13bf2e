/// <summary>
/// Shows an entry of a vertical scroll list in the given display row.
/// </summary>
public delegate void UIVerticalScrollListEntryDisplayCallback(int disp, int entry);

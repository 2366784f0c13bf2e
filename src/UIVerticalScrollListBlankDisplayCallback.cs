/// <summary>
/// Blanks a display row of a vertical scroll list that has no entry to show.
/// </summary>
public delegate void UIVerticalScrollListBlankDisplayCallback(int disp);

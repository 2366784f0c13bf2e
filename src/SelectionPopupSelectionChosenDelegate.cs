/// <summary>
/// Told the caption and object of the option picked in a selection popup.
/// </summary>
public delegate void SelectionPopupSelectionChosenDelegate(string caption, object obj);

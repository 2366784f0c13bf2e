using System;

/// <summary>
/// A prop category that can be shown or hidden; the tip actions and onChange fire when it turns
/// shown or hidden. Unlisted categories are kept out of the visibility lists.
/// </summary>
public struct VisibleCategory
{
	public bool defaultValue;

	public bool unlisted;

	public Action onChange;

	public string shownAction;

	public string hiddenAction;
}

/// <summary>
/// Why a category is shown: the player's manual flag and a count of automatic pushes. Copied out,
/// changed and written back into PropManager's dictionary.
/// </summary>
public struct VisibleCategoryState
{
	public bool manual;

	public int auto;
}

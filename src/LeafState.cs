
/// <summary>
/// Save-data enum of leaf states: Normal (0), Falling (1), Empty (2) and Growing (3).
/// </summary>
[OctSaveData("LeafState")]
public enum LeafState
{
	Normal,
	Falling,
	Empty,
	Growing
}

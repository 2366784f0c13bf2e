
/// <summary>
/// Save-data enum of five fire anchors: None, Fade, Actor, Terrain and Water, numbered 0 to 4.
/// </summary>
[OctSaveData("FireAnchorType")]
public enum FireAnchorType
{
	None,
	Fade,
	Actor,
	Terrain,
	Water
}

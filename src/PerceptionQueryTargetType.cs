/// <summary>
/// Whether a perception query target is an actor or a tile.
/// </summary>
public enum PerceptionQueryTargetType
{
	Actor,
	Tile
}

/// <summary>
/// One water tile. shore counts the steps to the nearest dry tile (1 next to land); the default 0
/// means it has not been worked out yet.
/// </summary>
public struct WaterTile
{
	public byte shore;
}

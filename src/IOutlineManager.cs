/// <summary>
/// Outline registry contract: add or remove OutlineActor objects, and set or clear per-tile actors.
/// </summary>
public interface IOutlineManager
{
	void AddOutlineActor(OutlineActor actor);

	void RemoveOutlineActor(OutlineActor actor);

	void SetTileActor(TilePos tile, OutlineActor actor);

	void ClearTileActor(TilePos tile);
}

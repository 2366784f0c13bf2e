/// <summary>
/// Link hooks between fromTile and toTile: a required capability as an int, a float cost, and two
/// bool checks that take the PathingFacet.
/// </summary>
public interface INavigationCellLinker
{
	int RequiredCapability(TilePos fromTile, TilePos toTile);

	float LinkCost(PathingFacet pather, TilePos fromTile, TilePos toTile);

	bool CanWalkThrough(PathingFacet pather, TilePos fromTile, TilePos toTile);

	bool FollowLink(PathingFacet pather, TilePos fromTile, TilePos toTile);
}

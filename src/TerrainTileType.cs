/// <summary>
/// Shape of one terrain tile, saved as a byte per tile. Empty is 0 because a fresh map is all air.
/// Ramps rise toward the named side, nooks have three high corners and ridges one (see
/// TerrainManager.ComputeRampAndCorners); every slope is ordered after Hollow.
/// </summary>
public enum TerrainTileType : byte
{
	Empty,
	Full,
	Hollow,
	RampN,
	RampE,
	RampS,
	RampW,
	NookNE,
	NookNW,
	NookSE,
	NookSW,
	RidgeNE,
	RidgeNW,
	RidgeSE,
	RidgeSW
}

public enum BuildingMode
{
	/// <summary>
	/// None is 0: not building, the mode PropManager.None sets.
	/// </summary>
	None,
	Props,
	QtrTileProps,
	Walls,
	WallAttached,
	WallReplacement,
	Dig,
	Stockpile,
	RemoveStockpile,
	Zone,
	RemoveZone,
	Area,
	RemoveArea
}

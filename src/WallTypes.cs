using System;

/// <summary>
/// Kinds of wall that PropManager.WallAt may return. Short admits short walls, doors and
/// doorways; tall walls are always admitted.
/// </summary>
[Flags]
public enum WallTypes
{
	None = 0,
	Tall = 1,
	Short = 2,
	Door = 4,
	Doorway = 8,
	TallAndDoorsAndDoorways = Tall | Door | Doorway,
	All = Tall | Short | Door | Doorway
}

/// <summary>
/// What a blocking test is asked for; each actor's IsBlocking answers per query.
/// </summary>
public enum BlockingQuery
{
	Default,
	Pathing,
	Movement,
	Navigation,
	LineOfSight,
	Camera,
	Character,
	Construction,
	Debris,
	Indoors,
	Items,
	Logic,
	Nearby,
	Outlines,
	RoomBoundary
}

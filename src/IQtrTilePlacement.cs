/// <summary>
/// Quarter-tile placement contract: position and rotation variation, plus a placement check per
/// rotation.
/// </summary>
public interface IQtrTilePlacement
{
	float positionVariation { get; }

	float rotationVariation { get; }

	bool CanPlace(QtrTilePos qtr, int rot);
}

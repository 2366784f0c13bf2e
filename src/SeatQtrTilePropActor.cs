/*
 * A quarter-tile seat that records who sits on it, offers a Sit action that issues a sit-down
 * command aimed at itself, and finds the table in front of it.
 */
using UnityEngine;

public class SeatQtrTilePropActor : QtrTilePropActor
{
	public Character sitter { get; private set; }
	public void SetSitter(Character character) { sitter = character; }

	public Command IssueSitCommand(Character owner) { return new SitDownCommand(owner, new RelaxSpot(this, null)); }

	public SeatQtrTilePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction)
		: base(type, prefab, pos, yaw, faction)
	{
	}
	public SeatQtrTilePropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void VisitMicroInteractions(IMicroInteractionVisitor visitor)
	{
		base.VisitMicroInteractions(visitor);

		// Sit is offered only outside tactical mode, once building is done and while no one has
		// reserved the seat.
		if (!Manager<SelectionManager>.Instance.IsTactical())
		{
			if (buildComplete && reservedBy == null)
			{
				visitor.VisitMicroInteraction("Sit", IssueSitCommand);
			}
		}
	}
	public PropActor GetTable()
	{
		QtrTilePos neighbor = QtrTilePos.Invalid;
		TilePos tileNeighbor = TilePos.Invalid;

		// Half a unit along the seat's facing lands in the quarter tile directly ahead, and the
		// whole tile for the second lookup is derived from that quarter tile.
		neighbor = (QtrTilePos)(pos + 0.5f * rot.forward);
		tileNeighbor = (TilePos)neighbor;

		QtrTilePropActor qtrTable = Manager<PropManager>.Instance.QtrTilePropAt(neighbor, PropState.Completed, null);
		if (qtrTable != null && qtrTable is TableQtrTilePropActor)
		{
			return qtrTable;
		}

		// A whole-tile table is sought only when the quarter tile ahead belongs to another tile,
		// and a quarter-tile table wins if both exist.
		if (tileNeighbor != this.tilePos)
		{
			PropActor tileTable = Manager<PropManager>.Instance.PropCategoryAt(tileNeighbor, "Furniture", PropState.Completed, PropYaw.Any, null);
			if (tileTable != null && tileTable is TablePropActor)
			{
				return tileTable;
			}
		}

		return null;
	}
}

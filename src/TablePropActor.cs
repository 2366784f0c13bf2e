/*
 * A whole-tile table that blocks its pathing cell while in the world and reports itself as
 * blocking item queries that step in negative Y.
 */
using UnityEngine;

public class TablePropActor : FurniturePropActor
{
	public ItemActor item { get; private set; }
	public void SetItem(ItemActor item) { this.item = item; }

	public TablePropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
	}
	public TablePropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void Loaded()
	{
		base.Loaded();

		// Only a loaded table that is in the world blocks its cell again.
		if (InWorld())
		{
			Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
		}
	}

	protected override void Placed()
	{
		base.Placed();

		Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
	}

	protected override void BuildStarted()
	{
		base.BuildStarted();

		// Build start and breaking only notify pathing that the cell's blocking may have changed.
		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
	}
	protected override void Broken(Actor by)
	{
		base.Broken(by);

		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
	}
	protected override void RemoveFromWorld()
	{
		// Preview tables skip the unblock.
		if (!preview)
		{
			Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
		}

		base.RemoveFromWorld();
	}

	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		// Item queries stepping in negative Y are blocked by the table itself, and every other
		// query falls back to the base rule.
		if (query == BlockingQuery.Items && delta == TilePos.StepYNeg)
		{
			return new BlockingResult(true, this);
		}

		return base.IsBlocking(actor, query, from, delta);
	}
}

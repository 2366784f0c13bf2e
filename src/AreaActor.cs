/*
 * A player-owned area of tiles, valued by how many of its tiles are outdoor, inside the home zone
 * and reachable. Adding or removing a tile queues the area with AreaManager, so the count is
 * redone once on the manager's next tick rather than on every edit. Each tile change also dirties
 * the belonging parents of that tile. Merging moves tiles one at a time into another area.
 */
using System.Linq;
using UnityEngine;

public class AreaActor : OutlineActor
{
	public override string VisibilityCategory { get { return "Areas"; } }
	public AreaBelongingFacet belonging { get; private set; }
	public int outdoorHomeTiles { get; private set; }

	public override void AddTile(TilePos tile)
	{
		base.AddTile(tile);
		AreaManager.Instance.MarkDirty(this);
		BelongingsManager.Instance.DirtyParents(tile);
	}

	public override void RemoveTile(TilePos tile)
	{
		base.RemoveTile(tile);
		BelongingsManager.Instance.DirtyParents(tile);
		// A destroyed area is not queued again, so the manager's tick never calls UpdateTiles on
		// it.
		if (!destroyed)
			AreaManager.Instance.MarkDirty(this);
	}

	public override IOutlineManager Manager { get { return AreaManager.Instance; } }

	public AreaActor(OctSaveInitializer initializer)
		: base(initializer) { }

	public AreaActor(TilePos tile)
		: base(tile)
	{
		// Only this constructor creates the belonging facet; the save-initializer constructor
		// leaves it unset, which is why Destroyed checks it for null.
		belonging = new AreaBelongingFacet(this, FactionManager.Instance.playerFaction.belongings);
	}

	public void UpdateTiles()
	{
		// The count starts again from zero. A tile counts only if no room covers it, the home zone
		// includes it and it is walkable and reachable. For example, 10 tiles with 3 under rooms
		// give at most 7. The facet's value is then refreshed from the new count.
		outdoorHomeTiles = 0;
		foreach (var tile in tileIndex)
		{
			if (RoomManager.Instance.GetRoomAt(tile) == null && ZoneManager.Instance.home.IncludesTile(tile) &&
				PathingManager.Instance.IsWalkableAndReachable(null, tile))
				++outdoorHomeTiles;
		}
		belonging.UpdateValue();
	}

	public void MergeInto(AreaActor newParent)
	{
		// Takes First each time and relies on RemoveTile taking the tile out of tileIndex, or the
		// loop would never end; the target is recounted once at the end.
		while (tileIndex.Count > 0)
		{
			var first = tileIndex.First();
			RemoveTile(first);
			newParent.AddTile(first);
		}
		newParent.UpdateTiles();
	}

	void MergeInteraction()
	{
		// The first selected item is the merge target and this area merges into it. At index 0
		// this area is the target itself, so nothing happens.
		int index = SelectionManager.Instance.selected.IndexOf(behavior);
		if (index != 0)
		{
			var target = SelectionManager.Instance.selected[0] as AreaBehavior;
			var targetActor = target.actor as AreaActor;
			MergeInto(targetActor);
			target.UpdateMesh();
		}
	}

	public override string GetName() { return "Area"; }

	protected override void Destroyed()
	{
		if (belonging != null)
		{
			// The owner is cleared before the facet is destroyed, and the field is nulled so a
			// second call skips this block.
			belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General, false);
			belonging.Destroy();
			belonging = null;
		}
		base.Destroyed();
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		visitor.VisitSharedButtonProperty("Merge", MergeInteraction);
		visitor.VisitSharedButtonProperty("Destroy", Destroy);
	}

	/// <summary>
	/// Counts tiles not covered by a room, without the home-zone and reachability checks that
	/// UpdateTiles applies.
	/// </summary>
	public int OutdoorTileCount()
	{
		int outdoor = 0;
		foreach (var tile in tileIndex)
		{
			if (RoomManager.Instance.GetRoomAt(tile) == null)
				outdoor++;
		}
		return outdoor;
	}
}

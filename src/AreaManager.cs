/*
 * Tracks area outlines and batches their recounts. Adding an area, a room change or a home-zone
 * change queues the affected area. Tick then calls UpdateTiles once for each queued area and
 * clears the list.
 */
using System.Collections.Generic;
using UnityEngine;

public class AreaManager : OutlineManager<AreaManager>
{
	public List<AreaActor> dirtyActors = new List<AreaActor>();

	public void MarkDirty(AreaActor area)
	{
		// The Contains check keeps each area queued only once, even when many of its tiles change
		// in one frame.
		if (!dirtyActors.Contains(area))
			dirtyActors.Add(area);
	}

	public override void AddOutlineActor(OutlineActor actor)
	{
		base.AddOutlineActor(actor);
		var area = actor as AreaActor;
		MarkDirty(area);
	}

	public override void RemoveOutlineActor(OutlineActor actor)
	{
		base.RemoveOutlineActor(actor);
		var area = actor as AreaActor;
		// A removed area is taken off the queue so the next tick does not recount it.
		if (dirtyActors.Contains(area))
			dirtyActors.Remove(area);
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();
		PropManager.Instance.AddVisibileCategory("Areas", false, RefreshVisible);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		foreach (var area in dirtyActors)
			area.UpdateTiles();
		dirtyActors.Clear();
	}

	public override void RoomUpdated(TilePos tilePos)
	{
		// Only the area under the changed tile is queued; a tile outside every area is ignored.
		var area = GetAreaAt(tilePos);
		if (area != null)
			MarkDirty(area);
	}

	public override void HomeUpdated(TilePos tilePos)
	{
		var area = GetAreaAt(tilePos);
		if (area != null)
			MarkDirty(area);
	}

	public AreaActor GetAreaAt(TilePos tile)
	{
		return GetActorAt(tile) as AreaActor;
	}

	public override OutlineBehavior InstanceBehavior(GameObject go)
	{
		// The outline sits 0.1 units above the ground, uses an edge width of 0.1375 and follows
		// ramps.
		go.transform.position = Vector3.up * 0.1f;
		var behavior = go.AddComponent<AreaBehavior>();
		behavior.SetEdge(0.1375f);
		behavior.SetFollowRamps(true);
		return behavior;
	}
}

/*
 * An actor that covers a set of tiles and records itself in its IOutlineManager once for each
 * tile. tileIndex gives de-duplicated membership tests, and tileList keeps the order used for
 * pathing. AddTile, RemoveTile and the constructor change both collections together and set or
 * clear the manager's per-tile entry at the same time. Removing the last tile destroys the actor,
 * and Destroyed clears every tile from the manager before unregistering the actor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class OutlineActor : Actor
{
	[field: OctSaveIgnoreField]
	public List<TilePos> tileList { get; private set; } = new List<TilePos>();
	public HashSet<TilePos> tileIndex { get; private set; } = new HashSet<TilePos>();
	public abstract string VisibilityCategory { get; }
	public abstract IOutlineManager Manager { get; }

	public virtual void AddTile(TilePos tile)
	{
		// The set decides duplicates, so adding a tile that is already present leaves both
		// collections and the manager unchanged.
		if (tileIndex.Add(tile))
		{
			tileList.Add(tile);
			Manager.SetTileActor(tile, this);
		}
	}
	public virtual void RemoveTile(TilePos tile)
	{
		if (tileIndex.Remove(tile))
		{
			tileList.Remove(tile);
			Manager.ClearTileActor(tile);

			if (tileIndex.Count == 0)
			{
				Destroy();
			}
			else if (tilePos == tile)
			{
				// If the removed tile was the actor's own position, the position moves to
				// whichever tile the set yields first, and the break stops after that one tile.
				foreach (var t in tileIndex)
				{
					// the most reasonable tilePos to use if we're invalid
					SetPos(t);
					break;
				}
			}
		}
	}

	public OutlineActor(TilePos tile) : base(tile)
	{
		Manager.AddOutlineActor(this);
		Manager.SetTileActor(tile, this);
		tileList.Add(tile);
		tileIndex.Add(tile);
	}
	public OutlineActor(OctSaveInitializer initializer) : base(initializer) {}
	public override void PostLoad()
	{
		base.PostLoad();
		// tileList carries OctSaveIgnoreField and tileIndex does not, so the list is rebuilt here
		// from the set, in set order rather than the order the tiles were added.
		foreach (var t in tileIndex)
		{
			tileList.Add(t);
		}
	}

	protected override void Destroyed()
	{
		foreach (var tile in tileIndex)
		{
			Manager.ClearTileActor(tile);
		}
		Manager.RemoveOutlineActor(this);
		base.Destroyed();
	}

	public override Vector3 GetPathingTargetRefPos()
	{
		// negativeInfinity marks an actor with no tiles; otherwise the first tile in the list,
		// converted to a Vector3, is the reference.
		if (tileList.Count <= 0) return Vector3.negativeInfinity;
		return tileList[0];
	}
	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		// Keeps the reachable tile nearest to from, ignoring floor height. For example, reachable
		// tiles at distances 4 and 2 give the second one, unless firstValid is set, which stops at
		// the first reachable tile. Returns false when no tile is reachable, with interactPos left
		// at negativeInfinity.
		float closestDist = float.MaxValue;
		interactPos = Vector3.negativeInfinity;
		foreach (var t in tileList)
		{
			var resolvedNavPos = global::Manager<PathingManager>.Instance.ResolveNavPos(t, null, BlockingQuery.Pathing);
			Vector3 resolvedPos = resolvedNavPos;
			if (global::Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, resolvedNavPos))
			{
				// The floorHeight difference is too unpredictable. Something either requires exact resolvedPos
				// or is okay with the actor just being "close enough" to it and finding its respective exact spot itself.
				float dist = OctoberMath.DiffIgnoreFloorHeight(resolvedPos, from).magnitude;
				if (dist < closestDist)
				{
					interactPos = resolvedPos;
					closestDist = dist;
					if (firstValid)
						break;
				}
			}
		}
		return closestDist < float.MaxValue;
	}
}

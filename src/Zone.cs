/*
 * A set of tiles with a ZoneType that acts as an Actor for selection and pathing. Building it with
 * a type registers it with ZoneManager and Destroyed unregisters it; the OctSaveInitializer
 * constructor does neither. Tile changes are reported to ZoneManager and mark the zone's
 * ZoneBehavior for a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UObject = UnityEngine.Object;

public class Zone : Actor
{
	public ZoneBehavior zoneBeh => this.behavior as ZoneBehavior;

	public ZoneType type { get; private set; }
	public HashSet<TilePos> tiles { get; private set; } = new HashSet<TilePos>();

	public Zone(ZoneType type)
	{
		this.type = type;
		Manager<ZoneManager>.Instance.AddZone(this);
	}
	public Zone(OctSaveInitializer initializer) { }

	public virtual void AddTile(TilePos tile)
	{
		this.tiles.Add(tile);
		Manager<ZoneManager>.Instance.ZoneTileAdded(this, tile);
		if(this.zoneBeh != null) {
			Manager<ZoneManager>.Instance.DirtyBehavior(this.zoneBeh);
		}
	}
	public virtual void RemoveTile(TilePos tile)
	{
		this.tiles.Remove(tile);
		// A zone whose type is not named "Home" destroys itself when its last tile goes; the
		// behavior is still marked dirty afterwards.
		if(this.type.name != "Home" && this.tiles.Count == 0) {
			this.Destroy();
		}
		if(this.zoneBeh != null) {
			Manager<ZoneManager>.Instance.DirtyBehavior(this.zoneBeh);
		}
	}
	public bool IncludesTile(TilePos tile) => this.tiles.Contains(tile);

	public TilePos GetPosition() {
		if(this.tiles.Count > 0) {
			// HashSet order is unspecified, so this is some tile of the zone, not a fixed one.
			return this.tiles.First();
		}
		return TilePos.Invalid;
	}

	public override Vector3 GetPathingTargetRefPos()
	{
		if(this.tiles.Count > 0) {
			Vector3 vector = this.tiles.First();
			return vector;
		}
		return Vector3.negativeInfinity;
	}

	/// <summary>
	/// Picks the tile whose nav position is walkable and reachable and nearest to from, ignoring
	/// floor height; firstValid stops at the first such tile. Returns false with interactPos at
	/// negative infinity when none qualifies; 3.4028235E+38f is float.MaxValue.
	/// </summary>
	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		float magnitude = float.MaxValue;
		interactPos = Vector3.negativeInfinity;
		foreach(TilePos tilePos in this.tiles) {
			TilePos navPos = Manager<PathingManager>.Instance.ResolveNavPos(tilePos, query: BlockingQuery.Pathing);
			Vector3 vector = navPos;
			if(Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, navPos)) {
				float num = OctoberMath.DiffIgnoreFloorHeight(vector, from).magnitude;
				if(num < magnitude) {
					interactPos = vector;
					magnitude = num;
					if(firstValid) {
						break;
					}
				}
			}
		}
		return magnitude < 3.4028235E+38f;
	}

	protected override void Destroyed()
	{
		Manager<ZoneManager>.Instance.RemoveZone(this);
		base.Destroyed();
	}
}

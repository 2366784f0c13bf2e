/*
 * Draws a zone's outline, taking its color and mesh set from the ZoneType and registering with
 * ZoneManager while enabled.
 */
using UnityEngine;
public class ZoneBehavior : OutlineBehavior
{
	public Zone zone {
		get {
			return this.actor as Zone;
		}
	}

	public ZoneType zoneType { get; private set; }

	public void SetZoneType(ZoneType zoneType)
	{
		this.zoneType = zoneType;
	}

	/// <summary>
	/// When the actor is a Zone, copies its type and tiles, builds the mesh and colors the first
	/// renderer's material; any other actor leaves the earlier zoneType in place.
	/// </summary>
	public override void SetActor(Actor actor)
	{
		base.SetActor(actor);
		if(this.zone != null) {
			this.zoneType = this.zone.type;
			this.SetPositions(this.zone.tiles);
			this.SetupMesh();
			this.UpdateMesh();
			this.renderers[0].material.color = this.GetColor();
		}
	}

	public override int SelectionPriority => -4;

	protected override void OnEnable()
	{
		base.OnEnable();
		Manager<ZoneManager>.Instance.AddBehavior(this);
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		Manager<ZoneManager>.Instance.RemoveBehavior(this);
	}

	public override Color GetColor()
	{
		if(this.zoneType == null) {
			return Color.white;
		}
		return this.zoneType.color;
	}

	public override OutlineMeshSet GetMeshSet()
	{
		if (this.zoneType == null) {
			return null;
		}
		return this.zoneType.meshSet;
	}
}

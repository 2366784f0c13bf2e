/*
 * Draws the landed rope. Each SetActor or RefreshLength destroys the old pieces and, if the rope
 * has landed on a link with a valid source, rebuilds them. The rebuild places one segment per tile
 * in the source column, from just below the rope down to the source's height, plus a coil on the
 * floor under the source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ClimbingRopeProjectileBehavior : ProjectileBehavior {
	private List<OctBehavior> segments = new List<OctBehavior>();

	public ClimbingRopeProjectileActor ropeActor => actor as ClimbingRopeProjectileActor;

	public override void SetActor(Actor actor) {
		base.SetActor(actor);

		RefreshLength();
	}

	public void RefreshLength() {
		// Remove
		for (int i = segments.Count - 1; i >= 0; --i) {
			UnityEngine.Object.Destroy(segments[i].gameObject);
			segments.RemoveAt(i);
		}
		
		// Spawn again
		if (ropeActor != null && !ropeActor.inFlight) {
			var pathLink = ropeActor.pathLink;
			if (pathLink != null && pathLink.linkedFrom != TilePos.Invalid) {
				// From actor to above
				for (int i = ropeActor.tilePos.y - 1; i >= pathLink.linkedFrom.y; --i) {
					var obj = OctBehavior.InstantiatePrefab<OctBehavior>(ropeActor.ropeType.ropeSegmentPrefab);
					obj.transform.position = new TilePos(pathLink.linkedFrom.x, i, pathLink.linkedFrom.z);
					obj.transform.rotation = transform.rotation;

					obj.transform.SetParent(transform, true);
					segments.Add(obj);
				}

				// Coil below link
				var coilObj = OctBehavior.InstantiatePrefab<OctBehavior>(ropeActor.ropeType.ropeCoilPrefab);
				var floorCoilPos = (Vector3)pathLink.linkedFrom;
				floorCoilPos.y = Manager<PathingManager>.Instance.GetFloorAt(null, floorCoilPos, out _);
				coilObj.transform.position = floorCoilPos;
				coilObj.transform.rotation = transform.rotation;
				
				coilObj.transform.SetParent(transform, true);
				segments.Add(coilObj);
			}
		}

		// Called even when nothing was respawned, since the old segments may have been removed.
		RenderersDirty();
	}
}

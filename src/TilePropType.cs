/*
 * Tile prop type data: per-corner flags for items and detail props, plus placement checks. These
 * refuse a second prop of this type with the same facing, and an interaction point blocked by a
 * carpet or a wall.
 */
using UnityEngine;

public class TilePropType : PropType
{
	public bool itemsAllowedNegXNegZ { get; private set; }
	public bool itemsAllowedNegXPosZ { get; private set; }
	public bool itemsAllowedPosXNegZ { get; private set; }
	public bool itemsAllowedPosXPosZ { get; private set; }

	public bool detailPropsAllowedNegXNegZ { get; private set; }
	public bool detailPropsAllowedNegXPosZ { get; private set; }
	public bool detailPropsAllowedPosXNegZ { get; private set; }
	public bool detailPropsAllowedPosXPosZ { get; private set; }

	public TilePropType(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}

	public virtual bool CanOverhang(TilePos tile)
	{
		return false;
	}
	public virtual bool CanPlace(TilePos tile, int rot)
	{
		PropActor existingProp = Manager<PropManager>.Instance.PropTypeAt(tile, this, PropState.PlacedStartedOrCompleted, PropYaw.Any, null);
		if (existingProp != null)
		{
			// Facings are compared in quarter turns, so an existing prop at 90 blocks a new one at
			// 90 but not one at 180.
			if (Mathf.RoundToInt(existingProp.rot.iyaw / 90f) == Mathf.RoundToInt(rot / 90f))
			{
				return false;
			}
		}

		if (interactionPoint != Vector3.zero)
		{
			Quaternion propRot = Quaternion.Euler(0, rot, 0);
			// The interaction point is turned by the placement yaw and offset from the tile to
			// find the tile that holds it.
			TilePos point = (TilePos)((Vector3)tile + (propRot * interactionPoint));

			TilePropActor existingCarpetProp = Manager<PropManager>.Instance.TilePropAt(point, PropState.PlacedStartedOrCompleted, null, CarpetPropActor.FilterCarpet);
			if (existingCarpetProp != null)
			{
				return false;
			}

			// Each exact facing checks the wall on one side of that tile. Facings 180 and 270 test
			// the wall stored on the next tile in +Z or +X, and any other yaw skips the wall test.
			if (rot == 0)
			{
				if (Manager<PathingManager>.Instance.GetZWallBlocker(point) != null)
				{
					return false;
				}
			}
			else if (rot == 90)
			{
				if (Manager<PathingManager>.Instance.GetXWallBlocker(point) != null)
				{
					return false;
				}
			}
			else if (rot == 180)
			{
				if (Manager<PathingManager>.Instance.GetZWallBlocker(point + TilePos.StepZPos) != null)
				{
					return false;
				}
			}
			else if (rot == 270)
			{
				if (Manager<PathingManager>.Instance.GetXWallBlocker(point + TilePos.StepXPos) != null)
				{
					return false;
				}
			}
		}
		return true;
	}
}

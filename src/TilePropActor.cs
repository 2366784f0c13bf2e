/*
 * A whole-tile prop whose type flags which of its four quarter tiles allow items and detail props.
 * The four rotated properties turn each corner of the prop's local frame into a quarter index for
 * its current yaw. The placement, build and replacement logic all read the type's flags through
 * them. Placing for a player faction with completed structures destroys detail props on blocked
 * corners, and starting a build pushes items off blocked corners. Replaces decides which other
 * props on the tile give way.
 */
using UnityEngine;

public class TilePropActor : PropActor
{
	public TilePropType tileType { get { return type as TilePropType; } }

	public QtrTilePos rotatedNegXNegZQtr
	{
		get
		{
			// The yaw's quarter turn picks the quarter index of the local -X,-Z corner. For
			// example, yaw 90 gives quadrant 1, so that corner is quarter 2, while 0 or a full
			// turn gives quarter 0.
			switch (Mathf.RoundToInt(rot.iyaw / 90) % 4)
			{
				case 1: return new QtrTilePos(tilePos, 2);
				case 2: return new QtrTilePos(tilePos, 3);
				case 3: return new QtrTilePos(tilePos, 1);
				default: return new QtrTilePos(tilePos, 0);
			}
		}
	}
	public QtrTilePos rotatedPosXNegZQtr
	{
		get
		{
			switch (Mathf.RoundToInt(rot.iyaw / 90) % 4)
			{
				case 1: return new QtrTilePos(tilePos, 0);
				case 2: return new QtrTilePos(tilePos, 2);
				case 3: return new QtrTilePos(tilePos, 3);
				default: return new QtrTilePos(tilePos, 1);
			}
		}
	}
	public QtrTilePos rotatedNegXPosZQtr
	{
		get
		{
			switch (Mathf.RoundToInt(rot.iyaw / 90) % 4)
			{
				case 1: return new QtrTilePos(tilePos, 3);
				case 2: return new QtrTilePos(tilePos, 1);
				case 3: return new QtrTilePos(tilePos, 0);
				default: return new QtrTilePos(tilePos, 2);
			}
		}
	}
	public QtrTilePos rotatedPosXPosZQtr
	{
		get
		{
			switch (Mathf.RoundToInt(rot.iyaw / 90) % 4)
			{
				case 1: return new QtrTilePos(tilePos, 1);
				case 2: return new QtrTilePos(tilePos, 0);
				case 3: return new QtrTilePos(tilePos, 2);
				default: return new QtrTilePos(tilePos, 3);
			}
		}
	}

	public TilePropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction)
		: base(type, prefab, pos, yaw, faction)
	{
	}
	public TilePropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public bool ItemAllowed(QtrTilePos qtrPos)
	{
		// Quarters not on this tile match none of the corners and allow items.
		if (qtrPos == rotatedNegXNegZQtr)
		{
			return tileType.itemsAllowedNegXNegZ;
		}
		else if (qtrPos == rotatedPosXNegZQtr)
		{
			return tileType.itemsAllowedPosXNegZ;
		}
		else if (qtrPos == rotatedNegXPosZQtr)
		{
			return tileType.itemsAllowedNegXPosZ;
		}
		else if (qtrPos == rotatedPosXPosZQtr)
		{
			return tileType.itemsAllowedPosXPosZ;
		}
		return true;
	}
	public bool DetailPropAllowed(QtrTilePos qtrPos)
	{
		if (qtrPos == rotatedNegXNegZQtr)
		{
			return tileType.detailPropsAllowedNegXNegZ;
		}
		else if (qtrPos == rotatedPosXNegZQtr)
		{
			return tileType.detailPropsAllowedPosXNegZ;
		}
		else if (qtrPos == rotatedNegXPosZQtr)
		{
			return tileType.detailPropsAllowedNegXPosZ;
		}
		else if (qtrPos == rotatedPosXPosZQtr)
		{
			return tileType.detailPropsAllowedPosXPosZ;
		}
		return true;
	}

	protected override void Placed()
	{
		base.Placed();

		// Detail props on blocked corners are destroyed only for player-faction props placed as
		// completed structures.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
		{
			if (PropManager.PlaceCompletedStructures)
			{
				if (!tileType.detailPropsAllowedNegXNegZ)
				{
					KillDetailPropAt(rotatedNegXNegZQtr);
				}
				if (!tileType.detailPropsAllowedPosXNegZ)
				{
					KillDetailPropAt(rotatedPosXNegZQtr);
				}
				if (!tileType.detailPropsAllowedNegXPosZ)
				{
					KillDetailPropAt(rotatedNegXPosZQtr);
				}
				if (!tileType.detailPropsAllowedPosXPosZ)
				{
					KillDetailPropAt(rotatedPosXPosZQtr);
				}
			}
		}
	}

	private void KillDetailPropAt(QtrTilePos qtr)
	{
		DetailPropActor detailProp = Manager<PropManager>.Instance.DetailPropAt(qtr, PropState.All, null);
		if (detailProp != null)
		{
			detailProp.Destroy();
		}
	}

	protected override void BuildStarted()
	{
		base.BuildStarted();

		// Items lying on blocked corners are pushed off once building starts.
		if (!tileType.itemsAllowedNegXNegZ)
		{
			Manager<ItemManager>.Instance.RedropItems(rotatedNegXNegZQtr);
		}
		if (!tileType.itemsAllowedPosXNegZ)
		{
			Manager<ItemManager>.Instance.RedropItems(rotatedPosXNegZQtr);
		}
		if (!tileType.itemsAllowedNegXPosZ)
		{
			Manager<ItemManager>.Instance.RedropItems(rotatedNegXPosZQtr);
		}
		if (!tileType.itemsAllowedPosXPosZ)
		{
			Manager<ItemManager>.Instance.RedropItems(rotatedPosXPosZQtr);
		}
	}

	public virtual bool Replaces(PropActor prop)
	{
		// Roofs give way unless the type overlaps roofs, and other tile props give way except
		// carpets. Quarter-tile props always give way. A detail prop gives way only on a corner
		// where this type bars detail props.
		if (prop is RoofPropActor)
		{
			return !type.overlapRoofs;
		}
		if (prop is TilePropActor)
		{
			if (prop is CarpetPropActor)
			{
				return false;
			}
			return true;
		}
		if (prop is QtrTilePropActor)
		{
			return true;
		}
		DetailPropActor detailProp = prop as DetailPropActor;
		if (detailProp != null)
		{
			if (detailProp.qtrTile == rotatedNegXNegZQtr)
			{
				if (!tileType.detailPropsAllowedNegXNegZ)
				{
					return true;
				}
			}
			else if (detailProp.qtrTile == rotatedPosXNegZQtr)
			{
				if (!tileType.detailPropsAllowedPosXNegZ)
				{
					return true;
				}
			}
			else if (detailProp.qtrTile == rotatedNegXPosZQtr)
			{
				if (!tileType.detailPropsAllowedNegXPosZ)
				{
					return true;
				}
			}
			else if (detailProp.qtrTile == rotatedPosXPosZQtr)
			{
				if (!tileType.detailPropsAllowedPosXPosZ)
				{
					return true;
				}
			}
		}

		return false;
	}
	public override void VisitReplaces(System.Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted)
	{
		// Every prop on this tile in the given state, apart from this one, is passed to the
		// visitor when Replaces accepts it.
		Manager<PropManager>.Instance.VisitPropsAt((PropActor existingProp) =>
		{
			if (existingProp == this)
			{
				return;
			}
			if (Replaces(existingProp))
			{
				visitor(existingProp);
			}
		}, tilePos, state);
	}
}

/*
 * Per-tile navigation state kept in PathingManager.cells and looked up through TileIndex. Cells
 * are usually taken by ref so that changes land in the array rather than in a copy. IsBlocked is
 * the check for a move into this cell. For horizontal moves it first runs IsEdgeBlocked on each
 * axis, which compares corner heights and ramps with the neighbour and with the cells below and
 * above. It then checks zone, water and blocker actors, and repeats those checks on the cell
 * underneath when this one is a ramp-down. Reachability stamps are double-buffered by the parity
 * of PathingManager's query counters.
 */
using System.Collections.Generic;
using UnityEngine;

public struct NavigationCell
{
	/// <summary>
	/// Result of CornerHigh; only two Low or two High corners connect, see CanTraverse.
	/// </summary>
	public enum Corner
	{
		Low,
		High,
		Blocked
	}

	/// <summary>
	/// Ramp bits: one per slope direction, plus ridge and RampDown; the code tests ramp &amp;
	/// 0xFFFFFF7F to mean any ramp bit other than RampDown, and ramp == 128 to mean RampDown alone.
	/// </summary>
	public const byte RampPosX = 1;

	public const byte RampNegX = 2;

	public const byte RampPosZ = 4;

	public const byte RampNegZ = 8;

	public const byte RampRidge = 16;

	public const byte RampDown = 128;

	/// <summary>
	/// Each corner has an X bit and a Z bit, and the pair constant is both (PosXPosZCorner = 3 = 1
	/// | 2). IsEdgeBlocked tests single bits: X bits when crossing an X edge, Z bits when crossing
	/// a Z edge.
	/// </summary>
	public const byte PosXPosZCornerX = 1;

	public const byte PosXPosZCornerZ = 2;

	public const byte PosXPosZCorner = 3;

	public const byte NegXPosZCornerX = 4;

	public const byte NegXPosZCornerZ = 8;

	public const byte NegXPosZCorner = 12;

	public const byte PosXNegZCornerX = 16;

	public const byte PosXNegZCornerZ = 32;

	public const byte PosXNegZCorner = 48;

	public const byte NegXNegZCornerX = 64;

	public const byte NegXNegZCornerZ = 128;

	public const byte NegXNegZCorner = 192;

	public TilePos tile;

	/// <summary>
	/// When this count exceeds blockers.Count, IsBlocked blocks outright without asking any actor.
	/// </summary>
	public int blocked;

	public List<Actor> blockers;

	/// <summary>
	/// Null rather than empty when there are no links; AddLink creates the list and RemoveLink
	/// drops it once emptied.
	/// </summary>
	public List<NavigationCellLink> links;

	public bool walkableTerrain;

	public List<PropActor> props;

	public List<PropActor> floorProps;

	public List<QtrTilePropActor>[] qtrProps;

	public System.Action<TilePos> observers;

	/// <summary>
	/// Combination of the Ramp* bits above.
	/// </summary>
	public byte ramp;

	/// <summary>
	/// highCorners and blockedCorners use the corner bit layout; CornerHigh reads them.
	/// </summary>
	public byte highCorners;

	public byte blockedCorners;

	/// <summary>
	/// Two slots each for stamps and island ids; the properties below pick a slot by counter
	/// parity, so when the last and active counters differ in parity, writing the active query
	/// leaves the last query's results intact.
	/// </summary>
	private int reachabilityQuery1;

	private int reachabilityQuery2;

	private int reachabilityIsland1;

	private int reachabilityIsland2;

	public float queryDist;

	public bool queryOpen;

	/// <summary>
	/// query, queryOpen and queryDist are written only by QueryOpen and QueryClose here, and zeroed
	/// by Reset.
	/// </summary>
	public int query;

	/// <summary>
	/// Even counter reads or writes slot 2, odd reads or writes slot 1; a lastReachabilityQuery of
	/// 7 uses reachabilityQuery1.
	/// </summary>
	public int lastReachabilityQuery
	{
		get
		{
			if (Manager<PathingManager>.Instance.lastReachabilityQuery % 2 == 0)
			{
				return reachabilityQuery2;
			}
			return reachabilityQuery1;
		}
		set
		{
			if (Manager<PathingManager>.Instance.lastReachabilityQuery % 2 == 0)
			{
				reachabilityQuery2 = value;
			}
			else
			{
				reachabilityQuery1 = value;
			}
		}
	}

	public int activeReachabilityQuery
	{
		get
		{
			if (Manager<PathingManager>.Instance.activeReachabilityQuery % 2 == 0)
			{
				return reachabilityQuery2;
			}
			return reachabilityQuery1;
		}
		set
		{
			if (Manager<PathingManager>.Instance.activeReachabilityQuery % 2 == 0)
			{
				reachabilityQuery2 = value;
			}
			else
			{
				reachabilityQuery1 = value;
			}
		}
	}

	public int lastReachabilityIsland
	{
		get
		{
			if (Manager<PathingManager>.Instance.lastReachabilityQuery % 2 == 0)
			{
				return reachabilityIsland2;
			}
			return reachabilityIsland1;
		}
		set
		{
			if (Manager<PathingManager>.Instance.lastReachabilityQuery % 2 == 0)
			{
				reachabilityIsland2 = value;
			}
			else
			{
				reachabilityIsland1 = value;
			}
		}
	}

	public int activeReachabilityIsland
	{
		get
		{
			if (Manager<PathingManager>.Instance.activeReachabilityQuery % 2 == 0)
			{
				return reachabilityIsland2;
			}
			return reachabilityIsland1;
		}
		set
		{
			if (Manager<PathingManager>.Instance.activeReachabilityQuery % 2 == 0)
			{
				reachabilityIsland2 = value;
			}
			else
			{
				reachabilityIsland1 = value;
			}
		}
	}

	/// <summary>
	/// Stamps go to 0 and islands to -1, lists to null; tile and blocked are left as they are.
	/// </summary>
	public void Reset()
	{
		query = 0;
		queryOpen = false;
		queryDist = 0f;
		reachabilityQuery1 = 0;
		reachabilityQuery2 = 0;
		reachabilityIsland1 = -1;
		reachabilityIsland2 = -1;
		ramp = 0;
		highCorners = 0;
		blockedCorners = 0;
		walkableTerrain = false;
		blockers = null;
		links = null;
		props = null;
		floorProps = null;
		qtrProps = null;
		observers = null;
	}

	/// <summary>
	/// Blocked if any bit of corner is in blockedCorners; High only if every bit is in highCorners.
	/// With highCorners = 1, CornerHigh(1) is High but CornerHigh(3) is Low.
	/// </summary>
	public Corner CornerHigh(byte corner)
	{
		if ((blockedCorners & corner) != 0)
		{
			return Corner.Blocked;
		}
		if ((highCorners & corner) == corner)
		{
			return Corner.High;
		}
		return Corner.Low;
	}

	/// <summary>
	/// Blocked never connects, not even to another Blocked corner.
	/// </summary>
	public static bool CanTraverse(Corner a, Corner b)
	{
		return a == b && a != Corner.Blocked;
	}

	/// <summary>
	/// Lines up a lower cell with the upper level, where a High corner below meets a Low corner
	/// above; Blocked stays Blocked.
	/// </summary>
	public static Corner Flip(Corner corner)
	{
		return corner switch
		{
			Corner.Low => Corner.High, 
			Corner.High => Corner.Low, 
			_ => Corner.Blocked, 
		};
	}

	/// <summary>
	/// First floor prop that blocks a StepYNeg step at this tile; null when there is none or
	/// floorProps is null.
	/// </summary>
	public PropActor FloorProp(Actor actor, BlockingQuery query)
	{
		if (floorProps != null)
		{
			foreach (PropActor floorProp in floorProps)
			{
				if (floorProp.IsBlocking(actor, query, tile, TilePos.StepYNeg).blocked)
				{
					return floorProp;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// delta is the move into this cell, so tile - delta, held at this cell's level, is the
	/// neighbour being left. Checks run in order: this ramp-down cell against its lower cell; a
	/// ramp-down neighbour; a floor prop above a slope; then same-level corners. The first failure
	/// returns.
	/// </summary>
	private BlockingResult IsEdgeBlocked(Actor actor, BlockingQuery query, TilePos delta)
	{
		TilePos tilePos = tile - delta;
		tilePos.y = tile.y;
		TileIndex index = (TileIndex)tilePos;
		ref NavigationCell reference = ref Manager<PathingManager>.Instance.cells[(int)index];
		PropActor propActor = FloorProp(actor, query);
		PropActor propActor2 = reference.FloorProp(actor, query);
		// With no floor prop here, the actor ends up on the cell below (reference2), so its edge
		// corners are matched against the neighbour side.
		if (propActor == null && ramp == 128)
		{
			TilePos tilePos2 = tile;
			tilePos2.y--;
			TileIndex index2 = (TileIndex)tilePos2;
			ref NavigationCell reference2 = ref Manager<PathingManager>.Instance.cells[(int)index2];
			// The neighbour has a floor: both lower corners on the shared edge must be High to
			// reach it.
			if (propActor2 != null)
			{
				if (delta.x > 0)
				{
					if (reference2.CornerHigh(4) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
					if (reference2.CornerHigh(64) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.x < 0)
				{
					if (reference2.CornerHigh(1) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
					if (reference2.CornerHigh(16) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
				}
				if (delta.z > 0)
				{
					if (reference2.CornerHigh(32) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
					if (reference2.CornerHigh(128) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.z < 0)
				{
					if (reference2.CornerHigh(2) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
					if (reference2.CornerHigh(8) != Corner.High)
					{
						return BlockingResult.Blocked;
					}
				}
			}
			else if (reference.ramp == 128)
			{
				TilePos tilePos3 = tilePos;
				tilePos3.y--;
				TileIndex index3 = (TileIndex)tilePos3;
				ref NavigationCell reference3 = ref Manager<PathingManager>.Instance.cells[(int)index3];
				if (delta.x > 0)
				{
					if (!CanTraverse(reference2.CornerHigh(4), reference3.CornerHigh(1)))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(64), reference3.CornerHigh(16)))
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.x < 0)
				{
					if (!CanTraverse(reference2.CornerHigh(1), reference3.CornerHigh(4)))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(16), reference3.CornerHigh(64)))
					{
						return BlockingResult.Blocked;
					}
				}
				if (delta.z > 0)
				{
					if (!CanTraverse(reference2.CornerHigh(32), reference3.CornerHigh(2)))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(128), reference3.CornerHigh(8)))
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.z < 0)
				{
					if (!CanTraverse(reference2.CornerHigh(2), reference3.CornerHigh(32)))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(8), reference3.CornerHigh(128)))
					{
						return BlockingResult.Blocked;
					}
				}
			}
			else
			{
				if (delta.x > 0)
				{
					if (!CanTraverse(reference2.CornerHigh(4), Flip(reference.CornerHigh(1))))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(64), Flip(reference.CornerHigh(16))))
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.x < 0)
				{
					if (!CanTraverse(reference2.CornerHigh(1), Flip(reference.CornerHigh(4))))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(16), Flip(reference.CornerHigh(64))))
					{
						return BlockingResult.Blocked;
					}
				}
				if (delta.z > 0)
				{
					if (!CanTraverse(reference2.CornerHigh(32), Flip(reference.CornerHigh(2))))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(128), Flip(reference.CornerHigh(8))))
					{
						return BlockingResult.Blocked;
					}
				}
				else if (delta.z < 0)
				{
					if (!CanTraverse(reference2.CornerHigh(2), Flip(reference.CornerHigh(32))))
					{
						return BlockingResult.Blocked;
					}
					if (!CanTraverse(reference2.CornerHigh(8), Flip(reference.CornerHigh(128))))
					{
						return BlockingResult.Blocked;
					}
				}
			}
		}
		// The neighbour is a floorless ramp-down, so the move starts on the cell under it
		// (reference4). That cell must not be a ridge and must have the ramp bit for the travel
		// direction, e.g. RampPosX for delta.x > 0. Otherwise the result is blocked but flagged
		// open and carries this cell's floor prop, which may be null.
		if ((propActor != null || ramp == 0) && propActor2 == null && reference.ramp == 128)
		{
			TilePos tilePos4 = tilePos;
			tilePos4.y--;
			TileIndex index4 = (TileIndex)tilePos4;
			ref NavigationCell reference4 = ref Manager<PathingManager>.Instance.cells[(int)index4];
			if ((reference4.ramp & 0x10) == 16)
			{
				return new BlockingResult(blocked: true, open: true, propActor);
			}
			if (delta.x > 0)
			{
				if ((reference4.ramp & 1) == 0)
				{
					return new BlockingResult(blocked: true, open: true, propActor);
				}
			}
			else if (delta.x < 0 && (reference4.ramp & 2) == 0)
			{
				return new BlockingResult(blocked: true, open: true, propActor);
			}
			if (delta.z > 0)
			{
				if ((reference4.ramp & 4) == 0)
				{
					return new BlockingResult(blocked: true, open: true, propActor);
				}
			}
			else if (delta.z < 0 && (reference4.ramp & 8) == 0)
			{
				return new BlockingResult(blocked: true, open: true, propActor);
			}
		}
		// Except for Outlines queries, a sloped cell with a floor prop in the cell above is
		// blocked, returning that prop.
		if (query != BlockingQuery.Outlines && (ramp & 0xFFFFFF7F) != 0)
		{
			TilePos tilePos5 = tile;
			tilePos5.y++;
			TileIndex index5 = (TileIndex)tilePos5;
			if (Manager<PathingManager>.Instance.cells[(int)index5].FloorProp(actor, query) is PropActor propActor3)
			{
				return new BlockingResult(blocked: true, open: true, propActor3);
			}
		}
		// Local functions inside a struct cannot capture this, so CheckQtrTiles works on this
		// copy.
		NavigationCell self = this;
		// The corner pairs on the shared edge must match. The second pair is checked only when the
		// first matches. A mismatch blocks unless a prop here supplies its own result.
		if (delta.x > 0)
		{
			if (!CanTraverse(CornerHigh(4), reference.CornerHigh(1)))
			{
				BlockingResult result = CheckQtrTiles(tile);
				if (result.blocked)
				{
					return result;
				}
			}
			else if (!CanTraverse(CornerHigh(64), reference.CornerHigh(16)))
			{
				BlockingResult result2 = CheckQtrTiles(tile);
				if (result2.blocked)
				{
					return result2;
				}
			}
		}
		else if (delta.x < 0)
		{
			if (!CanTraverse(CornerHigh(1), reference.CornerHigh(4)))
			{
				BlockingResult result3 = CheckQtrTiles(tile);
				if (result3.blocked)
				{
					return result3;
				}
			}
			else if (!CanTraverse(CornerHigh(16), reference.CornerHigh(64)))
			{
				BlockingResult result4 = CheckQtrTiles(tile);
				if (result4.blocked)
				{
					return result4;
				}
			}
		}
		if (delta.z > 0)
		{
			if (!CanTraverse(CornerHigh(32), reference.CornerHigh(2)))
			{
				BlockingResult result5 = CheckQtrTiles(tile);
				if (result5.blocked)
				{
					return result5;
				}
			}
			else if (!CanTraverse(CornerHigh(128), reference.CornerHigh(8)))
			{
				BlockingResult result6 = CheckQtrTiles(tile);
				if (result6.blocked)
				{
					return result6;
				}
			}
		}
		else if (delta.z < 0)
		{
			if (!CanTraverse(CornerHigh(2), reference.CornerHigh(32)))
			{
				BlockingResult result7 = CheckQtrTiles(tile);
				if (result7.blocked)
				{
					return result7;
				}
			}
			else if (!CanTraverse(CornerHigh(8), reference.CornerHigh(128)))
			{
				BlockingResult result8 = CheckQtrTiles(tile);
				if (result8.blocked)
				{
					return result8;
				}
			}
		}
		return BlockingResult.Clear;
		// Asks the first blocking prop found by Prop (props, floors, then ramp-down cells below)
		// for its result; with no prop the corner mismatch blocks.
		BlockingResult CheckQtrTiles(TilePos tile)
		{
			Actor actor2 = self.Prop(actor, query, tile, delta);
			if (actor2 != null)
			{
				return actor2.IsBlocking(actor, query, tile, delta);
			}
			return BlockingResult.Blocked;
		}
	}

	public void AddLink(NavigationCellLink link)
	{
		if (links == null)
		{
			links = new List<NavigationCellLink>();
		}
		links.Add(link);
	}

	public void RemoveLink(NavigationCellLink link)
	{
		if (links != null)
		{
			links.Remove(link);
			if (links.Count == 0)
			{
				links = null;
			}
		}
	}

	/// <summary>
	/// Adds PosY when the step's X or Z direction matches a ramp bit: PosX on ramp 1 gives PosX |
	/// PosY. PosX is tested before NegX and PosZ before NegZ.
	/// </summary>
	public StepDirection FollowRamp(StepDirection step)
	{
		if ((step & StepDirection.PosX) == StepDirection.PosX)
		{
			if ((ramp & 1) == 1)
			{
				step |= StepDirection.PosY;
			}
		}
		else if ((step & StepDirection.NegX) == StepDirection.NegX && (ramp & 2) == 2)
		{
			step |= StepDirection.PosY;
		}
		if ((step & StepDirection.PosZ) == StepDirection.PosZ)
		{
			if ((ramp & 4) == 4)
			{
				step |= StepDirection.PosY;
			}
		}
		else if ((step & StepDirection.NegZ) == StepDirection.NegZ && (ramp & 8) == 8)
		{
			step |= StepDirection.PosY;
		}
		return step;
	}

	public BlockingResult IsBlocked(Actor actor, BlockingQuery query, TilePos from, TilePos delta, bool checkEdges = true)
	{
		BlockingResult blockingResult = BlockingResult.Clear;
		// Edges are only checked when entering from another tile, with checkEdges set and a Logic,
		// Movement or Outlines query.
		if (from != tile && checkEdges && (query == BlockingQuery.Logic || query == BlockingQuery.Movement || query == BlockingQuery.Outlines))
		{
			// A diagonal move checks the X edge, the Z edge, then the full diagonal delta.
			if (delta.x != 0)
			{
				TilePos delta2 = delta;
				delta2.y = 0;
				delta2.z = 0;
				BlockingResult blockingResult2 = IsEdgeBlocked(actor, query, delta2);
				if (blockingResult2.blocked)
				{
					return blockingResult2;
				}
			}
			if (delta.z != 0)
			{
				TilePos delta3 = delta;
				delta3.x = 0;
				delta3.y = 0;
				BlockingResult blockingResult3 = IsEdgeBlocked(actor, query, delta3);
				if (blockingResult3.blocked)
				{
					return blockingResult3;
				}
				if (delta.x != 0)
				{
					BlockingResult blockingResult4 = IsEdgeBlocked(actor, query, delta);
					if (blockingResult4.blocked)
					{
						return blockingResult4;
					}
				}
			}
		}
		if (actor != null && actor.allowedZone != null && !actor.allowedZone.tiles.Contains(tile))
		{
			return BlockingResult.Blocked;
		}
		if (Manager<WaterManager>.Instance.WaterAt((TileIndex)tile))
		{
			return BlockingResult.Blocked;
		}
		if (blocked > 0)
		{
			if (blocked > blockers.Count)
			{
				return BlockingResult.Blocked;
			}
			foreach (Actor blocker in blockers)
			{
				// Results are ORed so flags from non-blocking blockers reach the caller; the first
				// blocked result ends the search.
				blockingResult |= blocker.IsBlocking(actor, query, from, delta);
				if (blockingResult.blocked)
				{
					return blockingResult;
				}
			}
		}
		// A ramp-down cell with no floor prop puts the actor on the cell below, so zone, water and
		// blockers are checked there with the same from and delta.
		if ((ramp & 0x80) == 128 && FloorProp(actor, query) == null)
		{
			TileIndex index = (TileIndex)(tile + TilePos.StepYNeg);
			if (actor != null && actor.allowedZone != null && !actor.allowedZone.tiles.Contains((TilePos)index))
			{
				return BlockingResult.Blocked;
			}
			if (Manager<WaterManager>.Instance.WaterAt(index))
			{
				return BlockingResult.Blocked;
			}
			ref NavigationCell reference = ref Manager<PathingManager>.Instance.cells[(int)index];
			if (reference.blocked > 0)
			{
				if (reference.blocked > reference.blockers.Count)
				{
					return BlockingResult.Blocked;
				}
				foreach (Actor blocker2 in reference.blockers)
				{
					blockingResult |= blocker2.IsBlocking(actor, query, from, delta);
					if (blockingResult.blocked)
					{
						return blockingResult;
					}
				}
			}
		}
		return blockingResult;
	}

	/// <summary>
	/// Searches props, then floorProps, then cells below while this cell is a ramp-down.
	/// </summary>
	public PropActor Prop(Actor actor, BlockingQuery query, TilePos from, TilePos delta, bool includeProps = true, bool includeFloors = true, bool includeRampDown = true)
	{
		if (includeProps && props != null)
		{
			foreach (PropActor prop in props)
			{
				if (prop.IsBlocking(actor, query, from, delta).blocked)
				{
					return prop;
				}
			}
		}
		if (includeFloors && floorProps != null)
		{
			foreach (PropActor floorProp in floorProps)
			{
				if (floorProp.IsBlocking(actor, query, from, delta).blocked)
				{
					return floorProp;
				}
			}
		}
		// The recursive call leaves includeRampDown at its default true, so it follows a chain of
		// ramp-down cells downward; tile.y > -33 ends it, so a cell at y = -33 does not look at
		// -34.
		if (includeRampDown && (ramp & 0x80) == 128 && tile.y > -33)
		{
			TileIndex index = (TileIndex)(tile + TilePos.StepYNeg);
			return Manager<PathingManager>.Instance.cells[(int)index].Prop(actor, query, from + TilePos.StepYNeg, delta, includeProps, includeFloors);
		}
		return null;
	}

	public void QueryOpen(int query, float dist)
	{
		this.query = query;
		queryOpen = true;
		queryDist = dist;
	}

	public void QueryClose()
	{
		queryOpen = false;
	}

	/// <summary>
	/// Water here fails at once. A prop that blocks a downward step stands in for terrain; without
	/// one, the cell below must be dry and walkableTerrain must be set. A sloped cell with a floor
	/// prop above is not walkable.
	/// </summary>
	public bool IsWalkable(Actor actor, BlockingQuery query = BlockingQuery.Movement)
	{
		if (Manager<WaterManager>.Instance.WaterAt((TileIndex)tile))
		{
			return false;
		}
		if (Prop(actor, query, tile, TilePos.StepYNeg) == null)
		{
			TilePos tilePos = tile;
			tilePos.y--;
			if (Manager<WaterManager>.Instance.WaterAt((TileIndex)tilePos))
			{
				return false;
			}
			if (!walkableTerrain)
			{
				return false;
			}
		}
		if ((ramp & 0xFFFFFF7F) != 0)
		{
			TilePos tilePos2 = tile;
			tilePos2.y++;
			TileIndex index = (TileIndex)tilePos2;
			if (Manager<PathingManager>.Instance.cells[(int)index].FloorProp(actor, query) != null)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// True when the slot for the last query holds another stamp, e.g. stamp 0 after Reset against
	/// a counter of 5.
	/// </summary>
	public bool IsUnreachable()
	{
		return lastReachabilityQuery != Manager<PathingManager>.Instance.lastReachabilityQuery;
	}
}

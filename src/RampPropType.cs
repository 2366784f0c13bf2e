/*
 * These placement and overhang rules for ramp types are built on the per-yaw Entry and Exit
 * descriptors, where ExitDescriptor always names the side opposite EntryDescriptor. CanOverhang
 * and CanPlace compare a neighbouring ramp's descriptors against the side that faces the tile
 * being tested. CanOverhang scans all placed, started or completed props for walls, doors, ramps
 * and floors around the tile. CanPlace looks for support from terrain, a floor, a wall, or a
 * connecting floor or stair on the entry or exit side.
 */
using System;
using UnityEngine;

public class RampPropType : TilePropType
{

	public RampPropType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// Only the four right-angle yaws map to a side. Any other value returns null, which makes
	/// every descriptor comparison in CanOverhang and CanPlace fail.
	/// </summary>
	public virtual String EntryDescriptor(int yaw)
	{
		switch(yaw)
		{
			case 0: return "zpos";
			case 90: return "xpos";
			case 180: return "zneg";
			case 270: return "xneg";
		}
		return null;
	}

	/// <summary>
	/// The result is the side opposite EntryDescriptor for the same yaw; for example, yaw 90 enters
	/// at "xpos" and exits at "xneg".
	/// </summary>
	public virtual String ExitDescriptor(int yaw)
	{
		switch(yaw)
		{
			case 0: return "zneg";
			case 90: return "xneg";
			case 180: return "zpos";
			case 270: return "xpos";
		}
		return null;
	}

	public override bool CanOverhang(TilePos tile)
	{
		// Any roof on the tile, in any state or yaw, rules out overhang before the neighbour scan.
		if(Manager<PropManager>.Instance.PropCategoryPresent(tile, "Oct.Props.Categories.Roofs", PropState.PlacedStartedOrCompleted, PropYaw.Any))
			return false;

		// These offsets cover the four horizontal neighbours at the tile's own level, one level
		// below and one level above.
		TilePos testZPos = tile + TilePos.StepZPos;
		TilePos testZNeg = tile + TilePos.StepZNeg;
		TilePos testXPos = tile + TilePos.StepXPos;
		TilePos testXNeg = tile + TilePos.StepXNeg;
		TilePos testBelow = tile + TilePos.StepYNeg;
		TilePos testBelowZPos = testBelow + TilePos.StepZPos;
		TilePos testBelowZNeg = testBelow + TilePos.StepZNeg;
		TilePos testBelowXPos = testBelow + TilePos.StepXPos;
		TilePos testBelowXNeg = testBelow + TilePos.StepXNeg;
		TilePos testAbove = tile + TilePos.StepYPos;
		TilePos testAboveZPos = testAbove + TilePos.StepZPos;
		TilePos testAboveZNeg = testAbove + TilePos.StepZNeg;
		TilePos testAboveXPos = testAbove + TilePos.StepXPos;
		TilePos testAboveXNeg = testAbove + TilePos.StepXNeg;

		// The result is true as soon as one prop matches. A prop that falls in none of the three
		// branches, or matches none of the positions, is rejected.
		return Manager<PropManager>.Instance.PropByPred(prop =>
			{
				if(prop.type.IsChildOf("Oct.Props.Categories.Walls") || prop.type.IsChildOf("Oct.Props.Categories.Doors"))
				{
					// A short wall or door never supports overhang. A full one counts on the tile
					// itself, on the +X neighbour when its yaw is above 0, or on the +Z neighbour
					// when its yaw is 0.
					WallPropActor wallProp = prop as WallPropActor;
					if(wallProp != null && wallProp.IsShortWall())
						return false;
					if(prop.tilePos == tile)
						return true;
					if (prop.tilePos == testXPos)
					{
						if(prop.rot.iyaw > 0)
							return true;
					}

					if (prop.tilePos == testZPos)
					{
						if(prop.rot.iyaw == 0)
							return true;
					}
				}
				else if (prop.type is RampPropType)
				{
					RampPropType rampType = prop.type as RampPropType;

					// A ramp one level down counts when its exit side faces back toward this tile;
					// for example, a ramp at below+Z must exit at "zneg".
					if (prop.tilePos == testBelowZPos)
					{
						if (rampType.ExitDescriptor(prop.rot.iyaw)=="zneg")
							return true;
					}

					if (prop.tilePos == testBelowXPos)
					{
						if (rampType.ExitDescriptor(prop.rot.iyaw)=="xneg")
							return true;
					}

					if (prop.tilePos == testBelowZNeg)
					{
						if (rampType.ExitDescriptor(prop.rot.iyaw)=="zpos")
							return true;
					}

					if (prop.tilePos == testBelowXNeg)
					{
						if (rampType.ExitDescriptor(prop.rot.iyaw)=="xpos")
							return true;
					}


					// A ramp one level up counts when its entry side faces back toward the tile;
					// for example, a ramp at above-Z must enter at "zpos".
					if (prop.tilePos == testAboveZNeg)
					{
						if (rampType.EntryDescriptor(prop.rot.iyaw)=="zpos")
							return true;
					}

					if (prop.tilePos == testAboveXNeg)
					{
						
						if (rampType.EntryDescriptor(prop.rot.iyaw)=="xpos")
							return true;
					}

					if (prop.tilePos == testAboveZPos)
					{
						if (rampType.EntryDescriptor(prop.rot.iyaw)=="zneg")
							return true;
					}

					if (prop.tilePos == testAboveXPos)
					{
						if (rampType.EntryDescriptor(prop.rot.iyaw)=="xneg")
							return true;
					}
				}
				else if(prop.type.IsChildOf("Oct.Props.Categories.Floors"))
				{
					// Any floor on a horizontal neighbour, one level up or at the same level, is
					// enough.
					if(prop.tilePos == testAboveZPos)
						return true;
					if (prop.tilePos == testAboveZNeg)
						return true;
					if (prop.tilePos == testAboveXPos)
						return true;
					if (prop.tilePos == testAboveXNeg)
						return true;

					if(prop.tilePos == testZPos)
						return true;
					if (prop.tilePos == testZNeg)
						return true;
					if (prop.tilePos == testXPos)
						return true;
					if (prop.tilePos == testXNeg)
						return true;

				}
				return false;
			}, PropState.PlacedStartedOrCompleted) != null;
	}	

	public override bool CanPlace(TilePos tile, int yaw)
	{
		// The checks run in order and the first one that accepts wins. After the base check, the
		// only early rejection is a stair, in any state, on the tile below.
		if(!base.CanPlace(tile,yaw))
			return false;
		TilePos under = tile + TilePos.StepYNeg;

		if(Manager<PropManager>.Instance.PropCategoryAt(under, "Oct.Props.Categories.Stairs", PropState.All) != null)
			return false;

		// Terrain of type RampN or later under the tile accepts placement outright.
		TerrainTileType type = Manager<TerrainManager>.Instance.TileType(under);
		if(type >= TerrainTileType.RampN)
			return true;
		
		if(Manager<PropManager>.Instance.PropCategoryAt(tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
			return true;

		// For yaws 0 and 180, an X wall blocker at the tile or its +X neighbour counts. For yaws
		// 90 and 270, a Z wall blocker at the tile or its +Z neighbour counts. Only WallPropActor
		// blockers count.
		if(yaw == 0 || yaw == 180)
		{
			if(Manager<PathingManager>.Instance.GetXWallBlocker(tile) is WallPropActor)
				return true;

			if(Manager<PathingManager>.Instance.GetXWallBlocker(tile + TilePos.StepXPos) is WallPropActor)
				return true;
		}
		else if(yaw == 90 || yaw == 270)
		{
			if(Manager<PathingManager>.Instance.GetZWallBlocker(tile) is WallPropActor)
				return true;

			if(Manager<PathingManager>.Instance.GetZWallBlocker(tile + TilePos.StepZPos) is WallPropActor)
				return true;
		}
		
		// The eight blocks below cover each possible entry and exit side. On the entry side, the
		// neighbour at the same level must hold a floor, or a stair one level down whose exit
		// faces back. On the exit side, the neighbour one level up must hold a floor or a stair
		// whose entry faces back. For yaw 0 this means a floor at tile+Z, a stair at tile+Z-Y
		// exiting "zneg", or a floor or stair at tile-Z+Y entering "zpos".
		if(EntryDescriptor(yaw) == "zpos")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			// A stair that is not a RampPropActor casts to null and is skipped.
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZPos + TilePos.StepYNeg,"Oct.Props.Categories.Stairs",PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.ExitDescriptor(stairProp.rot.iyaw) == "zneg")
					return true;
			}
		}

		if(ExitDescriptor(yaw) == "zneg")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZNeg + TilePos.StepYPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZNeg + TilePos.StepYPos, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.EntryDescriptor(stairProp.rot.iyaw) == "zpos")
					return true;
			}
		}

		if(EntryDescriptor(yaw) == "xpos")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXPos + TilePos.StepYNeg, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.ExitDescriptor(stairProp.rot.iyaw) == "xneg")
					return true;
			}
		}

		if(ExitDescriptor(yaw) == "xneg")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXNeg + TilePos.StepYPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXNeg + TilePos.StepYPos, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.EntryDescriptor(stairProp.rot.iyaw) == "xpos")
					return true;
			}
		}

		
		if(EntryDescriptor(yaw) == "zneg")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZNeg, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZNeg + TilePos.StepYNeg, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.ExitDescriptor(stairProp.rot.iyaw) == "zpos")
					return true;
			}
		}

		if(ExitDescriptor(yaw) == "zpos")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZPos + TilePos.StepYPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepZPos + TilePos.StepYPos, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if(stairProp.rampType.EntryDescriptor(stairProp.rot.iyaw)=="zneg")
					return true;
			}
		}

		if(EntryDescriptor(yaw) == "xneg")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXNeg, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;

			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXNeg + TilePos.StepYNeg, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.ExitDescriptor(stairProp.rot.iyaw) == "xpos")
					return true;
			}
		}

		if(ExitDescriptor(yaw) == "xpos")
		{
			if (Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXPos + TilePos.StepYPos, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted) != null)
				return true;
			RampPropActor stairProp;
			stairProp = Manager<PropManager>.Instance.PropCategoryAt(tile + TilePos.StepXPos + TilePos.StepYPos, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted) as RampPropActor;
			if(stairProp != null)
			{
				if (stairProp.rampType.EntryDescriptor(stairProp.rot.iyaw) == "xneg")
					return true;
			}
		}

		// When no support is found, including for any yaw outside the four handled, placement is
		// refused.
		return false;
	}
}

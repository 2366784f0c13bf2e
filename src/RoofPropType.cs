
/// <summary>
/// These are the placement, overhang and neighbour-description rules for roof types. CanPlace
/// refuses tiles above a stair or above terrain of type RampN or later, which is the reverse of the
/// ramp rule. CanOverhang needs no stair below, plus support from a wall post at one of four corner
/// positions around the tile below, a full wall or door below, or a roof on an edge neighbour.
/// DirectionResolutionDescriptor describes one side for prefab resolution. It returns "wall" for a
/// full wall on that edge and "unresolved" for a neighbour roof that is manual or has prefab -1.
/// Otherwise it returns the neighbour prefab's descriptor for the side facing back, "roof" for
/// diagonal roofs, and "empty" when nothing matches.
/// </summary>
public class RoofPropType : TilePropType
{
	public RoofPropType(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	
	public override bool CanPlace(TilePos tile, int rot)
	{
		if(!base.CanPlace(tile,rot))
			return false;

        TilePos testBelow = tile + TilePos.StepYNeg;

		if(
			Manager<PropManager>.Instance.PropCategoryPresent(testBelow, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted, PropYaw.Any)
			)
			return false;

		TerrainTileType type = Manager<TerrainManager>.Instance.TileType(testBelow);
		if(type >= TerrainTileType.RampN)
			return false;
		
		return true;
	}

	public override bool CanOverhang(TilePos tile)
	{
		TilePos testBelow = tile + TilePos.StepYNeg;


		if(Manager<PropManager>.Instance.PropCategoryPresent(testBelow, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted, PropYaw.Any))
			return false;

		TilePos testBelowZPos = testBelow + TilePos.StepZPos;
		TilePos testBelowXPos = testBelow + TilePos.StepXPos;

		TilePos testZPos = tile + TilePos.StepZPos;
		TilePos testZNeg = tile + TilePos.StepZNeg;
		TilePos testXPos = tile + TilePos.StepXPos;
		TilePos testXNeg = tile + TilePos.StepXNeg;

		return Manager<PropManager>.Instance.PropByPred(prop =>
			{
				if(prop is WallPostPropActor)
				{
					WallPostPropActor postProp = prop as WallPostPropActor;
					// The positions checked are testBelow, below+X+Z, below+X and below+Z.
					if((TilePos)postProp.corner == testBelow)
						return true;
					if ((TilePos)postProp.corner == testBelowXPos + TilePos.StepZPos)
						return true;
					if ((TilePos)postProp.corner == testBelowXPos)
						return true;
					if ((TilePos)postProp.corner == testBelowZPos)
						return true;
				}
				else if(prop.type.IsChildOf("Oct.Props.Categories.Walls") || prop.type.IsChildOf("Oct.Props.Categories.Doors"))
				{
					WallPropActor wallProp = prop as WallPropActor;
					// Short walls and doors are rejected. A full one counts on the tile below, on
					// below+X when its yaw is above 0, or on below+Z when its yaw is 0, the same
					// rule the ramp overhang applies at its own level.
					if(wallProp != null && wallProp.IsShortWall())
						return false;
					if(prop.tilePos == testBelow)
						return true;
					if (prop.tilePos == testBelowXPos)
					{
						if(prop.rot.iyaw > 0)
							return true;
					}

					if (prop.tilePos == testBelowZPos)
					{
						if(prop.rot.iyaw == 0)
							return true;
					}
				}
				else if(prop.type.IsChildOf("Oct.Props.Categories.Roofs"))
				{
					// A roof on any of the four edge neighbours at the same level supports an
					// overhang.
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


	public override string DirectionResolutionDescriptor(PropActor actor, StepDirection dir)
	{
		TilePos td = (TilePos)dir;
		RoofPropActor roof = Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + td, "Oct.Props.Categories.Roofs", PropState.All, PropYaw.Any) as RoofPropActor;
		// A step with z 0 runs along X and uses the X-side descriptors, and one with x 0 runs
		// along Z. Anything else is a diagonal, which never checks walls.
		if(td.z == 0)
		{
			WallPropActor wallProp = Manager<PropManager>.Instance.WallAt(new WallPos(actor.tilePos,WallPos.TilePosDeltaToSlot((TilePos)dir)), WallTypes.All, PropState.All);
			if(wallProp != null && !wallProp.IsShortWall())
				return "wall";

			if(roof != null)
			{
				if(roof.prefab == -1)
					return "unresolved";
				if(roof.manual)
					return "unresolved";

				// The neighbour reports the side that faces back, so a step toward +X reads its
				// WorldNegXDescriptor and a step toward -X reads its WorldPosXDescriptor.
				if(td.x > 0)
					return roof.roofType.resolvablePrefabs[roof.prefab].WorldNegXDescriptor(roof.rot.iyaw);

				if(td.x < 0)
					return roof.roofType.resolvablePrefabs[roof.prefab].WorldPosXDescriptor(roof.rot.iyaw);
			}
		}
		else if(td.x == 0)
		{
			WallPropActor wallProp = Manager<PropManager>.Instance.WallAt(new WallPos(actor.tilePos, WallPos.TilePosDeltaToSlot((TilePos)dir)), WallTypes.All, PropState.All);
			if(wallProp != null && !wallProp.IsShortWall())
				return "wall";

			if(roof != null)
			{
				if(roof.prefab == -1)
					return "unresolved";
				if(roof.manual)
					return "unresolved";

				if(td.z > 0)
					return roof.roofType.resolvablePrefabs[roof.prefab].WorldNegZDescriptor(roof.rot.iyaw);

				if(td.z < 0)
					return roof.roofType.resolvablePrefabs[roof.prefab].WorldPosZDescriptor(roof.rot.iyaw);
			}
		}
		else
		{
			if (roof != null)
			{
				if (roof.prefab == -1)
					return "unresolved";
				if (roof.manual)
					return "unresolved";

				return "roof";
			}
		}

		return "empty";
	}
}

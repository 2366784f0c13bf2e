/*
 * Wall prop type that prepares its post accents, builds icon previews with posts at both ends, and
 * picks resolution descriptors from the wall's surroundings. ResolutionDescriptor looks at the two
 * tiles either side of the wall's edge and returns the first match among terrain, a wall
 * attachment or a building boundary. DirectionResolutionDescriptor marks only the face pointing
 * away from a building.
 */
using UnityEngine;

public class WallPropType : PropType {

    /// <summary>
    /// Does this wall occupy the bottom half of the wall as a floor surface (as well as being tall on its own)?
    /// </summary>
    public bool shortWall { get; private set; }

    /// <summary>
    /// Accent that's put on the point in between two wall actors
    /// </summary>
    public PropAccentType postAccent { get; private set; }

    /// <summary>
    /// Accent that's put at the corner of a wall
    /// </summary>
    public PropAccentType cornerPostAccent { get; private set; }

    public WallPropType(OctDatGlobalInitializer initializer) : base(initializer) {
        
    }

    public override void Setup() {
        base.Setup();
        
        // The setup flag is stored on the accent type itself, so an accent shared by several wall
        // types is prepared only by the first Setup that reaches it.
        if (this.postAccent != null && !postAccent.setup) {
            postAccent.setup = true;
            this.SetupPrefab(postAccent.prefab, false);
        }
        if (this.cornerPostAccent != null && !cornerPostAccent.setup) {
            cornerPostAccent.setup = true;
            this.SetupPrefab(cornerPostAccent.prefab, false);
        }
    }

    public override PropBehavior InstantiateIconPreview() {
        var prop = base.InstantiateIconPreview();
        if (postAccent != null) {
            // Put a post on either side of the wall in the icon preview
            var postLeft = (Component)OctBehavior.InstantiatePrefab<PropAccentBehavior>(postAccent.prefab);
            // Positions are set in world space at x -0.5 and 0.5, and SetParent with true keeps
            // those world positions under the preview.
            postLeft.transform.position = new Vector3(-0.5f, 0);
            postLeft.transform.SetParent(prop.transform, true);
            var postRight = (Component)OctBehavior.InstantiatePrefab<PropAccentBehavior>(postAccent.prefab);
            postRight.transform.position = new Vector3(0.5f, 0);
            postRight.transform.SetParent(prop.transform, true);
        }
        return prop;
    }

    public override string ResolutionDescriptor(PropActor actor) {
        // Checks run in a fixed order and the first hit wins: terrain on the near or far tile,
        // then an attachment on either face, then a building on exactly one side; otherwise null.
        // E.g. an X-edge wall with no matching terrain or attachments, a building at tile-X and
        // none at its tile, gives "buildingExterior".
        if (WallPropActor.OnX(actor.rot.iyaw)) {
            //on X
            var onTerrainNear = Manager<TerrainManager>.Instance.TileType(actor.tilePos);
            // The wall's own tile is tested against this set; the tile at -X is tested against its
            // own set below.
            if (onTerrainNear == TerrainTileType.Full || onTerrainNear == TerrainTileType.RampW || onTerrainNear == TerrainTileType.NookNE || onTerrainNear == TerrainTileType.NookSE) {
                return "terrain";
            }
            var onTerrainFar = Manager<TerrainManager>.Instance.TileType(actor.tilePos + TilePos.StepXNeg);
            if (onTerrainFar == TerrainTileType.Full || onTerrainFar == TerrainTileType.RampE || onTerrainFar == TerrainTileType.NookNW || onTerrainFar == TerrainTileType.NookSW) {
                return "terrain";
            }
            // PropState.All counts attachments in any state, unlike the PlacedStartedOrCompleted
            // filter used when a wall is removed.
            var overExteriorAttachmentNear = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(actor.tilePos, WallPos.WallSlot.NegX), PropState.All, null);
            if (overExteriorAttachmentNear != null) {
                return "wallAttachment";
            }
            var overExteriorAttachmentFar = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(actor.tilePos + TilePos.StepXNeg, WallPos.WallSlot.PosX), PropState.All, null);
            if (overExteriorAttachmentFar != null) {
                return "wallAttachment";
            }
            var blockingBuildingNear = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos + TilePos.StepXNeg);
            var blockingBuildingFar = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos);
            // Both tiles in buildings, or neither, gives no building descriptor.
            if (blockingBuildingNear == null && blockingBuildingFar != null) return "buildingExterior";
            else if (blockingBuildingNear != null && blockingBuildingFar == null) return "buildingExterior";
        } else {
            //on Z
            var onTerrainNear = Manager<TerrainManager>.Instance.TileType(actor.tilePos);
            if (onTerrainNear == TerrainTileType.Full || onTerrainNear == TerrainTileType.RampS || onTerrainNear == TerrainTileType.NookNE || onTerrainNear == TerrainTileType.NookNW) {
                return "terrain";
            }
            var onTerrainFar = Manager<TerrainManager>.Instance.TileType(actor.tilePos + TilePos.StepZNeg);
            if (onTerrainFar == TerrainTileType.Full || onTerrainFar == TerrainTileType.RampN || onTerrainFar == TerrainTileType.NookNE || onTerrainFar == TerrainTileType.NookNW) {
                return "terrain";
            }
            var overExteriorAttachmentNear = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(actor.tilePos, WallPos.WallSlot.NegZ), PropState.All, null);
            if (overExteriorAttachmentNear != null) {
                return "wallAttachment";
            }
            var overExteriorAttachmentFar = Manager<PropManager>.Instance.WallAttachmentAt(new WallPos(actor.tilePos + TilePos.StepZNeg, WallPos.WallSlot.PosZ), PropState.All, null);
            if (overExteriorAttachmentFar != null) {
                return "wallAttachment";
            }
            var blockingBuildingNear = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos + TilePos.StepZNeg);
            var blockingBuildingFar = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos);
            
            if (blockingBuildingNear == null && blockingBuildingFar != null) return "buildingExterior";
            else if (blockingBuildingNear != null && blockingBuildingFar == null) return "buildingExterior";
        }
        // Null means none of the surroundings matched.
        return null;
    }

    /// <summary>
    /// For an X-edge wall, PosX gets "buildingExterior" when only tile-X is in a building, and NegX
    /// when only the wall's own tile is; the Z branch does the same with PosZ and NegZ. So the face
    /// named by dir is the one turned away from the building, and any other direction returns null.
    /// </summary>
    public override string DirectionResolutionDescriptor(PropActor actor, StepDirection dir) {
        if (WallPropActor.OnX(actor.rot.iyaw)) {
            //on X
            var blockingBuildingFar = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos + TilePos.StepXNeg);
            if (dir == StepDirection.PosX) {
                if (blockingBuildingFar != null && Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos) == null) {
                    return "buildingExterior";
                }
                
            }
            else if (dir == StepDirection.NegX) {
                if (blockingBuildingFar == null && Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos) != null) {
                    return "buildingExterior";
                }
            }
        } else {
            //on Z
            var blockingBuildingFar = Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos + TilePos.StepZNeg);
            if (dir == StepDirection.PosZ) {
                if (blockingBuildingFar != null && Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos) == null) {
                    return "buildingExterior";
                }
                
            } else if (dir == StepDirection.NegZ) {
                if (blockingBuildingFar == null && Manager<BuildingManager>.Instance.GetBuildingAt(actor.tilePos) != null) {
                    return "buildingExterior";
                }
            }
        }
        return null;
    }

}

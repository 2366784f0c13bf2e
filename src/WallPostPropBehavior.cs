/*
 * Sets the terrain-stretch shader values for a wall post from the terrain around its corner.
 */
using UnityEngine;

public class WallPostPropBehavior : PropBehavior {
    public override void SetInstancedMatProperties(UnityEngine.Component comp, MaterialPropertyBlock properties, PropType type = null) {
        base.SetInstancedMatProperties(comp, properties, type);
        if (this.prop != null) {
            properties.SetFloat("_TerrainStretchLevel", prop.tilePos.y);
            bool useTerrainClipOverride = false;
            bool useTerrainClipCapped = false;
            // Counts how many of the four tiles around the corner (its own tile, -X, -Z and -X-Z)
            // have a terrain type from the set checked for that position.
            int numRamp = 0;
            var t = Manager<TerrainManager>.Instance.TileType(prop.tilePos);
            if (t == TerrainTileType.Full || t == TerrainTileType.RampW || t == TerrainTileType.NookNE || t == TerrainTileType.NookSE) {
                numRamp++;
            }
            t = Manager<TerrainManager>.Instance.TileType(prop.tilePos + TilePos.StepXNeg);
            if (t == TerrainTileType.Full || t == TerrainTileType.RampE || t == TerrainTileType.NookNW || t == TerrainTileType.NookSW) {
                numRamp++;
            }
            t = Manager<TerrainManager>.Instance.TileType(prop.tilePos + TilePos.StepZNeg);
            if (t == TerrainTileType.Full || t == TerrainTileType.RampN || t == TerrainTileType.NookNE || t == TerrainTileType.NookNW) {
                numRamp++;
            }
            t = Manager<TerrainManager>.Instance.TileType(prop.tilePos + TilePos.StepXNeg + TilePos.StepZNeg);
            if (t == TerrainTileType.Full || t == TerrainTileType.RampE || t == TerrainTileType.NookNW || t == TerrainTileType.NookSW) {
                numRamp++;
            }

            // All four matching sets the capped flag, one to three sets the override flag, and
            // none leaves both at 0; e.g. two matching tiles give override 1, capped 0.
            if (numRamp == 4) {
                useTerrainClipCapped = true;
            }
            else if (numRamp > 0) {
                useTerrainClipOverride = true;     
            }

            // Both values are written on every call, so an earlier result on the block is
            // overwritten.
            properties.SetFloat("_TerrainStretchOverride", useTerrainClipOverride ? 1 : 0);
            properties.SetFloat("_TerrainStretchCapped", useTerrainClipCapped ? 1 : 0);
        }
    }
}

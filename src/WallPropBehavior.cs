/*
 * Sets the terrain-stretch shader values for a wall from the terrain on the two tiles either side
 * of its edge.
 */
using UnityEngine;

public class WallPropBehavior : PropBehavior {

    /// <summary>
    /// Null when the actor is not a WallPropActor, in which case no terrain values are written.
    /// </summary>
    public virtual WallPropActor wall => actor as WallPropActor;

    public override void SetInstancedMatProperties(UnityEngine.Component comp, MaterialPropertyBlock properties, PropType type = null) {
        base.SetInstancedMatProperties(comp, properties, type);
        if (this.wall != null) {
            properties.SetFloat("_TerrainStretchLevel", wall.tilePos.y);
            bool useTerrainClipOverride = false;
            bool useTerrainClipCapped = false;
            bool bothCutCornersNear = false;
            bool bothCutCornersFar = false;
            // Near is the wall's own tile; far is the tile at -X for X-edge walls or at -Z
            // otherwise, each tested against its own set of terrain types.
            if (WallPropActor.OnX(this.actor.rot.iyaw)) {
                var t = Manager<TerrainManager>.Instance.TileType(prop.tilePos);
                if (t == TerrainTileType.Full || t == TerrainTileType.RampW || t == TerrainTileType.NookNE || t == TerrainTileType.NookSE) {
                    bothCutCornersNear = true;
                }
                t = Manager<TerrainManager>.Instance.TileType(prop.tilePos + TilePos.StepXNeg);
                if (t == TerrainTileType.Full || t == TerrainTileType.RampE || t == TerrainTileType.NookNW || t == TerrainTileType.NookSW) {
                    bothCutCornersFar = true;
                }
            } else {
                var t = Manager<TerrainManager>.Instance.TileType(prop.tilePos);
                if (t == TerrainTileType.Full || t == TerrainTileType.RampS || t == TerrainTileType.NookNE || t == TerrainTileType.NookNW) {
                    bothCutCornersNear = true;
                }
                t = Manager<TerrainManager>.Instance.TileType(prop.tilePos + TilePos.StepZNeg);
                if (t == TerrainTileType.Full || t == TerrainTileType.RampN || t == TerrainTileType.NookNE || t == TerrainTileType.NookNW) {
                    bothCutCornersFar = true;
                }
            }
            // Both sides matching gives capped 1, exactly one gives override 1, and neither leaves
            // both 0; e.g. near Full with far unmatched gives override 1, capped 0.
            if (bothCutCornersNear) {
                if (bothCutCornersFar) {
                    useTerrainClipCapped = true;
                }
                else {
                    useTerrainClipOverride = true;
                }
            }else if (bothCutCornersFar) {
                useTerrainClipOverride = true;
            }

            // Both floats are written on every call, so an earlier result is replaced.
            properties.SetFloat("_TerrainStretchOverride", useTerrainClipOverride ? 1 : 0);
            properties.SetFloat("_TerrainStretchCapped", useTerrainClipCapped ? 1 : 0);
        }
    }
}

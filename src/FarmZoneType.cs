/*
 * Decides which tiles a farm zone may cover. A tile qualifies when its y is above -16 and it is
 * empty, and when the tile below is Full or of a type at or after RampN, with a substance named
 * Grass, Dirt or Tilled Soil.
 */
using UnityEngine;

public class FarmZoneType : ZoneType
{
    public FarmZoneType(OctDatGlobalInitializer initializer) :
        base(initializer)
    {
    }

    public override bool Compatible(TilePos tile)
    {
        if (tile.y <= -16)
            return false;

        TilePos soil = tile + TilePos.StepYNeg;
        if (Manager<TerrainManager>.Instance.TileType(tile) != TerrainTileType.Empty)
            return false;
        TerrainTileType tt = Manager<TerrainManager>.Instance.TileType(soil);
        if (tt != TerrainTileType.Full && tt < TerrainTileType.RampN)
            return false;
        string ts = Manager<TerrainManager>.Instance.TileSubstance(soil).name;
        if (ts != "Grass" && ts != "Dirt" && ts != "Tilled Soil")
            return false;

        return true;
    }
}

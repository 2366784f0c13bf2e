/*
 * FarmTileCommand variant that only sets the Farming skill and the "Retill Soil" label.
 */
using UnityEngine;

public class RetillSoilCommand : FarmTileCommand {
    public override string RelevantSkill()
    {
        return "Farming";
    }

    public RetillSoilCommand(Actor owner, FarmZone farm, TilePos tile) : base(owner, farm, tile) {}

    public RetillSoilCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override string ToString() {
        return "Retill Soil";
    }
}

/*
 * Registers farms and queues the ones marked dirty, ignoring repeats. Each Tick cleans at most one
 * queued farm, oldest first, then ticks every registered farm that is not still in the queue. A
 * farm therefore skips its Tick until its Clean has run, and the farm cleaned on a given call is
 * ticked in that same call.
 */
using System.Collections.Generic;
using UnityEngine;

public class FarmingManager : Manager<FarmingManager>
{
    [OctSaveIgnoreField]
    public TerrainSubstance tilledSoil;
    [OctSaveIgnoreField]
    public FoliageDecorationType farmingDecoration;

    private List<FarmZone> farms = new List<FarmZone>();
    private List<FarmZone> dirtyFarms = new List<FarmZone>();

    public void AddFarm(FarmZone farm)
    {
        farms.Add(farm);
    }


    public void RemoveFarm(FarmZone farm)
    {
        farms.Remove(farm);
    }


    public void MarkDirty(FarmZone farm)
    {
        if (!dirtyFarms.Contains(farm))
            dirtyFarms.Add(farm);
    }


    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (dirtyFarms.Count > 0)
        {
            dirtyFarms[0].Clean();
            dirtyFarms.RemoveAt(0);
        }

        foreach (FarmZone farm in farms)
        {
            if (!dirtyFarms.Contains(farm))
                farm.Tick(dt);
        }
    }
}

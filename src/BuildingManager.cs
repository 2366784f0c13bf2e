/*
 * Holds the building types and two dirty lists of buildings. MarkBuildingTypeDirty queues a
 * building, and Tick drains that queue front to back by calling UpdateType. In this class,
 * dirtyAppraisals is only added to, pruned and cleared. Initialisation registers two visibility
 * categories and the belongings gate, all of which refresh visibility, sorts the types by priority
 * and adds a debug specs tab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuildingManager : OutlineManager<BuildingManager>
{
    [field: OctSaveIgnoreField]
    public List<BuildingType> types { get; private set; } = new List<BuildingType>();

    /// <summary>
    /// Holds each building at most once; a building is removed when its outline actor is removed,
    /// so a removed building is not updated.
    /// </summary>
    List<BuildingActor> dirtyBuildingTypes = new List<BuildingActor>();

    public List<BuildingActor> dirtyAppraisals = new List<BuildingActor>();

    public void AddType(BuildingType type)
    {
        types.Add(type);
    }

    public void MarkBuildingTypeDirty(BuildingActor actor)
    {
        if (!dirtyBuildingTypes.Contains(actor))
            dirtyBuildingTypes.Add(actor);
    }

    public void MarkAppraisalDirty(BuildingActor building)
    {
        if (!dirtyAppraisals.Contains(building))
            dirtyAppraisals.Add(building);
    }

    public override void AddOutlineActor(OutlineActor actor)
    {
        base.AddOutlineActor(actor);

        var building = actor as BuildingActor;
        
        // Queues each new building for appraisal as it joins the outline set.
        dirtyAppraisals.Add(building);
    }

    public override void RemoveOutlineActor(OutlineActor actor)
    {
        var building = actor as BuildingActor;

        dirtyBuildingTypes.Remove(building);
        dirtyAppraisals.Remove(building);

        base.RemoveOutlineActor(actor);
    }

    public BuildingActor GetBuildingAt(TilePos tile)
    {
        return GetActorAt(tile) as BuildingActor;
    }

    public override void RoomUpdated(TilePos tilePos)
    {
        base.RoomUpdated(tilePos);

        var building = GetBuildingAt(tilePos);

        if (building != null)
            MarkAppraisalDirty(building);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        Manager<PropManager>.Instance.AddVisibileCategory("Buildings (Common)", false, delegate
        {
            RefreshVisible();
        });

        Manager<PropManager>.Instance.AddVisibileCategory("Buildings (Ownable)", true, delegate
        {
            RefreshVisible();
        });

        // Sorts by descending priority so UpdateType tries the highest-priority type first; types
        // added after this point are not re-sorted.
        types.Sort(delegate (BuildingType type1, BuildingType type2)
        {
            return type2.priority.CompareTo(type1.priority);
        });

        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Belongings", delegate (bool visible)
        {
            RefreshVisible();
        });

        var debugGroup = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Buildings", null);
        
        var specsTab = new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugGroup, null, "Specs", null);
        specsTab.AddActivatedCallback(delegate { ShowSpecificationsBrowser(null); });
    }

    public override void ResetGame()
    {
        base.ResetGame();

        dirtyAppraisals.Clear();
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // When the save records no build, the ownable category is switched to visible.
        if (Manager<OctSaveManager>.Instance.savedInBuild == null)
            Manager<PropManager>.Instance.SetVisibleManual("Buildings (Ownable)", true);
    }

    public void ShowSpecificationsBrowser(BuildingActor building)
    {
        var specs = new List<Specifications>();

        foreach (var type in types)
            specs.Add(type);

        Manager<BelongingsManager>.Instance.ShowSpecificationsBrowser("Building Specs", building, specs);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Empties the whole queue in one tick; entries added during UpdateType are handled in the
        // same loop.
        while (dirtyBuildingTypes.Count > 0)
        {
            dirtyBuildingTypes[0].UpdateType();
            dirtyBuildingTypes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Places the outline object 0.125 units up and sets its edge width to 0.175.
    /// </summary>
    public override OutlineBehavior InstanceBehavior(GameObject go)
    {
        go.transform.position = Vector3.up * 0.125f;
        
        var behavior = go.AddComponent<BuildingBehavior>();
        behavior.SetEdge(0.175f);
        
        return behavior;
    }
}

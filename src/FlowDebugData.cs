/*
 * Defines debug entries for the flow system, arranged as a tree of groups and runnable scripts.
 * Each instance registers itself with `FlowManager`, except the instances built for defaults.
 * After loading, groups set their children's `parent`, so `FlowManager` only builds the root
 * entries. Each root then builds its own subtree of tool entries.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class FlowDebugBase : OctDatGlobal
{
    public string name;
    public FlowDebugGroup parent;
    public TabToolEntry entry;

    public abstract void InitializeTools(TabToolEntry parentEntry);

    public FlowDebugBase(OctDatGlobalInitializer initializer) : base(initializer)
    {
        // Default instances stay out of `FlowManager.debugs`, so no tool entries are built for
        // them.
        if (!initializer.forDefaults)
        {
            Manager<FlowManager>.Instance.AddFlowDebug(this);
        }
    }
}

public class FlowDebugGroup : FlowDebugBase
{
    public List<FlowDebugBase> children = new List<FlowDebugBase>();

    public FlowDebugGroup(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void PostInit()
    {
        base.PostInit();

        // Setting `parent` here lets `FlowManager.Initialized` skip children and reach them only
        // through their group.
        foreach (FlowDebugBase debug in children)
        {
            debug.parent = this;
        }
    }

    public override void InitializeTools(TabToolEntry parentEntry)
    {
        entry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, parentEntry, null, name);

        foreach (FlowDebugBase child in children)
        {
            // Each child's entry hangs under this group's entry, which is why the group's `entry`
            // must exist first.
            child.InitializeTools(entry);
        }
    }
}

public class FlowDebugScript : FlowDebugBase
{
    public OctScript script;

    public void Execute()
    {
        OctScriptContext context = OctScriptContext.AllocateContext();
        // Tracing is switched on only for the time this script is scored and run.
        OctScript.SetTrace(true);
        float score = script.Score(context);

        // The script runs only when its score is positive. The context is freed in every case.
        if (score > 0)
        {
            script.Execute(context);
        }

        context.Free();
        OctScript.SetTrace(false);
    }

    public FlowDebugScript(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void InitializeTools(TabToolEntry parentEntry)
    {
        entry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, parentEntry, null, name);
        entry.SetModal(false);
        entry.AddActivatedCallback(Execute);
    }
}

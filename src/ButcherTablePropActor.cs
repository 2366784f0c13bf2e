/*
 * Makes a butcher table a workbench that opts out of the custom properties window.
 */
using UnityEngine;

public class ButcherTablePropActor : WorkbenchPropActor {
    public ButcherTablePropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction) { }

    public ButcherTablePropActor(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Returning false makes this table use the standard window where a workbench would use its
    /// own.
    /// </summary>
    public override bool UseCustomPropertiesWindow() {
        return false;
    }
}

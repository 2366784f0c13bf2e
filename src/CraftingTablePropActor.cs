/*
 * A workbench actor that adds no behaviour; both constructors pass straight through to
 * WorkbenchPropActor.
 */
using UnityEngine;

public class CraftingTablePropActor : WorkbenchPropActor {
    public CraftingTablePropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction) : base(type, prefab, pos, rot, faction)
    {
    }

    public CraftingTablePropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }
}

/*
 * Base rolled buff tied to an item and its definition; Apply, Remove, Abbreviation and SortKey are
 * no-ops that subclasses override.
 */
using UnityEngine;

public class InstancedItemBuff {

    public InstancedItem item { get; private set; }
    public InstancedItemBuffDefinition definition { get; private set; }

    public InstancedItemBuff(InstancedItem item, InstancedItemBuffDefinition definition)
    {
        this.item = item;
        this.definition = definition;
    }

    public InstancedItemBuff(OctSaveInitializer initializer) { }

    public virtual void Apply(Character character) { }
    public virtual void Remove(Character character) { }

    public virtual string Abbreviation() {
        return null;
    }
    public virtual float SortKey() { return 0; }
}

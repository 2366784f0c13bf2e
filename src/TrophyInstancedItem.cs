/*
 * Instanced item with no behavior of its own; both constructors only forward to InstancedItem.
 */
using UnityEngine;

public class TrophyInstancedItem : InstancedItem
{
    public TrophyInstancedItem(IItemType type, InstancedItemInitializer initializer) : base(type, initializer)
    {
    }

    public TrophyInstancedItem(OctSaveInitializer initializer) : base(initializer)
    {
        
    }
}

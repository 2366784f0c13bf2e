/*
 * Runs data-defined actions on an object. Execute wraps the virtual ExecuteInternal and logs any
 * exception so that it does not reach the caller. The subclass switches an InstancedItem to the
 * item type named in newType.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

public class OctDatScript
{
    protected virtual void ExecuteInternal(object obj)
    {

    }
    
    public void Execute(object obj)
    {
        try
        {
            ExecuteInternal(obj);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}

public class OctDatScriptChangeInstancedItemType : OctDatScript
{
    public string newType;

    protected override void ExecuteInternal(object obj)
    {
        base.ExecuteInternal(obj);
        // The target must be an InstancedItem. Any other object makes the cast throw, and Execute
        // logs that exception.
        InstancedItem instancedItem = (InstancedItem)obj;
        // The item is changed only when its current type name differs, so running the script twice
        // is harmless.
        if (instancedItem.type.definition.GetName() != newType)
        {
            instancedItem.ChangeType(Manager<ItemManager>.Instance.GetItemType(newType));
        }
    }
}

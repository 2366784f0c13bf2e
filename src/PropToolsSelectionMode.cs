/*
 * Base for prop selection modes. Each one registers itself by name with PropManager on
 * construction and implements Reset, Update and IsValid.
 */
using UnityEngine;

public abstract class PropToolsSelectionMode : IOctSaveIgnore
{
    public string name
    {
        get;
        private set;
    }

    public PropToolsSelectionMode(string name)
    {
        this.name = name;

        Manager<PropManager>.Instance.AddSelectionMode(this);
    }

    public abstract void Reset();
    public abstract void Update();
    public abstract bool IsValid();
}

/*
 * Holds the remains of a demolished prop. On Awake it records the demolition time and registers
 * every listed fragment with the PropManager, and on destroy it unregisters them. Prop lookup,
 * selection and build materials are all forwarded to the base behaviour, which must be given
 * through SetBaseBeh.
 */
using System.Collections.Generic;

public class DemolishedPropBehavior : PropBaseBehavior
{
    public PropType propType;

   private RayFire.RayfireRigid cachedRigid;
    public TimeStamp demolishedAt { get; private set; }
    
    public List<PropFragmentBehavior> fragments = new List<PropFragmentBehavior>();

    public void AddFragment(PropFragmentBehavior fragment)
    {
        fragments.Add(fragment);
    }

    /// <summary>
    /// Removing a fragment marks renderers dirty; adding one does not.
    /// </summary>
    public void RemoveFragment(PropFragmentBehavior fragment)
    {
        fragments.Remove(fragment);
        RenderersDirty();
    }

    public PropBaseBehavior baseBeh { get; private set; }

    public void SetBaseBeh(PropBaseBehavior parent)
    {
        baseBeh = parent;
    }

    /// <summary>
    /// The rigid is looked up once in the children and cached. A null result is searched for again
    /// on the next get.
    /// </summary>
    public RayFire.RayfireRigid rigid
    {
        get
        {
            if (cachedRigid == null)
            {
                cachedRigid = GetComponentInChildren<RayFire.RayfireRigid>();
            }
            return cachedRigid;
        }
    }

    /// <summary>
    /// Needs SetBaseBeh to have been called first, because baseBeh is dereferenced without a check.
    /// </summary>
    public override PropActor prop
    {
        get
        {
            return baseBeh.prop;
        }
    }

    public void Awake()
    {
        demolishedAt = Manager<TimeManager>.Instance.seconds;
        // Registers the fragments already in the list when Awake runs. Later AddFragment calls are
        // not registered here.
        for (int i = fragments.Count - 1; i >= 0; i--)
        {
            Manager<PropManager>.Instance.AddDemolishedFragment(fragments[i]);
        }
    }

    protected override void OnDestroy()
    {
        foreach (PropFragmentBehavior fragment in fragments)
        {
            Manager<PropManager>.Instance.RemoveDemolishedFragment(fragment);
        }
        base.OnDestroy();
    }

    /// <summary>
    /// Selecting the remains selects the live prop's behaviour, or nothing when there is no prop.
    /// </summary>
    public override ActorBehavior Select()
    {
        if (prop != null)
        {
            return prop.behavior;
        }
        return null;
    }
    
    public override void ApplyBuildProgress()
    {
        // Applies materials from the live prop's type to this object's own renderers.
        UpdatePropMats(prop.type, renderers);
    }
}

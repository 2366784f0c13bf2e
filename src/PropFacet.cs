// Prop's are the basic atomic part of the world.
public class PropFacet : Facet
{
    public PropActor prop { get { return actor as PropActor; } }

    /// <summary>
    /// Base for per-prop logic hooks, all no-ops by default; subclasses override the lifecycle
    /// events they need.
    /// </summary>
    public PropFacet(PropActor prop, FacetType type = null)
        : base(prop, type)
    {

    }

    /// <summary>
    /// Restores a facet from saved data.
    /// </summary>
    public PropFacet(OctSaveInitializer initializer)
        : base(initializer)
    {

    }

    // Called when we'd like to simulate ourself starting out from some initial build progress.
    public virtual void ApplyBuildProgress()
    {

    }

    // Called when we'd like to do something because we've just been added to the simulated world.
    public virtual void AddToWorld()
    {

    }

    // Called when the underlying prop is placed as a finished product.
    public virtual void Placed()
    {

    }

    // Called when the underlying prop is broken.
    public virtual void Broken()
    {

    }

    // Called when the underlying prop begins being built.
    public virtual void BuildStarted()
    {

    }

    // Called when the underlying prop completes building.
    public virtual void BuildCompleted()
    {

    }

    // Called when we're requested to remove ourself from the world because of a new construction.
    public virtual void RemoveFromWorld()
    {

    }

    // Determine the status to be shown while hovering over the prop.
    public virtual CommandStatus GetStatus()
    {
        return CommandStatus.None;
    }
}

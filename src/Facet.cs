/*
 * Base unit of per-actor behavior. It is attached to an Actor on construction and detached on
 * destruction, and it records when it last ticked. It has overridable hooks for ticking, behavior
 * setup and visitors. A facet whose type has a finite tick rate gets a random offset in 0..1.
 * Destroy marks the facet as destroying and then runs the overridable Destroyed, which detaches
 * it.
 */
using UnityEngine;

public class Facet
{
    public Actor actor { get; private set; }
    public float tickOffset { get; private set; }
    public TimeStamp lastTick { get; private set; }

    public FacetType type { get; private set; }

    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public Facet(Actor actor, FacetType type = null)
    {
        // The last-tick time starts at the current TimeManager time, so the first tick does not
        // count time from before creation.
        SetLastTick(Manager<TimeManager>.Instance.seconds);
        SetActor(actor);

        this.type = type;
        // int.MaxValue marks an unlimited tick rate, which gets no offset.
        if (type != null && type.ticksPerSecond != int.MaxValue)
            tickOffset = Random.value;
    }

    /// <summary>
    /// Save-restore construction leaves every field at its default value.
    /// </summary>
    public Facet(OctSaveInitializer initializer) { }

    ~Facet()
    {
    }

    public virtual void Tick(float dt)
    {
    }

    public virtual void SetActor(Actor actor)
    {
        // Moving between actors removes the facet from the old actor's list first, so it is never
        // registered on two actors.
        if (this.actor != null)
            this.actor.RemoveFacet(this);

        this.actor = actor;

        if (this.actor != null)
            this.actor.AddFacet(this);
    }

    public void Destroy()
    {
        // destroying is set before Destroyed runs, so overrides can see that teardown is in
        // progress.
        destroying = true;
        Destroyed();
    }

    public virtual void Destroyed()
    {
        if (actor != null)
        {
            actor.RemoveFacet(this);
            actor = null;
        }

        destroyed = true;
    }

    public void SetLastTick(TimeStamp lastTick)
    {
        this.lastTick = lastTick;
    }

    public void SetType(FacetType type)
    {
        this.type = type;

        // Changing the type resets the offset to 0, then draws a new one if the new type's rate is
        // finite.
        tickOffset = 0f;
        if (type != null && type.ticksPerSecond != int.MaxValue)
            tickOffset = Random.value;
    }

    public virtual void InitBehavior(ActorBehavior behavior)
    {
    }

    public virtual void BehaviorActiveChanged(bool active)
    {
    }

    public virtual void VisitProperties(IActorPropertyVisitor visitor)
    {
    }

    public virtual void VisitMicroInteractions(IMicroInteractionVisitor visitor)
    {
    }

    public virtual void VisitContextFunctions(IContextFunctionVisitor visitor)
    {
    }

    public virtual void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
    {
    }

    public virtual bool Interact(string interaction)
    {
        return false;
    }
}

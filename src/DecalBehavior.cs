/*
 * Scene component for a pooled decal. It caches its Decal in Awake, and on every actor assignment
 * copies that actor's colour and current fade into the decal. It is never selectable.
 */
using Knife.DeferredDecals;
using UnityEngine;

public class DecalBehavior : ActorBehavior
{
    public Decal decal { get; private set; }

    public DecalActor decalActor
    {
        get
        {
            return this.actor as DecalActor;
        }
    }

    public override void SetActor(Actor actor)
    {
        base.SetActor(actor);
        if (this.decalActor != null)
        {
            this.decal.InstancedColor = this.decalActor.color;
            this.decal.Fade = this.decalActor.GetFade();
        }
    }

    private void Awake()
    {
        this.decal = base.GetComponent<Decal>();
    }

    public override bool CanSelect(Collider collider)
    {
        return false;
    }
}

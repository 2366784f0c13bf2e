/*
 * Creates an actor for a fire that rides on another actor. It is placed at that actor's fire
 * offset plus localOffset scaled by the actor's fire range. Construction attaches it, registers it
 * with FireManager and, on a Character, sets up a Burning status effect tied to the fire handle;
 * Destroyed undoes the effect and the registration before base cleanup.
 */
using UnityEngine;

public class FireActor : Actor
{
    public Vector3 localOffset { get; private set; }
    public FireHandle handle { get; private set; }
    public Actor on { get; private set; }

    public BurningStatusEffect statusEffect { get; private set; }

    public FireActor(FireHandle handle, Actor on, Vector3 localOffset) : base(on.pos + on.DynamicFireOffset() + (localOffset * on.DynamicFireRange()))
    {
        this.handle = handle;
        this.on = on;
        this.localOffset = localOffset;

        on.Attach(this);

        Manager<FireManager>.Instance.AddFireActor(this);

        if (on is Character character)
        {
            statusEffect = Manager<StatusEffectManager>.Instance.InstanceEffect(character.statusEffects, "Burning") as BurningStatusEffect;

            if (statusEffect != null)
            {
                statusEffect.SetFire(handle);
            }
        }
    }

    public FireActor(OctSaveInitializer initializer) : base(initializer) { }

    public void UpdateOffset()
    {
        // Recomputes the attachment offset with the same formula the constructor used for the
        // world position.
        UpdateAttachmentOffset(attachedTo.DynamicFireOffset() + (localOffset * attachedTo.DynamicFireRange()), Rotator.Zero);
    }

    protected override void Destroyed()
    {
        if (statusEffect != null)
        {
            statusEffect.Destroy();
        }

        Manager<FireManager>.Instance.RemoveFireActor(this);

        base.Destroyed();
    }
}

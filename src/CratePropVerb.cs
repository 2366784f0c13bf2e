/*
 * Packs a built prop into a crate. On each "Build" animation notification, the verb rolls
 * Building. Successes add to progress, and at 1 the prop is crated, optionally picked up, and the
 * verb completes. Tick fails if the target is missing, destroyed or unbuilt, and completes early
 * if the prop is already in a crate.
 */
using UnityEngine;

public class CratePropVerb : Verb
{
    public PropActor target { get; private set; }
    public bool carry { get; private set; }
    /// <summary>
    /// Starts at 0. Each success adds progressMultiplier × 2 + 0.001; with multiplier 0.1 that is
    /// 0.201, so five successes reach 1.005. The extra 0.001 keeps progress moving even when the
    /// multiplier is 0.
    /// </summary>
    public float progress { get; private set; }

    public CratePropVerb(PropActor target, bool carry)
    {
        this.target = target;
        this.carry = carry;
    }
    public CratePropVerb(OctSaveInitializer initializer)
    {
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.animations.PlayAnimation("Armature|Build");

        // The returned stamp is not kept; the rate is rolled again on every Build notification.
        this.RollRate("Building", 0.5f, true);
        this.executor.character.inventory.Draw("Primary");
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.inventory.Stow("Primary");

        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        if (message == "Build")
        {
            this.RollRate("Building", 0.5f, true);
            Manager<AudioManager>.Instance.PlayOneShot(this.executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Construct"));
            Manager<CameraManager>.Instance.TriggerCameraShake(this.executor.character, 0.125f, 1f);

            Character character = (Character)this.executor.actor;
            float quality = character.DistributedRoll("Building", 0.75f, 1f);
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", character.pos + Vector3.up * 0.5f + character.rot.forward * 0.5f, 1f - quality);

            if (character.SuccessRoll("Building", 0.5f, 1f))
            {
                // Success gives 2 experience, while failure below gives 3.33.
                character.AwardExperience("Building", 2.0f);

                this.progress += this.target.type.progressMultiplier * 2.0f + 0.001f;
                if (this.progress >= 1f)
                {
                    this.target.Crate();

                    // Pick this crate up.
                    if (this.carry && this.target.inCrate != null && this.target.inCrate.inActor != null)
                    {
                        this.executor.character.Carry(this.target.inCrate.inActor);
                    }

                    this.Complete();
                }
            }
            else
            {
                character.AwardExperience("Building", 3.3333333f);
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (this.target == null)
        {
            this.Failed();
            return;
        }

        if (this.target.destroyed)
        {
            this.Failed();
            return;
        }

        if (!this.target.buildComplete)
        {
            this.Failed();
            return;
        }

        // A prop that is already in a crate needs no more work, whoever crated it.
        if (this.target.inCrate != null)
        {
            this.Complete();
            return;
        }
    }
}

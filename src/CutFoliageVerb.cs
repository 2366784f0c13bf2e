/*
 * Chops foliage with the primary tool. Assigned faces the target, draws the tool and starts the
 * Chop animation. Each "Hit" notification rolls Logging: success damages the foliage, and failure
 * only shakes it. Tick completes when the target is destroyed and fails if the chop animation
 * stops first.
 */
using UnityEngine;

public class CutFoliageVerb : Verb
{
    private Foliage target;

    public CutFoliageVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public CutFoliageVerb(Foliage target)
    {
        this.target = target;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized);

        Character character = (Character)this.executor.actor;
        character.inventory.Draw("Primary");
        character.animations.PlayAnimation("Armature|Chop");

        this.RollRate("Logging", 1f, true);
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.inventory.Stow("Primary");
        base.Unassigned(from, nextVerb);
    }

    private void Hit()
    {
        // Hit notifications that arrive after the target has fallen do nothing.
        if (this.target.destroyed)
        {
            return;
        }

        this.RollRate("Logging", 1f, true);

        Character character = this.executor.character;
        float quality = character.DistributedRoll("Logging", 0.75f, 1f);
        Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", this.target.pos + Vector3.up * 0.5f, 1f - quality);

        Manager<AudioManager>.Instance.PlayOneShot(this.executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle(this.target.type.cutAudio));
        Manager<CameraManager>.Instance.TriggerCameraShake(this.executor.character, 0.125f, 1f);

        if (character.SuccessRoll("Logging", 0.5f, 1f))
        {
            // Base tool bonus is 1. A humanoid whose primary item has a Damage stat uses
            // min(Damage, 3 × (Logging + 1)) instead. For example, Damage 20 and Logging 2 give
            // min(20, 9) = 9, so the hit is (10 + 9) × healthPerCutMultiplier × roll.
            float itemMinimum = 1;

            if (this.executor.character.type.genus == CharacterType.Genus.Humanoid && this.executor.character.inventory != null)
            {
                Item primaryItem = this.executor.character.inventory.GetEquipped("Primary");
                if (primaryItem is InstancedItem primaryInstance && primaryInstance.HasStat("Damage"))
                {
                    itemMinimum = Mathf.Min(primaryInstance.GetStat("Damage"), 3 * (this.executor.character.stats.GetStatValue("Logging") + 1));
                };
            }

            this.target.Damage(character, (10f + itemMinimum) * this.target.type.healthPerCutMultiplier * character.DistributedRoll("Logging", 0.75f, 1f));
            character.AwardExperience("Logging", 2f);
        }
        else
        {
            // A failed roll only shakes the foliage and awards more experience (3.33) than a
            // success (2).
            this.target.Shake(character, 0.25f);

            character.AwardExperience("Logging", 3.3333333f);
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // If we've stopped chopping, then we've finished chopping the current hit before the target fell.
        if (!this.executor.character.animations.IsPlaying("Armature|Chop"))
        {
            this.Failed();
            return;
        }

        if (this.target.destroyed)
        {
            this.Complete();
            return;
        }
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        if(message == "Hit")
        {
            this.Hit();
        }
    }
}

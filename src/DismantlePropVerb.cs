/*
 * Takes apart a prop using a given skill. Building uses the build animation, and any other skill
 * uses the till animation. Each "Build" notification rolls the skill, and a success dismantles a
 * step of the prop. Tick fails if the target is gone and completes once the prop no longer counts
 * as build-started.
 */
using UnityEngine;

public class DismantlePropVerb : Verb
{
    private PropActor target;
    private string skill;

    public DismantlePropVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public DismantlePropVerb(PropActor target, string skill)
    {
        this.target = target;
        this.skill = skill;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.SetForward((this.target.pos - this.executor.actor.pos).normalized);

        Character character = (Character)this.executor.actor;
        // Only the exact string "Building" picks the build animation.
        character.animations.PlayAnimation(this.skill == "Building" ? "Armature|Build" : "Armature|Till");

        this.RollRate(this.skill, 1f, true);
        character.inventory.Draw("Primary");
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        from.character.inventory.Stow("Primary");
        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        // The handler listens for "Build" whichever animation was chosen.
        if (message == "Build")
        {
            this.RollRate(this.skill, 1f, true);
            Manager<CameraManager>.Instance.TriggerCameraShake(this.executor.character, 0.0625f, 1f);

            Character character = (Character)this.executor.actor;
            float quality = character.DistributedRoll(this.skill, 0.75f, 1f);
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", character.pos + Vector3.up * 0.5f + character.rot.forward * 0.5f, 1f - quality);

            if (character.SuccessRoll(this.skill, 0.5f, 1f))
            {
                // Each success passes 0.2 and a skill roll to Dismantle.
                this.target.Dismantle(character, 0.2f, character.DistributedRoll(this.skill, 1f, 1f));
                character.AwardExperience(this.skill, 2.0f);
            }
            else
            {
                character.AwardExperience(this.skill, 3.3333333f);
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (this.target == null || this.target.destroyed)
        {
            this.Failed();
            return;
        }

        // buildStarted turning false marks the prop as fully taken apart.
        if (!this.target.buildStarted)
        {
            this.Complete();
        }
    }
}

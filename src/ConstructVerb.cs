/*
 * Has a character build or work on a prop by striking it, using a skill given by the caller.
 * Assigned faces the prop, chooses a build or till animation, draws the primary item and records
 * whether the build had already started; Unassigned stows the item. Each "Build" message plays
 * sound, camera shake and particles, then a skill roll either advances the prop's build, scaled by
 * the skill stat and effort, or only awards experience. Tick fails the verb if the prop is gone or
 * its started build was reset, and completes it once the build is complete.
 */
using UnityEngine;

public class ConstructVerb : Verb {
    private PropActor target;
    private string skill;
    /// <summary>
    /// Becomes true when the prop's build has started, either at assignment or on this verb's first
    /// success; Tick uses it to spot a build that was started and then reset.
    /// </summary>
    private bool buildStarted;

    public ConstructVerb(OctSaveInitializer initializer) : base(initializer) { }

    public ConstructVerb(PropActor target, string skill) {
        this.target = target;
        this.skill = skill;
    }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.SetForward((target.pos - executor.actor.pos).normalized);
        var character = (Character)executor.actor;
        // Only the "Building" skill uses the build animation; any other skill plays the till
        // animation.
        character.animations.PlayAnimation(skill == "Building" ? "Armature|Build" : "Armature|Till", 1f);
        RollRate(skill, 0.5f, true);
        character.inventory.Draw("Primary");
        buildStarted = target.buildStarted;
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        from.character.inventory.Stow("Primary");
        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message) {
        base.Notify(message);
        if (message == "Build") {
            RollRate(skill, 0.5f, true);

            // Play a construction sound.
            Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos,
                Manager<AudioManager>.Instance.global.GetHandle("Construct"), 1f, 1f);

            // Rock the camera a bit.
            Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 1f / 16f, 1f);

            // Emit a particle from where the work is happening.
            Character character = (Character)executor.actor;
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work",
                character.pos + Vector3.up * 0.5f + character.rot.forward * 0.5f,
                1f - character.DistributedRoll(skill, 0.75f, 1f));

            // Do work, if a roll succeeds.
            if (character.SuccessRoll(skill)) {
                buildStarted = true;
                // The first argument is the prop type's multiplier plus 0.001, so a zero
                // multiplier still makes some progress; the second is the skill value times the
                // character's effort.
                target.ProgressBuild(target.type.progressMultiplier + 0.001f,
                    character.stats.GetStatValue(skill) * character.GetEffort());
                character.AwardExperience(skill, 2f, true);
            } else {
                // Failures give 10/3 experience against 2 for a success.
                character.AwardExperience(skill, 10f / 3f, true);
            }
        }
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        if (target == null || target.destroyed) {
            Failed();
            return;
        }

        // Fails only if the build had started and the prop no longer reports it, which a prop that
        // never started does not trigger.
        if (buildStarted && !target.buildStarted) {
            Failed();
            return;
        }

        if (target.buildComplete) {
            Complete();
        }
    }
}

/*
 * Runs a timed building job in which a character adds a barricade holder to a door prop. Assigned
 * starts the build animation, sets a roll rate, draws the primary item and shows the progress bar;
 * Unassigned hides the bar and stows everything again. Each "Build" message from the animation
 * plays sound, camera shake and particles, then a Building roll adds progress and, at 1 or more,
 * asks the door to add the holder. Tick ends the verb as failed if the door is gone or its build
 * has not started, and as complete once the door has a holder.
 */
using UnityEngine;

public class AddBarricadeHolderVerb : Verb {
    public DoorPropActor target {
        get;
        private set;
    }

    public float progress {
        get;
        private set;
    }

    public AddBarricadeHolderVerb(DoorPropActor target) {
        this.target = target;
    }

    public AddBarricadeHolderVerb(OctSaveInitializer initializer) : base(initializer) { }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        executor.character.animations.PlayAnimation("Armature|Build", 1f);
        RollRate("Building", 0.5f, true);
        executor.character.inventory.Draw("Primary");

        if (executor.character.charBeh != null) {
            executor.character.charBeh.ShowProgress();
            // Seeds the bar with the stored progress, which starts at zero for a verb built from a
            // door target.
            executor.character.charBeh.SetProgress(this.progress);
        }
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        if (from.character.charBeh != null) {
            from.character.charBeh.HideProgress();
        }
        from.character.inventory.StowAll();
        base.Unassigned(from, nextVerb);
    }

    public override void Notify(string message) {
        base.Notify(message);
        if (message == "Build") {
            RollRate("Building", 0.5f, true);

            // Play a construction sound.
            Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos,
                Manager<AudioManager>.Instance.global.GetHandle("Construct"), 1f, 1f);
            
            // Rock the camera a bit.
            Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 1f / 16f, 1f);

            // Emit a particle from where the work is happening.
            Character character = (Character)executor.actor;
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work",
                character.pos + Vector3.up * 0.5f + character.rot.forward * 0.5f,
                1f - character.DistributedRoll("Building", 0.75f, 1f));

            // Do work, if a roll succeeds.
            if (character.SuccessRoll("Building")) {
                // Each successful roll adds 0.1, so it takes about ten successes to reach 1.
                this.progress += 0.1f;
                if (executor.character.charBeh != null) {
                    executor.character.charBeh.SetProgress(this.progress);
                }
                // The test is >= rather than ==, so a success after the threshold also calls
                // AddBarricadeHolder; the verb only finishes when Tick sees the door's
                // barricadeHolder set.
                if (this.progress >= 1f) {
                    target.AddBarricadeHolder();
                }
                character.AwardExperience("Building", 2f, true);
            } else {
                // A failed roll gives 10/3, about 3.33 experience, which is more than the 2 given
                // for a success.
                character.AwardExperience("Building", 10f / 3f, true);
            }
        }
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // The door checks come before the holder check, so a destroyed or unstarted door fails the
        // verb even if a holder exists.
        if (target == null || target.destroyed) {
            Failed();
            return;
        }

        if (!target.buildStarted) {
            Failed();
            return;
        }

        if (target.barricadeHolder != null) {
            Complete();
        }
    }
}

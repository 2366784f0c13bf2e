/*
 * Has a character clean one debris tile through repeated timed Cleaning rolls. Assigned stows
 * items, faces the tile, plays a cleaning loop animation and a looping sound on the "Verb" voice,
 * which Unassigned stops. Tick completes once the tile is destroyed; otherwise each elapsed
 * interval rolls again, and a success awards experience and calls Clean on the tile.
 */
using UnityEngine;

public class CleanDebrisVerb : Verb {
    private DebrisTile target;
    private TimeStamp timeToClean;

    public CleanDebrisVerb(OctSaveInitializer initializer) : base(initializer) { }

    public CleanDebrisVerb(DebrisTile target) {
        this.target = target;
    }

    protected override void Assigned(Verb previousVerb) {
        base.Assigned(previousVerb);
        Character character = (Character)executor.actor;

        character.inventory.StowAll();
        // Converts the tile coordinate to a world position so the facing direction can be
        // computed.
        executor.character.SetForward(((Vector3)target.tile - executor.actor.pos).normalized);
        executor.character.animations.PlayAnimation("Armature|CleanLoop", 1f);
        this.timeToClean = RollRate("Cleaning", 1.0f, true);
        character.audio.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("CleaningLoop"),
            "Verb", true, 1f);
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
        from.character.audio.StopVoice("Verb");
        base.Unassigned(from, nextVerb);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        if (target.destroyed) {
            Complete();
            return;
        }

        // Only one roll happens per interval even if several intervals passed in a single tick.
        if (Manager<TimeManager>.Instance.seconds >= this.timeToClean) {
            this.timeToClean = RollRate("Cleaning", 1.0f, true);
            Character character = (Character)executor.actor;

            if (character.SuccessRoll("Cleaning")) {
                character.AwardExperience("Cleaning", 2f, true);
                // Clean may need several successes; the verb keeps going until the tile reports
                // destroyed.
                target.Clean();
            } else {
                character.AwardExperience("Cleaning", 10f / 3f, true);
            }
        }
    }
}

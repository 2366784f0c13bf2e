/*
 * Puts a character to sleep, in a reserved free bed for humanoids or on the ground otherwise. The
 * first tick chooses a target tile, reserving a bed through the character with
 * CancelBedReservation as the release callback. Later ticks stow or drop anything carried, walk
 * there with a child GotoCommand and start ToRestVerb. The command completes after the character
 * has been seen resting and then stops resting.
 */
using UnityEngine;

public class RestCommand : Command {
    private BedPropActor bed;
    public bool restUntilHealed;
    /// <summary>
    /// Invalid means no destination has been chosen yet, and Tick searches again whenever it holds
    /// this value.
    /// </summary>
    private TilePos targetPos = TilePos.Invalid;
    /// <summary>
    /// Set once the character is seen resting. The command then completes as soon as resting ends.
    /// </summary>
    private bool rested;

    public RestCommand(Actor owner, bool restUntilHealed = false) : base(owner) {
        this.restUntilHealed = restUntilHealed;
    }

    public RestCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor)
    {
        if(!(bodyVerb is RestVerb)) {
            if(bed != null) {
                visitor(bed.pos);
            }
        }
    }

    public override string ToString() {
        return "Sleeping";
    }

    public override bool CancelVerbOnUnassign(Verb verb) {
        return verb is RestVerb;
    }
    public override bool ContinueResting() {
        return true;
    }

    /// <summary>
    /// Release callback for the bed reservation. It acts only when the released actor is the
    /// reserved bed, clearing bed and targetPos so the next tick picks a new spot.
    /// </summary>
    private void CancelBedReservation(Actor actor) {
        if(actor == bed) {
            if(executor != null) {
                executor.character.ReleaseIfReserved(actor, CancelBedReservation);
            }
            bed = null;
            targetPos = TilePos.Invalid;
        }
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        // The character is woken only if pain is below 75% of tolerance. For example, tolerance 40
        // gives a threshold of 30, so pain 20 ends the rest while pain 35 keeps it going.
        if(fromExecutor.character.stats.GetStatValue("Pain") < fromExecutor.character.stats.GetStatValue("Tolerance") * 0.75f) {
            if(fromExecutor.character.bodyVerbs.verb is RestVerb) {
                fromExecutor.character.bodyVerbs.verb.Complete();
            }
        }

        if(bed != null) {
            fromExecutor.actor.ReleaseIfReserved(bed, CancelBedReservation);
            bed = null;
            targetPos = TilePos.Invalid;
        }

        base.Unassigned(fromExecutor);
    }
    public override void Tick(float dt) {
        base.Tick(dt);

        Character me = (Character)executor.actor;

        if(targetPos == TilePos.Invalid) {
            if(me.type.genus == CharacterType.Genus.Humanoid) {
                //look for a free bed
                PropPreds.character = me;
                // PropPreds.character is shared static input to the scoring predicate, so it is
                // set just for this query and cleared right after.
                var tmpBed = (BedPropActor)Manager<PropManager>.Instance.HighestScoringPropByPred(PropPreds.FreeBedPropScorePred, PropState.Completed);
                PropPreds.character = null;

                if(tmpBed != null) {
                    // A failed reservation leaves bed null, which falls through to resting in
                    // place below.
                    if(executor.actor.TryReserve(tmpBed, CancelBedReservation)) {
                        bed = tmpBed;
                        targetPos = bed.tilePos;
                    }
                }
            }

            // Non-humanoids, and humanoids without a reservable bed, rest on the tile they
            // currently stand on.
            if(bed == null) {
                //no bed, just rest
                targetPos = executor.actor.tilePos;
            }
        }

        // Completion needs a resting period first, so a character not yet resting is not finished.
        if(rested && !me.resting) {
            Complete();
            return;
        }

        if(bodyVerb != null) {
            if(bodyVerb.complete) {
                bodyVerb = null;
            } else if(bodyVerb.interrupted) {
                Blocked();
                return;
            } else if(bodyVerb.failed) {
                Blocked();
                return;
            }
        }

        if(bodyVerb == null) {
            if(me.resting) {
                rested = true;
                return;
            }
            // Only the first carried actor is handled per tick. It is stored through its own
            // command if that can run, and dropped otherwise.
            if(me.carrying.Count > 0) {
                var carrying = me.carrying[0] as ItemActor;
                if(carrying != null && carrying.storeCommand != null && AttemptExecuteChild(carrying.storeCommand)) {
                    //go for it
                } else {
                    //yeet
                    executor.character.Drop(me.carrying[0]);
                }
                return;
            }

            //move to bed/ground
            if(OctoberMath.DiffIgnoreFloorHeight(executor.actor.pos, targetPos).magnitude <= 0.5f) {
                // ToRestVerb receives the bed, which stays null when resting on the ground. The
                // 0.5 check ignores floor height.
                AttemptTransitionToVerb(new ToRestVerb(bed));
            } else {
                //go to the floorheight we want - can't stand under/over stuff
                if(!AttemptExecuteChild(new GotoCommand(executor.character, null, targetPos, false, null, 0.25f))) {
                    // The walk uses a 0.25 range toward the tile and blocks the command if it
                    // cannot start.
                    Blocked();
                }
            }
        }
    }
}

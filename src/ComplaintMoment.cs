/*
 * Follows a grievance between two nobles of the player kingdom, with the ruler as a third
 * participant. A complaint petition is kept open while the complainer still dislikes the
 * complainee. When the two reconcile, or either stops being a living noble of the kingdom, the
 * moment is resolved and that petition is destroyed. After 15 seconds of unbroken resolution, a
 * favor petition may be raised for the side still standing, and then the moment ends. The
 * constructor reads the complainer and complainee that ComplaintMomentOctScriptCondition wrote to
 * the context.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class ComplaintMoment : Moment
{
    /// <summary>
    /// Holds the complaint petition; null until a tick without resolution succeeds in raising one.
    /// </summary>
    private Petition petition;
    public ComplaintMomentType complaintType => type as ComplaintMomentType;
    public Pawn ruler { get; private set; }
    public Pawn complainer { get; private set; }
    public Pawn complainee { get; private set; }
    /// <summary>
    /// Zero means unresolved; otherwise this is the time at which resolution was first seen.
    /// </summary>
    public TimeStamp resolvedAt { get; private set; }

    public ComplaintMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        // The moment ends at once if either pawn is missing or outside the player kingdom, or if
        // the kingdom has no ruler.
        complainer = context.GetValue("complainer") as Pawn;
        if (complainer == null) {
            End();
            return;
        }
        if (complainer.title.kingdom != Manager<KingdomManager>.Instance.playerKingdom) {
            End();
            return;
        }
        complainee = context.GetValue("complainee") as Pawn;
        if (complainee == null) {
            End();
            return;
        }
        if (complainee.title.kingdom != Manager<KingdomManager>.Instance.playerKingdom) {
            End();
            return;
        }

        ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler;
        if (ruler == null) {
            End();
            return;
        }

        AddParticipant(ruler.character);
        AddParticipant(complainer.character);
        AddParticipant(complainee.character);
    }

    public ComplaintMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Ended()
    {
        // A resolved moment destroyed its petition when it resolved, so only an unresolved one is
        // destroyed here.
        if (petition != null && resolvedAt.IsZero()) {
            petition.Destroy();
        }
        petition = null;
        base.Ended();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // The moment ends if the ruler it started with dies or is replaced.
        if (ruler.character.dead) {
            End();
            return;
        }
        if (Manager<KingdomManager>.Instance.playerKingdom.ruler != ruler) {
            End();
            return;
        }
        // Reconciled means the opinion has risen above Dislikes.
        bool reconciled = complainer.GetOpinionStrength(complainee) > Opinion.Strength.Dislikes;
        // cancelCommoner covers the complainer, and cancelAgent covers the complainee: either flag
        // is set when that pawn is dead, has left the player kingdom, or no longer holds the Noble
        // title.
        bool cancelCommoner = false;
        if (complainer.character.dead) {
            cancelCommoner = true;
        } else if (complainer.title.kingdom != Manager<KingdomManager>.Instance.playerKingdom) {
            cancelCommoner = true;
        } else if (complainer.title.type != PawnTitleType.Noble) {
            cancelCommoner = true;
        }
        bool cancelAgent = false;
        if (complainee.character.dead) {
            cancelAgent = true;
        } else if (complainee.title.kingdom != Manager<KingdomManager>.Instance.playerKingdom) {
            cancelAgent = true;
        } else if (complainee.title.type != PawnTitleType.Noble) {
            cancelAgent = true;
        }
        // Only the first resolved tick stamps the time and destroys the petition. Later ones keep
        // the stamp, so the 15-second wait is not restarted.
        if (reconciled || cancelCommoner || cancelAgent) {
            if (resolvedAt.IsZero()) {
                resolvedAt = Manager<TimeManager>.Instance.seconds;
                if (petition != null) {
                    petition.Destroy();
                }
            }
        } else {
            // A new petition is requested when none exists or when the moment is coming back from
            // a resolved state, since that petition was destroyed. If TryTriggerPetition returns
            // null, the request is repeated on the next tick.
            if (petition == null || !resolvedAt.IsZero()) {
                petition = Manager<PetitionManager>.Instance.TryTriggerPetition(complaintType.complaintPetition, complainer, context);
            }
            resolvedAt = TimeStamp.Zero;
        }
        
        // For example, a resolution stamped at 100 can act only on a tick after 115. A non-null
        // petition means a complaint was raised. In that case the favor petition goes to the
        // complainee if only the complainer dropped out, and to the complainer if only the
        // complainee dropped out or the two reconciled. If neither remains, or no complaint was
        // ever raised, the moment simply ends. If a favor petition fails to trigger, it is tried
        // again on the next tick.
        if (!resolvedAt.IsZero()) {
            if (Manager<TimeManager>.Instance.seconds > resolvedAt + 15f) {
                if (cancelCommoner) {
                    if (!cancelAgent) {
                        if (petition != null) {
                            if (Manager<PetitionManager>.Instance.TryTriggerPetition(complaintType.favorPetition, complainee, context) != null) {
                                End();
                                return;
                            }
                        } else {
                            End();
                            return;
                        }
                    } else {
                        End();
                        return;
                    }
                } else if (cancelAgent) {
                    if (petition != null) {
                        if (Manager<PetitionManager>.Instance.TryTriggerPetition(complaintType.favorPetition, complainer, context) != null) {
                            End();
                            return;
                        }
                    } else {
                        End();
                        return;
                    }
                } else if (reconciled) {
                    if (petition != null) {
                        if (Manager<PetitionManager>.Instance.TryTriggerPetition(complaintType.favorPetition, complainer, context) != null) {
                            End();
                            return;
                        }
                    } else {
                        End();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Makes an unresolved complainer desert; a resolved complaint is left alone. This method does
    /// not end the moment itself.
    /// </summary>
    public void Timeout()
    {
        if (resolvedAt.IsZero()) {
            complainer.Transfer(PawnTransferReason.Deserted);
        }
    }
}

/*
 * Records an attack by one pawn on another and informs both subjects plus those near the victim.
 * At creation it scans the attacker's moments for a fight with the same attacker and target. If
 * one is found, the fact counts as a started fight rather than an ambush. That switches which
 * moral interaction supplies reactions, lines and details.
 */
using UnityEngine;

public class AmbushedInformation : Information
{
    public PawnContext attacker { get; private set; }

    public PawnContext victim { get; private set; }
    
    public bool fight { get; private set; }
    
    public MoralInteractionType interactionType
    {
        get
        {
            if (fight)
                return Manager<InformationManager>.Instance.GetMoralInteractionType(
                    "Oct.Information.MoralInteraction.StartedFight");
            else
                return Manager<InformationManager>.Instance.GetMoralInteractionType(
                    "Oct.Information.MoralInteraction.Ambushed");
        }
    }

    public AmbushedInformation(PawnContext attacker, PawnContext victim)
    {
        this.attacker = attacker;
        this.victim = victim;
        // Any matching fight moment sets the flag, and nothing clears it, so a single match is
        // enough.
        attacker.pawn.character.VisitMoments((moment =>
        {
            if (moment is FightMoment fight)
            {
                if (fight.attacker == attacker.pawn.character && fight.target == victim.pawn.character)
                    this.fight = true;
            }
        }));
        InformSubjects();
        // Observers are gathered around the victim, not the attacker.
        InformNearby(victim.pawn);
    }

    public AmbushedInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(attacker);
        VisitContextSubject(victim);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        return interactionType.GetReaction(from, target, attacker, victim);
    }

    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetLines(speaker, listener, attacker.pawn, victim.pawn);
    }

    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetDetails(speaker, listener, attacker.pawn, victim.pawn);
    }
}

/*
 * Records one pawn killing another, optionally within a raid or a war. The constructor stores both
 * contexts, marks the record as the victim's death, registers it with the raid, and informs the
 * subjects and the victim's place. Reactions and text are delegated to a moral interaction type
 * chosen by whether a raid or war is attached. The diplomacy methods expose the victim and this
 * record so kingdoms can track the change.
 */
using UnityEngine;

public class KilledInformation : Information
{
    public PawnContext killer { get; private set; }
    public PawnContext victim { get; private set; }
    public RaidInformation raid { get; private set; }
    public WarInformation war { get; private set; }
    
    /// <summary>
    /// A death in a raid or a war uses the Killed interaction type; any other death uses Murdered.
    /// </summary>
    public MoralInteractionType interactionType
    {
        get
        {
            if (raid != null || war != null)
            {
                return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Killed");
            }
            else
            {
                return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Murdered");
            }
        }
    }

    public KilledInformation(PawnContext killer, PawnContext victim, RaidInformation raid, WarInformation war)
    {
        this.killer = killer;
        this.victim = victim;
        this.raid = raid;
        this.war = war;
        
        // Linked to the victim before any subject is informed.
        victim.pawn.SetDeathInformation(this);

        if (raid != null)
        {
            raid.AddDeath(this);
        }

        InformSubjects();

        if (victim.pawn.place != null)
        {
            InformPlace(victim.pawn.place);
        }
    }
    public KilledInformation(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void VisitSubjects()
    {
        VisitContextSubject(killer);
        VisitContextSubject(victim);
        VisitSubject(raid);
        VisitSubject(war);
    }

    public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
    {
        return interactionType.GetReaction(from, target, killer, victim);
    }

    public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetLines(speaker, listener, killer.pawn, victim.pawn);
    }
    public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
    {
        return interactionType.GetDetails(speaker, listener, killer.pawn, victim.pawn);
    }

    public override Pawn GetDiplomacyPawn()
    {
        return victim.pawn;
    }
    /// <summary>
    /// A death's diplomacy entry carries no kingdom.
    /// </summary>
    public override Kingdom GetDiplomacyKingdom()
    {
        return null;
    }
    public override Information GetDiplomacyInformation()
    {
        return this;
    }

    protected override float ConversationScore(Pawn speaker, Pawn listener)
    {
        // Killings are 1.5 times as likely to come up in conversation as the base score.
        return base.ConversationScore(speaker, listener) * 1.5f;
    }

    public override float GetStoryValue()
    {
        // A war death is worth 0.5 as a story; a raid death or a murder is worth 5.
        if (war != null)
        {
            return 0.5f;
        }
        else
        {
            return 5f;
        }
    }

    /// <summary>
    /// True only when toKingdom's diplomacy record of the victim is InKingdomInformation naming a
    /// kingdom other than toKingdom. Any other record, or a record with no kingdom, gives false.
    /// </summary>
    public override bool ShowDiplomacyChange(Kingdom toKingdom)
    {
        InKingdomInformation info = toKingdom.GetDiplomacyInfo(victim.pawn) as InKingdomInformation;

        if (info != null)
        {
            if (info.pawn.kingdom != null)
            {
                if (info.pawn.kingdom != toKingdom)
                {
                    return true;
                }
            }
        }
        
        return false;
    }
}

/*
 * Defines data-driven diplomatic outcomes. An outcome rates how well it fits a sender and a
 * receiver by multiplying the scores of its conditions. When an outcome is chosen, it runs each of
 * its effects in list order. Effects are subclasses that override Enact to change kingdom wars,
 * peace records, envoy quests or the executor's peaceful stance, and each is given the same quest
 * and the two pawn contexts. Caption, details and information templates are formatted with both
 * contexts through DiplomaticAction.FormatString, and a condition with a trace label also writes
 * its score to the kingdom log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DiplomaticActionOutcome : OctDatGlobal
{
    public string caption { get; private set; }
    private string details;
    private string information;

    public DiplomaticActionOutcome(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public List<DiplomaticActionCondition> conditions = new List<DiplomaticActionCondition>();
    public List<DiplomaticActionOutcomeEffect> effects = new List<DiplomaticActionOutcomeEffect>();

    /// <summary>
    /// Starts at 1 and multiplies in each condition's score, so a single zero condition zeroes the
    /// whole outcome and an empty list scores 1; for example, conditions scoring 2 and 0.5 give 1.
    /// </summary>
    public float Score(PawnContext from, PawnContext to)
    {
        float score = 1f;
        foreach (DiplomaticActionCondition condition in conditions)
            score *= condition.ScoreCondition(from, to);
        return score;
    }

    /// <summary>
    /// Effects run in list order, so a later effect sees the kingdom state left by earlier ones.
    /// </summary>
    public void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        foreach (DiplomaticActionOutcomeEffect effect in effects)
            effect.Enact(quest, from, to);
    }

    public string Caption(PawnContext from, PawnContext to)
    {
        return DiplomaticAction.FormatString(caption, from, to);
    }

    /// <summary>
    /// True when a details template is set; caption and information have no matching check.
    /// </summary>
    public bool HasDetails()
    {
        return details != null;
    }

    public string Details(PawnContext from, PawnContext to)
    {
        return DiplomaticAction.FormatString(details, from, to);
    }

    public string Information(PawnContext from, PawnContext to)
    {
        return DiplomaticAction.FormatString(information, from, to);
    }
}
public class DiplomaticActionOutcomeEffect : OctDatGlobal
{
    public DiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// The base effect accepts any pawn; subclasses may override this to refuse.
    /// </summary>
    public virtual bool CanAccept(Pawn to)
    {
        return true;
    }

    /// <summary>
    /// Does nothing here; each subclass calls it first and then applies its own change.
    /// </summary>
    public virtual void Enact(Quest quest, PawnContext from, PawnContext to)
    {
    }
}
public class WarDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public WarDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        // War is declared only when the kingdoms are not already at war, so running this effect
        // again does not add a second war.
        if (!from.kingdom.AtWar(to.kingdom))
        {
            // The executor's leader is passed as the first argument, and the same war object is
            // then added to both kingdoms so each side holds it.
            var info = new DeclaredWarInformation((PawnContext)quest.executor.leader, from, to);
            from.kingdom.AddWar(info.war);
            to.kingdom.AddWar(info.war);
        }
    }
}
public class DisolveKingdomDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public DisolveKingdomDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);
        // Only the sender's kingdom is dissolved; the receiver is untouched.
        from.kingdom.Dissolve();
    }
}
public class AcceptPeaceDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public AcceptPeaceDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        // With no war between the two kingdoms there is nothing to end, and the effect does
        // nothing.
        WarInformation work = from.kingdom.GetWar(to.kingdom);
        if (work != null)
        {
            var offered = new OfferedPeaceInformation((PawnContext)quest.executor.leader, from, to, work);
            var accept = new AcceptedPeaceInformation(to, offered);
            // The resolution is set before the war is removed from both kingdoms, so the war
            // object carries the accepted-peace record.
            work.SetResolution(accept);
            from.kingdom.RemoveWar(work);
            to.kingdom.RemoveWar(work);
        }
    }
}
public class RejectPeaceDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public RejectPeaceDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        // Builds an offered-peace record and its rejection for the existing war, while the war
        // stays in both kingdoms.
        WarInformation work = from.kingdom.GetWar(to.kingdom);
        if (work != null)
        {
            var offered = new OfferedPeaceInformation((PawnContext)quest.executor.leader, from, to, work);
            var reject = new RejectedPeaceInformation(to, offered);
        }
    }
}
public class InformationDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    private string information;
    public float fromOpinionDelta;
    public float toOpinionDelta;

    public InformationDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public string Information(PawnContext from, PawnContext to)
    {
        return DiplomaticAction.FormatString(information, from, to);
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        new DiplomaticActionInformation(from, to, this);
    }
}
public class RejectEnvoyDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public RejectEnvoyDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        // Acts only when the quest is an EnvoyQuest; quests of any other type are left alone.
        EnvoyQuest envoyQuest = quest as EnvoyQuest;
        if (envoyQuest != null)
            envoyQuest.RejectEnvoy();
    }
}
public class EnvoyLeaveDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public EnvoyLeaveDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        EnvoyQuest envoyQuest = quest as EnvoyQuest;
        if (envoyQuest != null)
            envoyQuest.Leave();
    }
}
public class ComeInPeaceDiplomaticActionOutcomeEffect : DiplomaticActionOutcomeEffect
{
    public bool comeInPeace { get; private set; }

    public ComeInPeaceDiplomaticActionOutcomeEffect(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Enact(Quest quest, PawnContext from, PawnContext to)
    {
        base.Enact(quest, from, to);

        // Passes the configured comeInPeace value, true or false, to the quest executor.
        quest.executor.SetComeInPeace(comeInPeace);
    }
}
/// <summary>
/// The base condition scores 0, so an outcome that uses a plain condition scores 0 unless a
/// subclass overrides Score.
/// </summary>
public class DiplomaticActionCondition
{
    public String trace;
    public bool traceZero;

    protected virtual float Score(PawnContext from, PawnContext to)
    {
        return 0f;
    }

    /// <summary>
    /// Wraps Score with optional logging. When trace is set, it logs sender, receiver, label and
    /// score, but scores of zero or below are logged only if traceZero is true; for example, score
    /// 0 with traceZero false logs nothing. The score is returned unchanged.
    /// </summary>
    public float ScoreCondition(PawnContext from, PawnContext to)
    {
        float score = Score(from, to);
        if (trace != null)
        {
            if (traceZero || score > 0f)
                Manager<KingdomManager>.Instance.Log("Trace", "From:" + from.kingdom.GetLogName() + " To:" + to.kingdom.GetLogName() + " Trace:" + trace + " Score:" + score);
        }
        return score;
    }
}
public class ConstantDiplomaticActionCondition : DiplomaticActionCondition
{
    public float constant;

    protected override float Score(PawnContext from, PawnContext to)
    {
        return constant;
    }
}

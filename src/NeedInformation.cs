/*
 * Records how well a warden met a pawn's need, as a satisfaction level, and whether that state is
 * still current. OutOfDate and Reactivate flip the current flag, stamp or clear the end time, and
 * re-add the record to the pawn. The pawn, the warden and everyone else react differently;
 * everyone else judges it as a moral interaction chosen by satisfaction. Text comes from the need
 * type's grammar, or a fixed sentence when the speaker is not in a playing place, and conversation
 * weight rises sharply for unmet needs.
 */
using UnityEngine;

public class NeedInformation : Information
{
  public Pawn pawn { get; private set; }
  public PawnContext warden { get; private set; }
  public CharacterNeedType needType { get; private set; }
  public CharacterNeedSatisfaction satisfaction { get; private set; }
  public TimeStamp until { get; private set; }
  /// <summary>
  /// New records start out current; until stays unset until OutOfDate.
  /// </summary>
  public bool current { get; private set; } = true;

  public void OutOfDate()
  {
    // Stamps the end time with the current game seconds.
    until = Manager<TimeManager>.Instance.seconds;
    current = false;

    
    // The record is removed and added again with its new state while the block from
    // BlockOpinionBasedTransfers is held, and the block is disposed once both steps are done.
    using (Pawn.OpinionBasedTransfersBlock block = pawn.BlockOpinionBasedTransfers())
    {
      pawn.RemoveInformation(this);
      pawn.AddInformation(this);
    }
  }

  /// <summary>
  /// Reverses OutOfDate: clears the end time, marks the record current again and re-adds it the
  /// same way.
  /// </summary>
  public void Reactivate()
  {
    until = TimeStamp.Zero;
    current = true;
    
    using (Pawn.OpinionBasedTransfersBlock block = pawn.BlockOpinionBasedTransfers())
    {
      pawn.RemoveInformation(this);
      pawn.AddInformation(this);
    }
  }

  /// <summary>
  /// Exceeded, Unmet and Subceeded map to their own interaction types; Met and any other value fall
  /// to the Met type.
  /// </summary>
  public MoralInteractionType interactionType
  {
    get
    {
      switch (satisfaction)
      {
        case CharacterNeedSatisfaction.Exceeded:
        {
          return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Need.Exceeded");
        }
        case CharacterNeedSatisfaction.Unmet:
        {
          return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Need.Unmet");
        }
        case CharacterNeedSatisfaction.Subceeded:
        {
          return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Need.Subceeded");
        }
        default:
        {
          return Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Need.Met");
        }
      }
    }
  }
  
  public NeedInformation(Pawn pawn, PawnContext warden, CharacterNeedType needType, CharacterNeedSatisfaction satisfaction)
  {
    this.pawn = pawn;
    this.warden = warden;
    this.needType = needType;
    this.satisfaction = satisfaction;

    InformSubjects();
  }
  public NeedInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }
    
  protected override void VisitSubjects()
  {
    VisitSubject(pawn);
    VisitContextSubject(warden);
    VisitSubject(needType);
  }

  /// <summary>
  /// Only the pawn and the warden react directly; every other observer judges the warden's act on
  /// the pawn as a moral interaction.
  /// </summary>
  public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
  {
    if (from == pawn)
    {
      // The pawn reacts only once the state has ended, at full weight toward the warden and half
      // toward the warden's kingdom.
      if (!current && (target == warden.pawn || target == warden.kingdom))
      {
        float recentness = (target == warden.pawn) ? 1f : 0.5f;

        switch (satisfaction)
        {
          case CharacterNeedSatisfaction.Exceeded:
          {
            return new InformationReaction(needType.exceededOpinion * 0.125f * recentness, needType.exceededOpinion * 0.0625f * recentness);
          }
          case CharacterNeedSatisfaction.Met:
          {
            return new InformationReaction(needType.metOpinion * 0.125f * recentness, needType.metOpinion * 0.0625f * recentness);
          }
          case CharacterNeedSatisfaction.Unmet:
          {
            // Unmet and Subceeded weigh twice as much and flip the sign of the second component.
            // For example, unmetOpinion -4 toward the warden gives -1 and 0.5.
            return new InformationReaction(needType.unmetOpinion * 0.25f * recentness, -needType.unmetOpinion * 0.125f * recentness);
          }
          case CharacterNeedSatisfaction.Subceeded:
          {
            return new InformationReaction(needType.subceededOpinion * 0.25f * recentness, -needType.subceededOpinion * 0.125f * recentness);
          }
        }
      }
    }
    else if (from == warden)
    {
      if (target == warden.pawn || target == warden.kingdom)
      {
        // The warden reacts whether or not the state is current, at 0.25 toward itself and 0.125
        // toward its kingdom.
        float reactness = (target == warden.pawn) ? 0.25f : 0.125f;

        switch (satisfaction)
        {
          case CharacterNeedSatisfaction.Exceeded:
          {
            // For good outcomes the second component grows with the warden's opinion of the pawn,
            // floored at 0. For the bad outcomes below, that opinion is used without a floor.
            return new InformationReaction(needType.exceededOpinion * 0.125f * reactness, needType.exceededOpinion * 0.0625f * reactness * Mathf.Max(from.GetOpinionValue(pawn), 0f));
          }
          case CharacterNeedSatisfaction.Met:
          {
            return new InformationReaction(needType.metOpinion * 0.125f * reactness, needType.metOpinion * 0.0625f * reactness * Mathf.Max(from.GetOpinionValue(pawn), 0f));
          }
          case CharacterNeedSatisfaction.Unmet:
          {
            return new InformationReaction(needType.unmetOpinion * 0.25f * reactness, -needType.unmetOpinion * 0.125f * reactness * from.GetOpinionValue(pawn));
          }
          case CharacterNeedSatisfaction.Subceeded:
          {
            return new InformationReaction(needType.subceededOpinion * 0.25f * reactness, -needType.subceededOpinion * 0.125f * reactness * from.GetOpinionValue(pawn));
          }
        }
      }
    }
    else
    {
      // The warden acts as interacter and the pawn as interactee.
      return interactionType.GetReaction(from, target, warden.pawn, pawn);
    }

    // Reached while the pawn's state is still current, or when the pawn or warden aims at some
    // other target.
    return InformationReaction.None;
  }

  /// <summary>
  /// Spells out the satisfaction as a verb phrase; "{subject}'s" is the third-person form of the
  /// pawn's possessive.
  /// </summary>
  private string GenericLine(Pawn speaker, Pawn listener)
  {
    string state = null;

    switch (satisfaction)
    {
      case CharacterNeedSatisfaction.Exceeded:
      {
        state = "exceeded";
        break;
      }
      case CharacterNeedSatisfaction.Met:
      {
        state = "met";
        break;
      }
      case CharacterNeedSatisfaction.Unmet:
      {
        state = "failed to meet";
        break;
      }
      case CharacterNeedSatisfaction.Subceeded:
      {
        state = "subceeded";
        break;
      }
    }

    return NameVariant(speaker, listener, warden.pawn, "I", "You") + " " + state + " " + NameVariant(speaker, listener, pawn, "my", "your", "{subject}'s") + " " + needType.name.ToLower() + " need.";
  }
  
  public override string GetLines(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    // Same allocate-or-reference pattern as the grammar path in MoralInteractionType, balanced by
    // the Free below.
    if (context == null)
    {
      context = OctScriptContext.AllocateContext();
    }
    else
    {
      context.Reference();
    }

    context.SetValue("grammar.pawn", pawn);
    context.SetValue("grammar.warden", warden.pawn);

    context.SetValue("grammar.speaker", speaker);
    context.SetValue("grammar.listener", listener);
    context.SetValue("grammar.satisfaction", satisfaction);
    context.SetValue("grammar.information", this);
    
    // The text comes from the need type's own grammar rather than from a moral interaction type.
    string result = Manager<GrammarManager>.Instance.Resolve(needType.details, context);

    context.Free();

    return result;
  }
  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    // With no speaker, a speaker without a place, or a place that is not playing, the fixed
    // sentence is used instead of grammar.
    if (speaker == null)
    {
      return GenericLine(speaker, listener);
    }

    if (speaker.place == null)
    {
      return GenericLine(speaker, listener);
    }

    if (!speaker.place.playing)
    {
      return GenericLine(speaker, listener);
    }

    if (context == null)
    {
      context = OctScriptContext.AllocateContext();
    }
    else
    {
      context.Reference();
    }
    
    // Set only for this call and removed again before Free, so a caller's context does not keep
    // it.
    context.SetValue("grammar.deterministic", true);

    string result = GetLines(speaker, listener, context);
    
    context.RemoveValue("grammar.deterministic");

    context.Free();

    return result;
  }

  public override Information GetResponse(Pawn speaker, Pawn listener)
  {
    Information info = base.GetResponse(speaker, listener);

    // A listener who is not the warden answers with its own information for the same need type, if
    // it has that need. Otherwise the base response stands.
    if (listener != warden && listener.character.needs != null)
    {
      foreach (CharacterNeed need in listener.character.needs.needs)
      {
        if (need.type == needType)
        {
          return need.information;
        }
      }
    }

    return info;
  }

  public override bool UseCustomTooltip()
  {
    return true;
  }

  public override string GetTooltip(Pawn thinker, OctScriptContext context = null, Color? color = null)
  {
    string result = base.GetTooltip(thinker, context, color);

    // Reasons are appended only while the state is current, looked up by the need type's name.
    if (current && needType != null && pawn.character.needs != null)
    {
      string reasons = pawn.character.needs.GetNeed(needType.name).GetReasons(context);

      if (reasons != null)
      {
        result += "\n";
        result += reasons;
      }
    }

    return result;
  }

  protected override float ConversationScore(Pawn speaker, Pawn listener)
  {
    // Only the pawn's own talk about its need is rescaled; other speakers keep the base score.
    float score = base.ConversationScore(speaker, listener);

    if (speaker == pawn)
    {
      // While current the multipliers are Exceeded 0.5, Met 0, Unmet 3.75 and Subceeded 7.5.
      if (current)
      {
        switch (satisfaction)
        {
          case CharacterNeedSatisfaction.Exceeded:
          {
            score *= 0.5f;
            break;
          }
          case CharacterNeedSatisfaction.Met:
          {
            score *= 0f;
            break;
          }
          case CharacterNeedSatisfaction.Unmet:
          {
            score *= 3.75f;
            break;
          }
          case CharacterNeedSatisfaction.Subceeded:
          {
            score *= 7.5f;
            break;
          }
        }
      }
      else
      {
        // Once past, each multiplier is a third to a half as large, and a met need still gives 0.
        switch (satisfaction)
        {
          case CharacterNeedSatisfaction.Exceeded:
          {
            score *= 0.25f;
            break;
          }
          case CharacterNeedSatisfaction.Met:
          {
            score *= 0f;
            break;
          }
          case CharacterNeedSatisfaction.Unmet:
          {
            score *= 1.25f;
            break;
          }
          case CharacterNeedSatisfaction.Subceeded:
          {
            score *= 2.5f;
            break;
          }
        }
      }

      // Telling the warden doubles the score, so a current subceeded need told to the warden
      // scores 15 times the base.
      if (listener == warden.pawn)
      {
        score *= 2f;
      }
    }

    return score;
  }

  /// <summary>
  /// Current states keep their full reaction size; base scaling applies only once the state is out
  /// of date.
  /// </summary>
  public override void ScaleReaction(ref InformationReaction reaction)
  {
    if (!current)
    {
      base.ScaleReaction(ref reaction);
    }
  }

  public override float MemoryDurationMultiplier(Pawn to)
  {
    // Fixed multiplier of 0.25 for every pawn.
    return 0.25f;
  }
}

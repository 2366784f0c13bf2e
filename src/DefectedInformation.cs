/*
 * Records a pawn leaving one kingdom for another, with the reason picked from the pawn's
 * justification against the old ruler or toward the new one. After the reason is chosen, the
 * constructor informs subjects and the pawn's new place. Reactions are fixed for the three people
 * involved and scale with the listener's opinions for everyone else.
 */
using UnityEngine;

public class DefectedInformation : KingdomTransferInformation {
  public DefectedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle) {
    // reason for defecting
    Information oldJustification;
    float oldValue;
    newContext.pawn.GetJustification(oldContext.ruler, out oldJustification, out oldValue);
    // reason for accepting
    Information newJustification;
    float newValue;
    newContext.pawn.GetJustification(newContext.ruler, out newJustification, out newValue, false);
    // select reason
    if (oldJustification != null) {
      if (newJustification != null) {
        if (oldValue > newValue) {
          SetReason(oldJustification);
        } else {
          SetReason(newJustification);
        }
      } else {
        SetReason(oldJustification);
      }
    } else if (newJustification != null) {
      SetReason(newJustification);
    }
    // finish
    InformSubjects();
    if (newContext.pawn.place != null) {
      InformPlace(newContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DefectedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  #region Implementation

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    // The old ruler reacts -3 toward the defector and -1.5 toward the new ruler and kingdom; the
    // new ruler gains 0.25 toward the defector, and the defector gains 0.25 toward the new ruler
    // and kingdom.
    if (from == oldContext.ruler) {
      if (target == oldContext.pawn) {
        return new InformationReaction(-3f);
      } else if (target == newContext.ruler) {
        return new InformationReaction(-1.5f);
      } else if (target == newContext.kingdom) {
        return new InformationReaction(-1.5f);
      }
    } else if (from == newContext.ruler) {
      if (target == oldContext.pawn) {
        return new InformationReaction(0.25f);
      }
    } else if (from == oldContext.pawn) {
      if (target == newContext.ruler) {
        return new InformationReaction(0.25f);
      } else if (target == newContext.kingdom) {
        return new InformationReaction(0.25f);
      }
    } else if (from != oldContext.pawn) {
      if (target == oldContext.pawn) {
        // A third party's view of the defector follows its preference between the rulers: opinion
        // 4 of the new ruler and 2 of the old gives (4 - 2) * 0.25 = 0.5, and the reverse gives
        // -0.5.
        return new InformationReaction((from.GetOpinionValue(newContext.ruler) - from.GetOpinionValue(oldContext.ruler)) * 0.25f);
      } else if (target == oldContext.ruler) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * -0.25f);
      } else if (target == oldContext.kingdom) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * -0.25f, -0.125f);
      } else if (target == newContext.ruler) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * 0.25f);
      } else if (target == newContext.kingdom) {
        return new InformationReaction(from.GetOpinionValue(oldContext.pawn) * 0.25f);
      }
    }
    return InformationReaction.None;
  }

  public override float GetStoryValue() {
    return 2f;
  }
  #endregion

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, oldContext.pawn, "I", "you", "{subject}") + " defected from " + oldContext.kingdom.GetName() + " to " + newContext.kingdom.GetName() + YearString(context) + ReasonString(speaker, listener, context) + ".";
  }

  #endregion
}

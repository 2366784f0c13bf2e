/*
 * Records a pawn abandoning its kingdom and supplies the opinion reactions for that event. The
 * static GetReaction holds the rules. Both the information's own GetInitialReaction and the
 * script-side reaction provider, which reads the subject and pawn from a script context by key,
 * compute their results through it.
 */
using UnityEngine;

public class DesertedInteractionReactionProvider : ReactionProvider {
  public string pawnKey = "pawn";

  public DesertedInteractionReactionProvider() {}
  public DesertedInteractionReactionProvider(string subjectKey, string pawnKey = "pawn") : base(subjectKey) {
    this.subjectKey = subjectKey;
    this.pawnKey = pawnKey;
  }

  public override InformationReaction GetReaction(Pawn from, OctScriptContext context) {
    return DesertedInformation.GetReaction(from, context.GetValue<ISubject>(subjectKey), context.GetValue<Pawn>(pawnKey));
  }
}

public class DesertedInformation : KingdomTransferInformation {
  public DesertedInformation(PawnContext oldContext, PawnContext newContext, PawnTitleType newTitle) : base(oldContext, newContext, newTitle) {
    // reason for desertion
    Information oldJustification;
    float oldValue;
    // A reason is attached only when GetJustification returns true.
    if (oldContext.pawn.GetJustification(oldContext.ruler, out oldJustification, out oldValue)) {
      SetReason(oldJustification);
    }
    // finnish
    InformSubjects();
    if (oldContext.pawn.place != null) {
      InformPlace(oldContext.pawn.place);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DesertedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  #region Implementation

  public static InformationReaction GetReaction(Pawn from, ISubject target, PawnContext context) {
    // The two people involved get fixed values: the ruler reacts -2 toward the deserter, and the
    // deserter reacts -0.25 toward the ruler and its kingdom. Anyone else is scaled by opinion: a
    // listener with opinion 2 of the ruler reacts -0.5 toward the deserter, and opinion 2 of the
    // deserter gives -0.5 toward the ruler.
    if (from == context.ruler) {
      if (target == context.pawn) {
        return new InformationReaction(-2f);
      }
    } else if (from == context.pawn) {
      if (target == context.ruler) {
        return new InformationReaction(-0.25f);
      } else if (target == context.kingdom) {
        return new InformationReaction(-0.25f, -0.125f);
      }
    } else {
      if (target == context.pawn) {
        return new InformationReaction(from.GetOpinionValue(context.ruler) * -0.25f);
      } else if (target == context.ruler) {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * -0.25f);
      } else if (target == context.kingdom) {
        return new InformationReaction(from.GetOpinionValue(context.pawn) * -0.25f, -0.125f);
      }
    }
    return InformationReaction.None;
  }
  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    return DesertedInformation.GetReaction(from, target, oldContext);
  }
  
  public override float GetStoryValue() {
    return 2f;
  }

  #endregion

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return NameVariant(speaker, listener, oldContext.pawn, "I", "You", "{subject}") + " deserted " + oldContext.kingdom.GetName() + YearString(context) + ReasonString(speaker, listener, context) + ".";
  }

  #endregion
}

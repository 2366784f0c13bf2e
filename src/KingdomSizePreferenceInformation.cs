/*
 * Records a pawn's preferred kingdom size as a level: 3 is large, 2 medium, 1 small, and any other
 * value shows as tiny. The record is added straight to the pawn rather than spread to subjects.
 * Other pawns warm to the holder the closer their own preference is.
 */
using UnityEngine;

public class KingdomSizePreferenceInformation : Information
{
  public Pawn pawn { get; private set; }
  public int preference { get; private set; }

  public KingdomSizePreferenceInformation(Pawn pawn, int preference)
  {
    this.pawn = pawn;
    this.preference = preference;

    pawn.AddInformation(this);
  }
  public KingdomSizePreferenceInformation(OctSaveInitializer initializer) : base(initializer)
  {
  }

  protected override void VisitSubjects()
  {
    VisitSubject(pawn);
  }

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target)
  {
    if (from != pawn && target == pawn)
    {
      // Matching levels give 0.25, and each level apart subtracts 0.25, so preferences 3 and 1
      // give -0.25.
      return new InformationReaction(0.25f - Mathf.Abs(from.kingdomSizePreference - preference) * 0.25f, 0f);
    }
    else
    {
      return InformationReaction.None;
    }
  }

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null)
  {
    string details = null;

    details = NameVariant(speaker, listener, pawn, "I prefer ", "You prefer ", "{subject} prefers ");

    if (preference == 3)
    {
      details += "large";
    }
    else if (preference == 2)
    {
      details += "medium";
    }
    else if (preference == 1)
    {
      details += "small";
    }
    else
    {
      details += "tiny";
    }

    details += " Kingdoms";

    return details;
  }

  public override Information GetResponse(Pawn speaker, Pawn listener)
  {
    // The reply is the listener's own preference record.
    return listener.kingdomSizePreferenceInfo;
  }

  public override float MemoryDurationMultiplier(Pawn to)
  {
    return 0.5f;
  }

  /// <summary>
  /// Reactions keep their full size because base scaling is skipped.
  /// </summary>
  public override void ScaleReaction(ref InformationReaction reaction)
  {
    // Do Nothing
  }
}

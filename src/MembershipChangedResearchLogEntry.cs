/*
 * Logs a pawn's change of membership, keyed by the kind of Information object passed in; Verb maps
 * that type to a phrase appended after the pawn's link, and the tooltip shows the pawn.
 */
using UnityEngine;

public class MembershipChangedResearchLogEntry : ResearchLogEntry {
  public Pawn pawn { get; private set; }
  public Information transfer { get; private set; }

  public MembershipChangedResearchLogEntry(Pawn pawn, Information transfer) {
    this.pawn = pawn;
    this.transfer = transfer;
  }

  public MembershipChangedResearchLogEntry(OctSaveInitializer initializer) : base(initializer) {}

  /// <summary>
  /// Matches on the runtime type of transfer; founding a kingdom and joining both read as joined.
  /// </summary>
  public string Verb() {
    switch (transfer) {
    case DiedInformation _: return "died";
    case KilledInformation _: return "was killed";
    case FoundedKingdomInformation _: case JoinedInformation _: return "joined";
    case DesertedInformation _: return "deserted";
    case DefectedInformation i:
      // A defection reads as defected to when the new context's kingdom is the player's, and
      // defected from otherwise.
      if (Manager<KingdomManager>.Instance.IsPlayerKingdom(i.newContext.kingdom)) {
        return "defected to";
      } else {
        return "defected from";
      }
    case ImprisonedInformation _: return "imprisoned";
    case FreedInformation _: return "freed";
    case KickedOutInformation _: return "kicked out";
    }
    // Any other type, or a null transfer, yields null, which the concatenation in ToString renders
    // as an empty string.
    return null;
  }

  public override string ToString() {
    return DatePrefix() + " " + UIManager.CharacterLink(pawn.character) + " " + Verb();
  }

  public override void Tooltip(UIWindowBehavior popup) {
    PawnTooltipWindowContents.InstanceTooltip(popup, pawn);
  }
}

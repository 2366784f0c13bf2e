/*
 * Records a kingdom dissolving. It informs only the kingdom's home place, if there is one, not the
 * subjects, and gives a story value of 5.
 */
using UnityEngine;

public class DissolvedInformation : Information {
  public Kingdom kingdom { get; private set; }

  public DissolvedInformation(Kingdom kingdom) {
    this.kingdom = kingdom;
    // A kingdom without a home produces a record that no place is told about.
    if (kingdom.home != null) {
      InformPlace(kingdom.home);
    }
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DissolvedInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitSubject(kingdom);
  }

  public override float GetStoryValue() {
    return 5f;
  }

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    return kingdom.GetName() + " dissolved in " + YearString(context);
  }
  #endregion
}

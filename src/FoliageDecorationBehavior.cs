using UnityEngine;

public class FoliageDecorationBehavior : OctBehavior {
  public Foliage foliage { get; private set; }

  public void SetFoliage(Foliage foliage) {
    this.foliage = foliage;
    // Registration is two-way: the foliage keeps this decoration so selection visits it too.
    foliage.SetDecorationBehavior(this);
  }

  public void OnDestroy() {
    // A decoration replaced before its deferred destroy leaves the new one in place.
    if (foliage.decorationBeh == this)
      foliage.SetDecorationBehavior(null);
  }

  /// <summary>
  /// Selecting the decoration selects the owning plant's behavior.
  /// </summary>
  public override ActorBehavior Select() {
    return foliage.folBeh;
  }
}

/*
 * Plays an optional animation and does nothing else. It accepts any executor, and GrazeVerb lets a
 * character in this verb start grazing.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class GenericChildVerb : Verb
{
  private string animation;

  public GenericChildVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public GenericChildVerb(string animation)
  {
    this.animation = animation;
  }

  public override bool CanTransitionTo(VerbCharacterFacet executor)
  {
    return true;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    if (animation != null)
    {
      executor.character.animations.PlayAnimation(animation);
    }
  }
}

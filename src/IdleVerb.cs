/*
 * Plays the character's idle animation when assigned, and accepts any executor, so any character
 * can switch to it.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class IdleVerb : Verb
{
  public IdleVerb(OctSaveInitializer initializer)
      : base(initializer)
  {
  }

  public IdleVerb()
  {
  }

  public override bool CanTransitionTo(VerbCharacterFacet executor)
  {
    return true;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    Character character = executor.character;
    character.animations.PlayAnimation(character.idleAnimation);
  }
}

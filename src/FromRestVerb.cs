/*
 * Plays the rise-from-rest animation and completes one second after assignment. The verb can only
 * start while the character is resting, and only a DieVerb can interrupt it.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class FromRestVerb : Verb
{
  private TimeStamp transitionTime;

  public FromRestVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public FromRestVerb()
  {
  }

  public override bool CanTransitionTo(VerbCharacterFacet executor)
  {
    return executor.character.resting;
  }

  public override bool CanInterrupt(Verb nextVerb)
  {
    return nextVerb is DieVerb;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    transitionTime = Manager<TimeManager>.Instance.seconds + 1f;
    ((Character)executor.actor).animations.PlayAnimation("Armature|FromRest");
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    if (Manager<TimeManager>.Instance.seconds >= transitionTime)
    {
      Complete();
    }
  }
}

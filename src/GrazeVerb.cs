/*
 * Makes a character graze on foliage on a randomized timer. Each time the timer runs out there is
 * a 50 percent chance to strip up to 10 health from the foliage and turn it into Food. A new speed
 * is then picked, which sets both the next delay and the animation rate. The grazing vocal plays
 * on assignment and stops on unassignment.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;

public class GrazeVerb : Verb
{
  private Foliage target;
  private float foodPerGraze;
  private TimeStamp timeToDamage;

  public GrazeVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public GrazeVerb(Foliage target, float foodPerGraze)
  {
    this.target = target;
    this.foodPerGraze = foodPerGraze;
  }

  public override bool CanTransitionTo(VerbCharacterFacet executor)
  {
    // Also accepts a character that is currently in a GenericChildVerb.
    return base.CanTransitionTo(executor) || executor.verb is GenericChildVerb;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    Character character = (Character) executor.actor;
    Vector3 vector = target.pos - executor.actor.pos;
    vector.y = 0.0f;
    // Only the horizontal direction is used, and a zero vector is skipped so facing stays
    // unchanged when standing on the target.
    if (vector.magnitude > 0f)
      character.SetForward(vector, false);
    float num = 0.667f + UnityEngine.Random.value * 0.6667f;
    // num runs from 0.667 to about 1.33, so the first bite comes after roughly 3.75 to 7.5
    // seconds; num 1 gives 5.
    timeToDamage = Manager<TimeManager>.Instance.seconds + 5f / num;
    character.animations.PlayAnimation("Armature|Graze", num);
    character.audio.PlayAudio(character.GetAudioHandle("Graze"), "Vocals");
  }

  protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    from.character.audio.StopVoice("Vocals");
    base.Unassigned(from, nextVerb);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    if (Manager<TimeManager>.Instance.seconds >= timeToDamage)
    {
      Character character = (Character) executor.actor;
      if (UnityEngine.Random.value > 0.5f)
      {
        float val = Mathf.Min(target.health, 10f);
        target.Damage((Actor) null, val);
        // Food gained scales with the health removed: foliage with 4 health and foodPerGraze 20
        // give 4 / 10 × 20 = 8.
        character.stats.DeltaStat("Food", val / 10f * foodPerGraze, float.MinValue, float.MaxValue);
      }
      // Later delays use a speed from 0.5 to 1.5, which gives about 3.3 to 10 seconds.
      float num = 0.5f + UnityEngine.Random.value;
      timeToDamage = Manager<TimeManager>.Instance.seconds + 5f / num;
      character.animations.AdjustRate(num);
    }
  }
}

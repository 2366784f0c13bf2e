/*
 * Fills a bucket from a water tile after a short random delay, with no skill roll. The character
 * faces the water and plays the gather animation, and when the time passes the bucket's Contents
 * stat rises by 100 and the verb completes.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

public class FillBucketVerb : Verb
{
  private InstancedItem bucket;
  private TilePos targetWater;
  private TimeStamp timeToWater;

  public FillBucketVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public FillBucketVerb(InstancedItem bucket, TilePos targetWater)
  {
    this.bucket = bucket;
    this.targetWater = targetWater;
    // The delay of 1 to 1.5 seconds starts when the verb is constructed, not when it is assigned.
    this.timeToWater = Manager<TimeManager>.Instance.seconds + UnityEngine.Random.Range(1f, 1.5f);
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    Vector3 forward = ((Vector3)targetWater - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);
    executor.character.animations.PlayAnimation("Armature|GatherWater");
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    if (Manager<TimeManager>.Instance.seconds >= timeToWater)
    {
      this.bucket.DeltaStat("Contents", 100f);
      Complete();
    }
  }
}

/*
 * Cranks a catapult until it fires. Each time the Crafting timer runs out it is set again and
 * Crafting is rolled. While the catapult is not firing, a success adds 0.1 to progress and shows
 * it on the character's progress bar. At 1 or more the verb spawns a work debris emitter, fires
 * the catapult and resets progress to 0. The bar appears on assignment and is hidden on
 * unassignment, and the verb fails if the target is null or destroyed.
 */
using UnityEngine;

public class FireCatapultVerb : Verb
{
  private CatapultPropActor target;
  private TimeStamp timeToFire;
  private float progress;

  public FireCatapultVerb(CatapultPropActor target)
  {
    this.target = target;
  }

  public FireCatapultVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);

    Vector3 forward = (target.pos - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);

    executor.character.animations.PlayAnimation("Armature|Craft");
    timeToFire = RollRate("Crafting", 1f/4f);

    // charBeh can be null, so every call to the progress bar checks it first.
    if(executor.character.charBeh != null)
    {
      executor.character.charBeh.ShowProgress();
      executor.character.charBeh.SetProgress(0.0f);
    }
  }

  protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    if(from.character.charBeh != null)
    {
      from.character.charBeh.HideProgress();
    }

    base.Unassigned(from, nextVerb);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);

    // failed if null
    if(target == null)
    {
      Failed();
      return;
    }
    
    // failed if destroyed
    if(target.destroyed)
    {
      Failed();
      return;
    }
    
    // dont increment this progress if
    // the character fails their roll
    if(Manager<TimeManager>.Instance.seconds >= timeToFire)
    {
      timeToFire = RollRate("Crafting", 1f/4f);
      Character chara = (Character)executor.actor;
      if(chara.SuccessRoll("Crafting"))
      {
        // While the catapult is already firing, a success still earns experience but adds no
        // progress.
        if(!target.firing)
        {
          // Ten successful rolls bring progress from 0 to 1, which fires the catapult.
          progress = progress + 0.1f;
          
          if(executor.character.charBeh != null)
          {
            executor.character.charBeh.SetProgress(progress);
          }

          // finishing the cranking causes it to fire
          if(progress >= 1f)
          {
            // do this here bc it looks better
            Manager<DebrisManager>.Instance.MaybeSpawnEmitter("Work", chara.pos + Vector3.up * 0.5f + chara.rot.forward * 0.5f, 1.0f - chara.DistributedRoll("Guarding", 0.75f, 1.0f));
            
            target.Fire();
            progress = 0;
          }
        }
        chara.AwardExperience("Crafting", 2.0f);
      }
      else
      {
        chara.AwardExperience("Crafting", 2.0f / 0.6f);
      }
    }
  }
}

/*
 * Finishes a winery whose state is Complete, using the same pattern of a Cooking timer and a
 * Cooking roll. If the winery is in any other state, the verb completes without doing anything.
 */
using UnityEngine;

public class FinishWineVerb : Verb
{
  public WineryPropActor winery { get; private set; }
  private TimeStamp timeToStart;

  public FinishWineVerb(WineryPropActor winery)
  {
    this.winery = winery;
  }

  public FinishWineVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    Vector3 forward = (winery.pos - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);
    executor.character.inventory.StowAll();
    executor.character.animations.PlayAnimation("Armature|Pick");
    this.timeToStart = RollRate("Cooking", 10f);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    if (winery.state != global::WineryPropActor.State.Complete)
    {
      this.Complete();
    }
    else if(Manager<TimeManager>.Instance.seconds >= this.timeToStart)
    {
      timeToStart = RollRate("Cooking", 10f);
      Character chara = (Character)executor.actor;
      if(chara.SuccessRoll("Cooking"))
      {
        // The value passed is the Cooking stat times effort; for example, Cooking 4 at effort 0.5
        // passes 2.
        winery.FinishWine(executor.character, executor.character.stats.GetStatValue("Cooking") * executor.character.GetEffort());
        chara.AwardExperience("Cooking", 20.0f);
        this.Complete();
      }
      else
      {
        // A failed roll leaves the winery unchanged, and the next attempt waits for the new time.
        chara.AwardExperience("Cooking", 20.0f / 0.6f);        
      }
    }
  }
}

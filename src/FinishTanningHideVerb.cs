/*
 * Takes a finished hide out of one tannery slot. After assignment the character faces the tannery,
 * stows its items and works on a Crafting timer. Each time the timer runs out it is set again and
 * Crafting is rolled. A success calls FinishTanning, reports the resulting item to the
 * TanHidesCommand rule when that is the current command, awards experience and completes.
 */
using UnityEngine;

public class FinishTanningHideVerb : Verb
{
  public TanneryPropActor tannery { get; private set; }
  public int slot { get; private set; }
  private TimeStamp timeToTan;

  public FinishTanningHideVerb(TanneryPropActor tannery, int slot)
  {
    this.tannery = tannery;
    this.slot = slot;
  }

  public FinishTanningHideVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);
    Vector3 forward = (tannery.pos - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);
    executor.character.inventory.StowAll();
    executor.character.animations.PlayAnimation("Armature|Pick");
    this.timeToTan = RollRate("Crafting", 10f);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    // An empty slot ends the verb as completed, not failed.
    if (tannery.slots[slot].item == null)
    {
      Complete();
    }
    else if (Manager<TimeManager>.Instance.seconds >= timeToTan)
    {
      // yes I could not be lazy and add this to the tannery rule...    
      timeToTan = RollRate("Crafting", 10f);
      Character chara = (Character)executor.actor;
      if(chara.SuccessRoll("Crafting"))
      {
        ItemActor act = tannery.FinishTanning(slot);
        if (act != null)
        {
          if (this.command is TanHidesCommand tanHidesCommand)
          {
            tanHidesCommand.rule.Crafted(act);
          }
        }
        chara.AwardExperience("Crafting", 20.0f);
        Complete();
      }
      else
      {
        // A failed roll awards 20 / 0.6, about 33.3 experience, and the next attempt waits for the
        // new time.
        chara.AwardExperience("Crafting", 20.0f / 0.6f);
      }
    }
  }
}

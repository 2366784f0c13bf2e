/*
 * Puts out the fire on one tile. On assignment the character stows its inventory, faces the tile
 * and plays the extinguish animation. Each Tick completes once the tile is no longer on fire.
 * Otherwise, when the scheduled time passes, it schedules the next attempt and rolls, and a
 * success passes a distributed roll to FireManager.Fight for that tile.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class FightFireVerb : Verb
{
  private TilePos tile;
  private TimeStamp timeToFight;

  public FightFireVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public FightFireVerb(TilePos tile)
  {
    this.tile = tile;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);

    ((Character)executor.actor).inventory.StowAll();
    Vector3 forward = ((Vector3)tile - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);
    executor.character.animations.PlayAnimation("Armature|Extinguish");

    {
      timeToFight = RollRate(null);
    }
    
  }

   protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    // Stops the "Verb" voice channel when the character leaves this verb.
    from.character.audio.StopVoice("Verb");
    base.Unassigned(from, nextVerb);
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);
    if (!Manager<FireManager>.Instance.OnFire(tile))
    {
      Complete();
    }
    else if (Manager<TimeManager>.Instance.seconds >= timeToFight)
    {
      timeToFight = RollRate(null);
      Character chara = (Character)executor.actor;
      if(chara.SuccessRoll(null, 0.75f))
      {
        chara.AwardExperience(2.0f, null);
        Manager<FireManager>.Instance.Fight(tile, chara.DistributedRoll(null, 1.0f, 1.25f));
      }
      else
      {
        chara.AwardExperience(2.0f / 0.6f, null);
      }
    }
  }
}

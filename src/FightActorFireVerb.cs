using UnityEngine;
using UnityEngine.Assertions;

/// <summary>
/// Puts out fire on an actor, which may be a character or a prop, by rolling the given attribute on
/// an interval.
/// </summary>
public class FightActorFireVerb : Verb
{
  private Actor target;
  private string attribute;
  private TimeStamp timeToFight;

  private int count;

  // buffs
  private StatModifier modifier;
  private StatMultiplier multiplier;

  public FightActorFireVerb(Actor target, string attribute)
  {
    this.target = target;
    this.attribute = attribute;
  }

  public FightActorFireVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);

    // Hands are emptied before the extinguish or help animation plays.
    executor.character.inventory.StowAll();
    Vector3 forward = (target.pos - executor.actor.pos).normalized;
    executor.character.SetForward(forward, false);

    {
      timeToFight = RollRate(attribute);
    }

    Character characterTarget = target as Character;
    if(characterTarget != null)
    {
      // animate whatever this is
      executor.character.animations.PlayAnimation("Armature|Pick", 1.0f);

      // A character target gets a large Panic reduction and a quarter move speed while being
      // helped, and Unassigned removes both.
      modifier = characterTarget.stats.AddStatModifier("Panic", "Getting Help", -100f, -1f);
      multiplier = characterTarget.stats.AddStatMultiplier("MoveSpeed", "Getting Help", 0.25f, 0f);
    }
    else
    {
      // animate
      executor.character.animations.PlayAnimation("Armature|Extinguish", 1.0f);
    }
  }

  protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    Character characterTarget = target as Character;
    if(characterTarget != null)
    {
      if(modifier != null)
      {
        // Modifiers exist only for character targets, so a null check covers a verb reassigned
        // from a save.
        characterTarget.stats.RemoveStatModifier(modifier);
      }
      if(multiplier != null)
      {
        characterTarget.stats.RemoveStatMultiplier(multiplier);
      }
    }

    base.Unassigned(from, nextVerb);
  }

  public override void Tick(float dt)
  {
    // this could be done in one tick or something
    // but it will run this verb over many ticks

    base.Tick(dt);

    if(Manager<TimeManager>.Instance.seconds >= timeToFight)
    {
      timeToFight = RollRate(attribute);

      if(executor.character.SuccessRoll(attribute, 0.75f))
      {
        // reduces heat by some amount based on this characters stat
        executor.character.AwardExperience(attribute, 2.0f);
        // A fight strength is rolled between 1.0 and 1.25 scaled by the attribute.
        Manager<FireManager>.Instance.Fight(target, executor.character.DistributedRoll(attribute, 1.0f, 1.25f));
        // FireManager.Fight may have unassigned this verb, leaving executor null, so nothing below
        // may use it.
        if(executor == null)
        {
          // transitioned by the fire manager?
          return;
        }
      }
      else
      {
        executor.character.AwardExperience(attribute, 2.0f / 0.6f);
      }

      // check our distance and fail if too far
      Vector3 diff = OctoberMath.DiffIgnoreFloorHeight(executor.character.pos, target.pos);
      // The range check runs only on roll ticks, ignores floor height, and fails beyond 0.75
      // units.
      if(diff.magnitude > 0.75f)
      {
        // this will suck if the target actor goes behind the wall
        Failed();
        return;
      }

      // update target forward
      Vector3 forward = (target.pos - executor.character.pos).normalized;
      executor.character.SetForward(forward, false);
    }
  }
}

/*
 * Digs at a terrain gatherable with a skill that defaults to Mining. On assignment the character
 * faces the target, plays the dig animation and draws its primary item; on unassignment it stows
 * everything. Damage happens only when a "Dig" message arrives through Notify. Each such message
 * plays the target's gather sound, shakes the camera and rolls the skill. Tick only checks whether
 * the target is destroyed and completes if it is.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Scripting;

public class GatherGatherableVerb : Verb
{
  private TerrainGatherableActor target;
  public string skill { get; private set; }

  public GatherGatherableVerb(TerrainGatherableActor target, string skill = "Mining")
  {
    this.target = target;
    this.skill = skill;
  }

  public GatherGatherableVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);

    executor.character.SetForward((target.pos - executor.actor.pos).normalized, false);
    Character character = (Character)executor.actor;
    character.animations.PlayAnimation("Armature|Dig");
    RollRate(skill);
    character.inventory.Draw("Primary");
  }

  protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
  {
    from.character.inventory.StowAll();
    base.Unassigned(from, nextVerb);
  }
  
  public override void Notify(string message)
  {
    base.Notify(message);
    if (message == "Dig")
    {
      RollRate(skill);
      Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle(target.type.gatherSound));
      Manager<CameraManager>.Instance.TriggerCameraShake(executor.character, 0.125f);

      Character chara = (Character)executor.actor;
      if(chara.SuccessRoll(skill))
      {
        // Without a usable tool the factor stays 1, so a hit deals 6 times the distributed roll.
        float toolFactor = 1f;
        if (executor.character.type.genus == CharacterType.Genus.Humanoid && executor.character.inventory != null) 
        {
          InstancedItem instancedWeapon = executor.character.inventory.GetEquipped("Primary") as InstancedItem;
          if (instancedWeapon != null && instancedWeapon.HasStat("Damage"))
          {
            // The tool's Damage is capped by skill: Damage 10 with skill 2 gives min(10, 9) = 9,
            // so a hit deals 14 times the roll.
            toolFactor = Mathf.Min(instancedWeapon.GetStat("Damage"), 3f * (executor.character.stats.GetStatValue(skill) + 1f));
          }
        }
        target.Damage(executor.actor, (5f + toolFactor) * chara.DistributedRoll(skill));
        chara.AwardExperience(skill, 2.0f);
      }
      else
      {
        // A missed swing still awards experience, 2 / 0.6 instead of 2.
        chara.AwardExperience(skill, 2.0f / 0.6f);
      }
    }
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);

    if (target.destroyed)
    {
      Complete();
    }
  }
}

/*
 * Feeds an item to a target character on a repeating timer tied to the executor's Nursing skill.
 * Assigned plays the feed animation and schedules the first attempt. Each Tick past that time
 * schedules the next attempt and then rolls Nursing. A success applies the item's consumable stat
 * modifiers to the target, records or refreshes a feeling about the food, plays an eat or drink
 * sound and completes. A failure only awards experience, and a null item fails the verb.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Playables;
using UnityEngine.Scripting.APIUpdating;

public class FeedCharacterVerb : Verb
{
  private Character target;
  private Item item;

  private TimeStamp timeToFeed;

  public FeedCharacterVerb(OctSaveInitializer initializer)
    : base(initializer)
  {
  }

  public FeedCharacterVerb(Character target, Item item)
  {
    this.target = target;
    this.item = item;
  }

  protected override void Assigned(Verb previousVerb)
  {
    base.Assigned(previousVerb);

    // animate
    executor.character.animations.PlayAnimation("Armature|Feed", 1.0f);

    timeToFeed = RollRate("Nursing");
  }

  public override void Tick(float dt)
  {
    base.Tick(dt);

    // bail out if we dont have food
    if(item == null)
    {
        Failed();
        return;
    }

    if(Manager<TimeManager>.Instance.seconds >= timeToFeed)
    {
      // The next attempt is scheduled before the roll, so a failed roll retries at the new time
      // rather than on every tick.
      timeToFeed = RollRate("Nursing");

      // this is the mothering
      if (executor.character.SuccessRoll("Nursing", 0.5f))
      {
        executor.character.AwardExperience("Nursing", 2.0f);
        

        // then this is the character
        var stats = target.GetFacet<StatFacet>();

        // then the streotypical sim stat regen
        if (item is StackedItem stackItem)
        {
          // A stacked item loses one instance per feeding, and each of its modifiers is applied to
          // the target by stat name with no clamping.
          var type = stackItem.stackedType;
          stackItem.ConsumeInstances(1);
          if (type.consumableModifiers != null) 
          {
            foreach (var mod in type.consumableModifiers) 
            {
                    
              stats.DeltaStat(mod.name, mod.delta, float.MinValue, float.MaxValue);
            }
          }
        }
        else if (item is InstancedItem instItem)
        {
          // An instanced item is not consumed here; each modifier can change a target stat, a stat
          // on the item itself, or both, depending on which names are set.
          var type = instItem.instancedType;
          if (type.consumableModifiers != null) 
          {
            foreach (var mod in type.consumableModifiers) 
            {
              if(mod.characterStatName != null)
              {
                stats.DeltaStat(mod.characterStatName, mod.characterStatDelta, float.MinValue, float.MaxValue);
              }
              if(mod.itemStatName != null)
              {
                instItem.DeltaStat(mod.itemStatName, mod.itemStatDelta);
              }
            }
          }
        }

        // happiness
        Opinion opinion = target.pawn.GetOpinion(item.type);
        // A feeling is recorded only when the target pawn has an opinion of this food type that is
        // stronger than NoOpinion.
        if (opinion != null && opinion.GetStrength() != Opinion.Strength.NoOpinion)
        {
          var existing = false;
          var pawn = new PawnContext(target.pawn);
          // If there is already a feeling about this pawn eating this same food, its expiration is
          // reset instead of adding a second memory.
          target.pawn.VisitShortTermMemories(memory =>
          {
            if (memory is FeelingMemory feelingMemory && feelingMemory.reason.info is AteInformation ateInfo && ateInfo.pawn == pawn && ateInfo.food == item.type)
            {
              memory.ResetExpiration();
              existing = true;
            }
          });
          if (!existing)
          {
            // only do an AteInformation when we don't already have momentum in the thing
            new AteInformation(pawn, item.type);
          }
        }

        // eat sfx
        var nutrition = item.type.definition as INutrition;
        // An item whose definition is not INutrition plays no sound but still completes the verb.
        if(nutrition != null)
        {
          if(nutrition.IsDrink())
          {
            Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Drink"));
          }
          else
          {
            Manager<AudioManager>.Instance.PlayOneShot(executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Eat"));
          }
        }
        
        Complete();
      }
      else
      {
        // A failure gives more experience than a success: 2 / 0.6 is about 3.33, against 2.
        executor.character.AwardExperience("Nursing", 2.0f / 0.6f);
      }
    }
  }
}

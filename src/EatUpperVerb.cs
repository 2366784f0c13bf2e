/*
 * Upper-body verb that eats or drinks one item over a duration set by the item's nutrition. "Flap"
 * notifications play an eat or drink sound and flap the mouth. When the timer ends, it reuses a
 * matching short-term ate memory or creates a new AteInformation, applies the item's consumable
 * modifiers, and completes. Unassigning drops or stores held items unless another EatUpperVerb
 * follows. Carrying resumes afterward if anything is still carried.
 */
using UnityEngine;

public class EatUpperVerb : UpperVerb
{
    /// <summary>
    /// The item to eat
    /// </summary>
    public Item item { get; private set; }
    private TimeStamp timeToEat;

    public EatUpperVerb(Item item)
    {
        this.item = item;
        INutrition nut = item.type.definition as INutrition;
        if (nut != null)
        {
            // Duration is (0.5 + 0.5 × NutritionPer) × 30 seconds. NutritionPer 1 gives 30 s and 0
            // gives 15 s; items without nutrition take 7.5 s.
            this.timeToEat = Manager<TimeManager>.Instance.seconds + (0.5f + nut.NutritionPer()*0.5f) * 60f*0.5f;
        }
        else
        {
            this.timeToEat = Manager<TimeManager>.Instance.seconds + 7.5f;
        }
    }

    public EatUpperVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Notify(string message)
    {
        base.Notify(message);

        if (message == "Flap") // For eat/chew
        {
            INutrition nut = item.type.definition as INutrition;
            if(nut != null)
            {
                // Items without INutrition make no sound, but the mouth still flaps.
                if(nut.IsDrink())
                {
                    Manager<AudioManager>.Instance.PlayOneShot(this.executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Drink"), 1f, 1f);
                }
                else
                {
                    Manager<AudioManager>.Instance.PlayOneShot(this.executor.actor.pos, Manager<AudioManager>.Instance.global.GetHandle("Eat"), 1f, 1f);
                }
            }

            if (this.executor.character.charBeh is CharacterBehavior cb)
            {
                cb.FlapMouth();
            }
        }
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        this.executor.character.animations.PlayAnimation("Armature|Eat", OctoberMath.DistributedRandom(0.75f, 1.25f, 2));
    }

    protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb)
    {
        base.Unassigned(from, nextVerb);

        from.character.animations.StopAnimation("Armature|Eat");

        // Chained eat verbs keep the held items; any other next verb clears the hands.
        if (!(nextVerb is EatUpperVerb))
        {
            from.character.DropOrStoreAll();
        }
    }

    public override Verb NextVerb()
    {
        // Returns to carrying only if something is still carried; otherwise there is no follow-up.
        return this.executor.character.carrying.Count > 0 ? new CarryUpperVerb() : null;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (this.item == null)
        {
            this.Failed();
            return;
        }

        if (this.item.destroyed)
        {
            this.Failed();
            return;
        }

        if (Manager<TimeManager>.Instance.seconds >= this.timeToEat)
        {
            // Use our memory system to merge lots of little 'ate x1' memories into one.
            AteInformation info = null;

            PawnContext pawn = new PawnContext(this.executor.character.pawn);
            // Every memory about this pawn eating this food type has its expiry reset, and the
            // last match found becomes `info`, so repeated bites extend one memory.
            pawn.pawn.VisitShortTermMemories((FeelingMemory memory) =>
            {
                if (memory is FeelingMemory baseMemory && baseMemory.reason.info is AteInformation ateInfo && ateInfo.pawn == pawn && ateInfo.food == this.item.type)
                {
                    memory.ResetExpiration();
                    info = ateInfo;
                }
            });

            if (info == null)
            {
                info = new AteInformation(pawn, this.item.type);
            }

            StatFacet stats = this.executor.character.stats;
            if (this.item is StackedItem stack)
            {
                StackedItemType stackType = stack.stackedType;
                // Stacked food uses up one instance per completion. Each modifier goes to the
                // character's stats, and Comfort changes are also logged as reasons on the Comfort
                // need.
                stack.ConsumeInstances(1);
                if (stackType.consumableModifiers != null)
                {
                    foreach (StackedConsumableStatModifier statDelta in stackType.consumableModifiers)
                    {
                        stats.DeltaStat(statDelta.name, statDelta.delta);
                        if (statDelta.name == "Comfort")
                        {
                            CharacterNeed comforts = this.executor.character.needs.GetNeed("Comfort");
                            if (comforts != null)
                            {
                                comforts.AddDeltaReason(new NeedDeltaReason(info.GetDetails(this.executor.character.pawn), statDelta.delta));
                            }
                        }
                    }
                }
            }
            else if (this.item is InstancedItem instance)
            {
                // Instanced items are not consumed here. Each modifier can change a character
                // stat, the item's own stat, or both.
                InstancedItemType instanceType = instance.instancedType;
                if (instanceType.consumableModifiers != null)
                {
                    foreach (InstancedConsumableStatModifier consumableDelta in instanceType.consumableModifiers)
                    {
                        if (consumableDelta.characterStatName != null)
                        {
                            stats.DeltaStat(consumableDelta.characterStatName, consumableDelta.characterStatDelta);
                            if (consumableDelta.characterStatName == "Comfort")
                            {
                                CharacterNeed comforts = this.executor.character.needs.GetNeed("Comfort");
                                if (comforts != null)
                                {
                                    comforts.AddDeltaReason(new NeedDeltaReason(info.GetDetails(this.executor.character.pawn), consumableDelta.characterStatDelta));
                                }
                            }
                        }
                        if(consumableDelta.itemStatName != null)
                        {
                            // Item-side deltas change the item itself, such as what remains in it.
                            instance.DeltaStat(consumableDelta.itemStatName, consumableDelta.itemStatDelta);
                        }
                    }
                }
            }

            this.Complete();
        }
    }

    public override bool CanLayerOver(VerbCharacterFacet bodyVerbs)
    {
        // Strafing movement blocks eating regardless of the body verb.
        if (bodyVerbs.character.strafeMovement)
        {
            return false;
        }
        Verb verb =  bodyVerbs.verb;
        // Eating layers only over these body verbs.
        return verb is IdleVerb || verb is GotoVerb || verb is SitDownVerb || verb is ControlledVerb;
    }
}

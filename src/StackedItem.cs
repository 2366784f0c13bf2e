/*
 * Item made of a list of instances, each with its own durability, capped in number by the type's
 * stack limit. Crafting fills this stack and spills any overflow into new stacks dropped at the
 * item's position. Damage, consumption and transfer take instances out. Instances that break or
 * are consumed can roll by-product drops, and a stack left with no instances destroys itself.
 * After most changes the stack notifies its actor's UI and sub-objects, or its containing
 * inventory, and refreshes its belonging value. Stacks flagged partial refuse transfers,
 * consumption and popping.
 */
using System.Collections.Generic;
using UnityEngine;

public class StackedItem : Item
{
    public StackedItemType stackedType
    {
        get
        {
            // Null when the definition is not a stacked type; the methods below dereference it
            // without checking.
            return type.definition as StackedItemType;
        }
    }

    public List<StackedItemInstance> instances { get; private set; } = new List<StackedItemInstance>();

    public StackedItem(IItemType type) : base (type)
    {
    }

    public StackedItem(OctSaveInitializer initializer) : base (initializer)
    {
    }

    public override void BeginCrafting(ItemRecipe recipe, int batch)
    {
        base.BeginCrafting(recipe, batch);
    }

    public override void CraftingComplete()
    {
        float skill = 0f;
        if (recipe.researchEntry != null)
        {
            skill = recipe.researchEntry.requiredSkill;
        }
        // The cast applies to yield alone, before multiplying: a yield of 3 and a batch of 2 make
        // 6 instances.
        int count = (int)recipe.@yield * craftBatch;
        StackedItem stack = this;
        for (int i = 0; i < count; ++i)
        {
            // Precision below the recipe's required skill is floored to no bonus, and the clamp
            // keeps each crafted instance between half and full durability.
            stack.AddInstances(1, Mathf.Clamp(0.5f + Character.DistributedRoll(Mathf.Max(craftPrecision - skill, 0f) / 20f, recipe.durabilityDifficulty + 0.5f, 2f, 1f), 0.5f, 1f));
            // A new stack is started only while more instances remain, so an exact fill leaves no
            // empty stack. For example, a limit of 5 and 12 instances give this stack 5, a dropped
            // stack 5, and a final dropped stack 2.
            if (stack.instances.Count == stackedType.stackLimit && i + 1 < count)
            {
                // This crafting item stays in place; only overflow stacks are dropped, each once
                // it is full or the loop ends.
                if (stack != this)
                {
                    Manager<ItemManager>.Instance.DropItem(pos, stack, Ignored.No, Log.Added, "crafted");
                }
                stack = type.NewItem() as StackedItem;
            }
        }
        if (stack != this)
        {
            Manager<ItemManager>.Instance.DropItem(pos, stack, Ignored.No, Log.Added, "crafted");
        }
        // A craft that produced nothing removes the item instead of completing it.
        if (instances.Count == 0)
        {
            Destroy();
        }
        else
        {
            base.CraftingComplete();
            Manager<ItemManager>.Instance.ItemAdded("crafted", this);
            if (inActor != null && inActor.craftCommand != null)
            {
                inActor.craftCommand.rule.Crafted(inActor);
            }
        }
    }

    /// <summary>
    /// Rolls a chance of a by-product for each of count removed instances, then hands the total to
    /// a porter or drops it at the item's position.
    /// </summary>
    void RollDrops(int count)
    {
        if (stackedType.dropItemType != null && count > 0)
        {
            int dropCount = 0;
            // Each instance rolls on its own. With a chance of 0.25, four instances give one drop
            // on average.
            for (int i = 0; i < count; ++i)
            {
                if (Random.value < stackedType.dropItemChance)
                {
                    dropCount++;
                }
            }
            if (dropCount > 0)
            {
                bool notInPathable = false;
                var item = Manager<ItemManager>.Instance.GetItemType(stackedType.dropItemType) as StackedItemType;
                if (belonging != null)
                {
                    Faction faction = belonging.OwningFaction();
                    if (faction != null)
                    {
                        // Stacks owned by a non-player faction give their drops to a porter's
                        // inventory; with no porter, or with no owning faction, the drops are
                        // marked away from home.
                        if (!Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                        {
                            Character porter = faction.ChoosePorter(this);
                            if (porter != null)
                            {
                                porter.inventory.AddInstancesByType(item, dropCount, null);
                                // Cleared so nothing is also dropped on the ground.
                                dropCount = 0;
                            }
                            else
                            {
                                notInPathable = true;
                            }
                        }
                    }
                    else
                    {
                        notInPathable = true;
                    }
                }

                if (dropCount > 0)
                {
                    bool ignore = false;
                    if (inActor != null)
                    {
                        ignore |= inActor.ignored;
                    }
                    // An ignored actor takes precedence, so its drops are ignored even when they
                    // would be marked away from home.
                    if (ignore)
                    {
                        Manager<ItemManager>.Instance.DropStack(pos, item, dropCount, 1f, Ignored.Yes, Log.None);
                    }
                    else
                    {
                        if (notInPathable)
                        {
                            Manager<ItemManager>.Instance.DropStack(pos, item, dropCount, 1f, Ignored.AwayFromHome, Log.None);
                        }
                        else
                        {
                            Manager<ItemManager>.Instance.DropStack(pos, item, dropCount, 1f, Ignored.No, Log.Added, "produced");
                        }
                    }
                }
            }
        }
    }

    public override void Damage(float damage, bool decay = false, bool drops = true)
    {
        // The shared item damage always runs, but partial stacks keep their instances intact.
        base.Damage(damage);
        if (partial)
        {
            return;
        }
        int brokenCount = 0;
        // Walks backwards so that RemoveAt does not shift instances that have not been visited
        // yet.
        for (int i = instances.Count - 1; i >= 0; --i)
        {
            StackedItemInstance instance = instances[i];
            float instanceDamage = damage;
            if (decay)
            {
                // Decay scales each instance's hit randomly, so instances of equal durability need
                // not break on the same tick.
                instanceDamage *= OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
            }
            // Without decay every instance takes the full damage: 4 damage on instances at 10
            // leaves them at 6, and on one at 3 breaks it.
            instance.durability -= instanceDamage;
            if (instance.durability <= 0f)
            {
                instances.RemoveAt(i);
                brokenCount++;
            }
        }
        if (brokenCount > 0)
        {
            if (decay && belonging != null)
            {
                // Reported as decay only when decay caused it and the stack has a belonging to
                // give an owner.
                Manager<ItemManager>.Instance.ItemRemoved("decayed", stackedType, brokenCount, belonging.owner);
            }
            if (drops)
            {
                RollDrops(brokenCount);
            }
        }
        if (instances.Count == 0)
        {
            Destroy();
        }
    }

    /// <summary>
    /// Damages only the instance with the lowest durability, the first of any ties, so at most one
    /// instance breaks per call. Breaking always rolls drops.
    /// </summary>
    public void DamageWeakest(float damage)
    {
        base.Damage(damage);
        if (destroyed)
        {
            return;
        }
        // An empty partial stack is kept; an empty normal one is destroyed.
        if (instances.Count == 0)
        {
            if (!partial)
            {
                Destroy();
            }
            return;
        }
        int brokenCount = 0;
        StackedItemInstance weakestInstance = instances[0];
        for (int i = 1; i < instances.Count; ++i)
        {
            if (instances[i].durability < weakestInstance.durability)
            {
                weakestInstance = instances[i];
            }
        }
        float instanceDamage = damage;
        weakestInstance.durability -= instanceDamage;
        if (weakestInstance.durability <= 0f)
        {
            instances.Remove(weakestInstance);
            brokenCount++;
        }
        if (brokenCount > 0)
        {
            RollDrops(brokenCount);
        }
        if (instances.Count == 0 && !partial)
        {
            Destroy();
        }
    }


    public override string GetDecayTimeframe()
    {
        // The fraction of durability left sets the fraction of the full decay time still to run.
        // For example, durabilities 100, 50 and 30 with a max of 100 give 180 / 300 = 0.6, so a
        // 10-day indoor decay shows about 6 days.
        float durabilitySum = 0f;
        float maxDurability = stackedType.maxDurability * instances.Count;
        foreach (var instance in instances)
        {
            durabilitySum += instance.durability;
        }
        // Stacks in an inventory use the indoor rate.
        if (inInventory != null)
        {
            // A zero timeframe means this setting never decays.
            if (type.definition.indoorDecayAfter.IsZero())
            {
                return "Never";
            }
            else
            {
                return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durabilitySum / maxDurability) * type.definition.indoorDecayAfter.Seconds());
            }
        }
        if (indoors)
        {
            if (type.definition.indoorDecayAfter.IsZero())
            {
                return "Never";
            }
            else
            {
                return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durabilitySum / maxDurability) * type.definition.indoorDecayAfter.Seconds());
            }
        }
        else
        {
            if (type.definition.outdoorDecayAfter.IsZero())
            {
                return "Never";
            }
            else
            {
                // The outdoor label is added only when the outdoor rate differs from the indoor
                // one.
                if (type.definition.outdoorDecayAfter != type.definition.indoorDecayAfter)
                {
                    return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durabilitySum / maxDurability) * type.definition.outdoorDecayAfter.Seconds()) + " (Outdoors)";
                }
                else
                {
                    return Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (durabilitySum / maxDurability) * type.definition.indoorDecayAfter.Seconds());
                }
            }
        }
    }

    public override void ProgressSalvage(Actor salvagor, Vector3 from, float progress, float yield)
    {
        // Each salvage step takes its share of full durability from every instance: progress 0.25
        // with a max of 100 takes 25 each, so a full salvage breaks all of them and rolls their
        // drops.
        Damage(stackedType.maxDurability * progress);
        base.ProgressSalvage(salvagor, from, progress, yield);
    }

    /// <summary>
    /// Creates up to count new instances at health times max durability. It returns how many fit:
    /// with 8 held under a limit of 10, asking for 5 adds 2. A destroyed stack or a health of 0 or
    /// less adds none.
    /// </summary>
    public int AddInstances(int count, float health = 1f)
    {
        if (destroyed)
        {
            return 0;
        }
        if (health <= 0f)
        {
            return 0;
        }
        int added = count;
        while (added > 0 && instances.Count < stackedType.stackLimit)
        {
            StackedItemInstance instance = new StackedItemInstance();
            instance.durability = stackedType.maxDurability * health;
            added--;
            instances.Add(instance);
        }
        // The actor's UI is refreshed here, but its sub-objects are not toggled as the other
        // methods do.
        if (inActor != null)
        {
            if (inActor.behavior != null)
            {
                inActor.behavior.RefreshUI();
            }
        }
        else if (inInventory != null)
        {
            inInventory.Changed();
        }
        belonging.UpdateValue();
        return count - added;
    }

    /// <summary>
    /// Adds an existing instance with its durability as it is; returns false when the stack is full
    /// or destroyed.
    /// </summary>
    public bool AddInstance(StackedItemInstance instance)
    {
        if (destroyed)
        {
            return false;
        }
        if (instances.Count < stackedType.stackLimit)
        {
            instances.Add(instance);
            if (inActor != null)
            {
                if (inActor.behavior != null)
                {
                    inActor.behavior.RefreshUI();
                    inActor.itemBeh.ToggleSubObjects();
                }
            }
            else if (inInventory != null)
            {
                inInventory.Changed();
            }
            belonging.UpdateValue();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves instances from the front of this stack into another one, up to count and up to the
    /// free room there, judged by this stack's type limit. It returns the number moved.
    /// </summary>
    public int TransferInstances(StackedItem to, int count)
    {
        if (destroyed || to.destroyed)
        {
            return 0;
        }
        // Either side being partial refuses the whole transfer.
        if ((partial || to.partial) )
        {
            Debug.LogWarning("Transfering instances from a partial!");
            return 0;
        }
        int left = count;
        while (left > 0 && instances.Count > 0 && to.instances.Count < stackedType.stackLimit)
        {
            StackedItemInstance instance = instances[0];
            instances.RemoveAt(0);
            to.instances.Add(instance);
            left--;
        }
        belonging.UpdateValue();
        to.belonging.UpdateValue();
        if (to.inActor != null)
        {
            if (to.inActor.behavior != null)
            {
                to.inActor.behavior.RefreshUI();
                to.inActor.itemBeh.ToggleSubObjects();
            }
        }
        else if (to.inInventory != null)
        {
            to.inInventory.Changed();
        }
        // An emptied source is destroyed before its own holder is notified.
        if (instances.Count == 0)
        {
            Destroy();
        }
        if (inActor != null)
        {
            if (inActor.behavior != null)
            {
                inActor.behavior.RefreshUI();
                inActor.itemBeh.ToggleSubObjects();
            }
        }
        else if (inInventory != null)
        {
            inInventory.Changed();
        }
        return count - left;
    }

    /// <summary>
    /// Spreads up to count instances into an inventory. Same-type stacks that are not full are
    /// filled first, in inventory order; new stacks are created as needed and given this stack's
    /// owner. For example, 8 instances with a limit of 10 against an inventory stack of 7 put 3
    /// there and 5 in a new stack. It returns the number moved.
    /// </summary>
    public int TransferInstances(InventoryFacet to, int count)
    {
        if (destroyed)
        {
            return 0;
        }
        if (partial)
        {
            Debug.LogWarning("Transfering instances from a partial!");
            return 0;
        }
        int left = count;
        while (left > 0 && instances.Count > 0)
        {
            StackedItem currentStack = null;
            for (int i = 0; i < to.items.Count; ++i)
            {
                Item item = to.items[i];
                // Matching is by item type, and a match is cast to StackedItem.
                if (item.type == type)
                {
                    StackedItem stackedItem = (StackedItem)item;
                    if (stackedItem.instances.Count < stackedType.stackLimit)
                    {
                        currentStack = stackedItem;
                        break;
                    }
                }
            }

            if (currentStack == null)
            {
                // No stack has room, so a new one is created and placed in the inventory before it
                // is filled.
                currentStack = (StackedItem)type.NewItem();
                currentStack.SetInInventory(to);
                currentStack.belonging.SetOwner(belonging.owner, BelongingFacet.OwnerChangeReason.General);
            }

            // Fills the chosen stack until it is full or the request is met; the outer loop then
            // looks for the next stack.
            while (left > 0 && instances.Count > 0 && currentStack.instances.Count < stackedType.stackLimit)
            {
                StackedItemInstance instance = instances[0];
                instances.RemoveAt(0);
                currentStack.instances.Add(instance);
                left--;
            }
            if (currentStack.inActor != null)
            {
                if (currentStack.inActor.behavior != null)
                {
                    currentStack.inActor.behavior.RefreshUI();
                    currentStack.inActor.itemBeh.ToggleSubObjects();
                }
            }
            else if (currentStack.inInventory != null)
            {
                currentStack.inInventory.Changed();
            }
            UpdateReturnAfter();
            currentStack.UpdateReturnAfter();
        }
        if (instances.Count == 0)
        {
            Destroy();
        }
        if (inActor != null)
        {
            if (inActor.behavior != null)
            {
                inActor.behavior.RefreshUI();
                inActor.itemBeh.ToggleSubObjects();
            }
        }
        else if (inInventory != null)
        {
            inInventory.Changed();
        }
        return count - left;
    }

    /// <summary>
    /// Removes up to count instances from the front and rolls drops for each one removed. For
    /// example, holding 3 and asked for 5, it removes 3, returns 3, and destroys the stack.
    /// </summary>
    public int ConsumeInstances(int count)
    {
        // An empty stack only warns and returns 0; it is not destroyed here.
        if (instances.Count == 0)
        {
            Debug.LogWarning("Consuming instances from an empty!");
            return 0;
        }
        if (partial)
        {
            Debug.LogWarning("Consuming instances from a partial!");
            return 0;
        }
        int left = count;
        while (left > 0 && instances.Count > 0)
        {
            StackedItemInstance instance = instances[0];
            instances.RemoveAt(0);
            left--;
        }
        UpdateReturnAfter();
        belonging.UpdateValue();
        RollDrops(count - left);
        if (inActor != null)
        {
            if (inActor.behavior != null)
            {
                inActor.behavior.RefreshUI();
                inActor.itemBeh.ToggleSubObjects();
            }
        }
        else if (inInventory != null)
        {
            inInventory.Changed();
        }
        if (instances.Count == 0)
        {
            Destroy();
        }
        return count - left;
    }

    /// <summary>
    /// Removes one given instance by reference without rolling drops; one not held only logs a
    /// warning.
    /// </summary>
    public void RemoveInstance(StackedItemInstance instance)
    {
        if (!instances.Contains(instance))
        {
            Debug.LogWarning("Trying to remove an instance from a stack that it doesn't belogn to!");
            return;
        }
        instances.Remove(instance);
        UpdateReturnAfter();
        belonging.UpdateValue();
        if (inActor != null)
        {
            if (inActor.behavior != null)
            {
                inActor.behavior.RefreshUI();
                inActor.itemBeh.ToggleSubObjects();
            }
        }
        else if (inInventory != null)
        {
            inInventory.Changed();
        }
        if (instances.Count == 0)
        {
            Destroy();
        }
    }

    /// <summary>
    /// Removes and returns the first instance, destroying the stack if that empties it. It returns
    /// null for a partial or empty stack.
    /// </summary>
    public StackedItemInstance PopInstance()
    {
        if (partial)
        {
            Debug.LogWarning("Poping instance from a partial!");
            return null;
        }
        StackedItemInstance instance = null;
        if (instances.Count > 0)
        {
            instance = instances[0];
            instances.RemoveAt(0);
            if (inActor != null)
            {
                if (inActor.behavior != null)
                {
                    inActor.behavior.RefreshUI();
                    inActor.itemBeh.ToggleSubObjects();
                }
            }
            else if (inInventory != null)
            {
                inInventory.Changed();
            }
            if (instances.Count == 0)
            {
                Destroy();
            }
        }
        return instance;
    }

    public override string GetIconText()
    {
        return instances.Count.ToString();
    }
}

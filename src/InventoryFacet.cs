/*
 * Keeps the list of items held by an actor and moves, counts, transfers, creates and consumes
 * them. Items join or leave the list through Item.SetInInventory, which calls RemoveItem on the
 * old inventory and AddItem on the new one. Both of those call Changed, which notifies the actor
 * and any listeners added with AddOnChange. Loops that can move or destroy items walk the list
 * from the end, so removals don't shift entries not yet visited. Tick refreshes the cached room
 * and passes each item the seconds elapsed since its last decay tick.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class InventoryFacet : Facet {
    /// <summary>
    /// Should be changed only through AddItem and RemoveItem, normally reached via
    /// Item.SetInInventory, so that Changed fires and the item's inInventory stays in step.
    /// </summary>
    public List<Item> items { get; private set; } = new List<Item>();
    private Action onChange;
    public InventoryFacetType inventoryType { get { return type as InventoryFacetType; } }
    public RoomActor room { get; private set; }
    /// <summary>
    /// Listeners accumulate into one multicast delegate and are never removed here; Changed invokes
    /// them all after the actor's InventoryChanged.
    /// </summary>
    public void AddOnChange( Action onChange ) {
        this.onChange += onChange;
    }

    public InventoryFacet(OctSaveInitializer initializer) : base(initializer) { } // OCTOBER SAVE
    public InventoryFacet(Actor actor, FacetType type=null) : base(actor, type) {
        
    }

    public virtual void Changed() {
        if (actor != null) {
            actor.InventoryChanged();
        }

        if (onChange != null) {
            onChange.Invoke();
        }
    }

    /// <summary>
    /// Adding an item that is already present logs an error and still returns true, without adding
    /// it again or calling Changed.
    /// </summary>
    public virtual bool AddItem( Item item ) {
        if (items.Contains(item)) {
            Debug.LogError("Double add");
            return true;
        }

        items.Add(item);

        Changed();
        return true;
    }

    public virtual void RemoveItem( Item item ) {
        items.Remove(item);

        Changed();
    }
    
    /// <summary>
    /// SetInInventory(null) first takes the item out of this list. Cosmetic-only items have no
    /// belonging facet, so they are destroyed rather than dropped. Other items optionally pass to
    /// the player faction's belongings, then ItemManager places them at the actor's position.
    /// </summary>
    public void Drop( Item item, bool giveToFaction = true, Log log = Log.None, string reason = null ) {
        item.SetInInventory(null);
        if (item.type.definition.cosmeticOnly) {
            item.Destroy();
            return;
        }

        if (giveToFaction && Manager<FactionManager>.Instance.playerFaction != null) {
            item.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General, false);
        }
        Manager<ItemManager>.Instance.DropItem(actor.pos, item, Ignored.No, log, reason);
    }

    /// <summary>
    /// Iterates backwards because each Drop removes the current item from the list.
    /// </summary>
    public void DropAll( bool giveToFaction=true, Log log = Log.None, string reason = null ) {
        for (int i = items.Count - 1; i >= 0; i--) {
            Drop(items[i], giveToFaction, log, reason);
        }
    }

    public T GetFirstOfClass<T>() where T: Item {
        foreach (var item in items) {
            T typedItem;
            if ((typedItem = item as T) != null) {
                return typedItem;
            }
        }

        return null;
    }

    public Item GetFirstByFilter( IItemFilter filter ) {
        foreach (var item in items) {
            if (filter.Includes(item.type)) {
                return item;
            }
        }

        return null;
    }

    public Item GetFirstByItemPred( ItemPred pred ) {
        foreach (var item in items) {
            if (pred(item)) {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Only scores strictly above zero can win, and ties keep the earlier item. With scores 0, -2
    /// and 0 the result is null; with 0.3, 0.7 and 0.7 it is the second item.
    /// </summary>
    public Item BestByItemScorePred( ItemScorePred pred ) {
        Item best = null;
        float bestScore = 0f;

        foreach (var item in items) {
            var score = pred(item);
            if (score > bestScore) {
                best = item;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// A stacked item counts as its number of instances, not as one. A stack of 5 plus one plain
    /// matching item gives 6. A null filter counts 0.
    /// </summary>
    public int CountByFilter( IItemFilter filter ) {
        if (filter == null) {
            return 0;
        }

        int n = 0;
        foreach (var item in items) {
            if (filter.Includes(item.type)) {
                if (item.type.definition is StackedItemType) {
                    var instItem = (StackedItem)item;
                    n += instItem.instances.Count;
                } else {
                    n++;
                }
            }
        }

        return n;
    }

    /// <summary>
    /// Returns how many units moved, up to count. A stack gives what TransferInstances reports, and
    /// a plain item moves whole and counts as one. SetInInventory removes the item from this list,
    /// hence the backward loop.
    /// </summary>
    public int TransferByType( IItemType type, InventoryFacet to, int count ) {
        var remaining = count;

        for (int i = items.Count-1; i >= 0; i--) {
            var item = items[i];

            if (item.type == type) {
                var stackedItem = item as StackedItem;
                if (stackedItem != null) {
                    remaining -= stackedItem.TransferInstances(to, remaining);
                    if (remaining == 0) {
                        return count;
                    }
                } else  {
                    item.SetInInventory(to);
                    remaining--;
                    if (remaining == 0) {
                        return count;
                    }
                }
            }
        }

        return count - remaining;
    }

    /// <summary>
    /// Same as TransferByType, but any type accepted by the filter qualifies. Stackedness is
    /// decided from the type definition rather than by casting the item.
    /// </summary>
    public int TransferByFilter( IItemFilter filter, InventoryFacet to, int count ) {
        var remaining = count;

        for (int i = items.Count-1; i >= 0; i--) {
            var item = items[i];

            if (filter.Includes(item.type)) {
                if (item.type.definition is StackedItemType) {
                    var stackedItem = (StackedItem)item;
                    remaining -= stackedItem.TransferInstances(to, remaining);
                    if (remaining == 0) {
                        return count;
                    }
                } else {
                    item.SetInInventory(to);
                    remaining--;
                    if (remaining == 0) {
                        return count;
                    }
                }
            }
        }

        return count - remaining;
    }

    /// <summary>
    /// Non-stacked types and types with a stackLimit of 0 add nothing and return 0.
    /// </summary>
    public int AddInstancesByType( IItemType type, int count, string logReason=null ) {
        var stackType = type.definition as StackedItemType;

        if (stackType == null) {
            return 0;
        }

        if (stackType.stackLimit == 0) {
            return 0;
        }

        // Newly created stacks are owned by the holder's faction when the actor is a Character or
        // PropActor, and otherwise by no one.
        Faction faction = null;
        var character = actor as Character;
        if (character != null) {
            faction = character.faction;
        } else {
            var prop = actor as PropActor;
            if (prop != null) {
                faction = prop.faction;
            }
        }

        var remaining = count;

        for (int i = items.Count-1; i >= 0; i--) {
            var item = items[i];

            if (item.type == type) {
                var stackedItem = (StackedItem)item;
                // Fills existing stacks up to stackLimit first. With a limit of 10, an existing
                // stack of 7 and count 5, fit is 3 and remaining becomes 2.
                var fit = Mathf.Min(remaining, stackType.stackLimit - stackedItem.instances.Count);

                if (fit > 0) {
                    stackedItem.AddInstances(fit, 1f);
                    remaining -= fit;
                }

                if (remaining == 0) {
                    break;
                }
            }
        }

        // Any remainder goes into one new stack placed in this inventory, so the method always
        // returns the full count at this point.
        if (remaining > 0) {
            var stackedItem = type.NewItem() as StackedItem;
            stackedItem.belonging.SetOwner(faction != null ? faction.belongings : null, BelongingFacet.OwnerChangeReason.General, false);
            stackedItem.AddInstances(remaining, 1f);
            stackedItem.SetInInventory(this);
            remaining = 0;
        }

        // ItemManager is told about the addition only when the resolved faction is the player's.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction)) {
            Manager<ItemManager>.Instance.ItemAdded(logReason, type, count - remaining);
        }

        if (remaining != count) {
            Changed();
        }

        return count - remaining;
    }

    /// <summary>
    /// Returns the number of units consumed. A null filter returns count unchanged. consumed, when
    /// given, collects each affected type once.
    /// </summary>
    public int ConsumeByFilter( IItemFilter filter, int count, List<IItemType> consumed = null ) {
        if (filter == null) {
            return count;
        }

        var remaining = count;

        for (int i = items.Count-1; i >= 0; i--) {
            var item = items[i];

            if (filter.Includes(item.type)) {
                if (item.type.definition is StackedItemType) {
                    var stackedItem = (StackedItem)item;
                    // ConsumeInstances returns how many instances the stack actually gave up. This
                    // may be fewer than asked, in which case the loop moves on to the next match.
                    var consumedHere = stackedItem.ConsumeInstances(remaining);
                    if (consumedHere > 0) {
                        if (consumed != null && !consumed.Contains(stackedItem.type)) {
                            consumed.Add(stackedItem.type);
                        }

                        remaining -= consumedHere;
                        if (remaining == 0) {
                            break;
                        }
                    }
                } else {
                    // A plain item counts as one unit. It leaves the list through
                    // SetInInventory(null) before Destroy, and its RemoveItem already fires
                    // Changed.
                    remaining--;
                    if (consumed != null && !consumed.Contains(item.type)) {
                        consumed.Add(item.type);
                    }
                    item.SetInInventory(null);
                    item.Destroy();
                    if (remaining == 0) {
                        return count;
                    }
                }
            }
        }

        if (remaining != count) {
            Changed();
        }

        return count - remaining;
    }

    public virtual void RefreshStatSubobjects( InstancedItem item ) {

    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // Items held by an off-map actor don't decay, and the room isn't refreshed.
        if (!actor.offMap) {
            if (items.Count > 0) {
                if (inventoryType != null) {
                    var decayRate = inventoryType.decayRate;
                }

                // The room is cached on the facet. Its indoors flag chooses the decay timer each
                // item uses.
                room = Manager<RoomManager>.Instance.GetRoomAt(actor.tilePos);
                for (int i = items.Count-1; i >= 0; i--) {
                    var item = items[i];

                    // Elapsed time is measured per item from its own lastDecayTick, which
                    // TickDecay resets. A skipped tick is therefore made up in full later.
                    item.TickDecay(
                        (float)(Manager<TimeManager>.Instance.seconds - item.lastDecayTick), 
                        room != null && room.indoors
                    );
                }
            }
        }
    }

    /// <summary>
    /// Item.Destroyed removes each item from this list, so the loop runs from the end.
    /// </summary>
    public override void Destroyed() {
        for (int i = items.Count-1; i >= 0; i--) {
            items[i].Destroy();
        }

        base.Destroyed();
    }
}

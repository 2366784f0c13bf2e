/*
 * Records item gains and losses for a log. Each entry holds either one instanced item or an item
 * type with a quantity. Ids come from a shared static counter, so a higher id marks an entry
 * created or moved to the front more recently. The subclasses add a reason, a Sort rank (removed
 * 1, added 2) and rich-text formatting. Entries for items of non-common rarity start with notify
 * set and a zero timestamp until ClearNotify is called.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemLogEntry
{
    /// <summary>
    /// Shared by all entries. Each constructor, and each Append that moves an entry to the front,
    /// takes the next value.
    /// </summary>
    public static int nextId { get; protected set; }
    [field: OctSaveIgnoreField] public int id { get; protected set; }
    public TimeStamp timestamp { get; protected set; }

    public bool notify { get; protected set; }

    public void ClearNotify()
    {
        notify = false;
        timestamp = Manager<TimeManager>.Instance.seconds;
    }

    public virtual int Sort => 0;
    /// <summary>
    /// Uses the belonging value for an instanced item. For a stacked type it scales the type's
    /// value by how full the stack is: value 10, quantity 5 and stack limit 20 give 10 × 0.25 =
    /// 2.5. An instanced item with no belonging yields 0.
    /// </summary>
    public float Prestige
    {
        get
        {
            if (item != null)
            {
                if (item.belonging != null)
                    return item.belonging.GetValue(false);
            }
            else if (type.definition is StackedItemType stackedItemType)
            {
                // Multiplying by 1f forces float division, so quantities below the stack limit
                // give a fraction instead of 0.
                return stackedItemType.value * (1f * quantity / stackedItemType.stackLimit);
            }

            return 0;
        }
    }

    public InstancedItem item { get; private set; }
    public IItemType type { get; private set; }
    public int quantity { get; private set; }

    public ItemLogEntry(IItemType type, int quantity)
    {
        id = nextId++;
        notify = false;
        timestamp = Manager<TimeManager>.Instance.seconds;
        this.type = type;
        this.quantity = quantity;
    }

    public ItemLogEntry(InstancedItem item)
    {
        id = nextId++;
        this.item = item;
        type = item.type;
        quantity = 1;
        // Any rarity not named "Common" triggers a notification. The zero timestamp holds until
        // ClearNotify stamps the current time.
        notify = item.rarity != null && item.rarity.name != "Common";
        timestamp = notify ? TimeStamp.Zero : Manager<TimeManager>.Instance.seconds;
    }

    /// <summary>
    /// Only gives the entry a fresh id. Because the id is excluded from saving, loaded entries are
    /// renumbered in the order they are built.
    /// </summary>
    public ItemLogEntry(OctSaveInitializer initializer)
    {
        id = nextId++;
    }

    /// <summary>
    /// The delta may be negative for removals. Moving to the front takes a new id; the timestamp is
    /// refreshed only when no notification is pending, so a pending entry keeps its zero stamp.
    /// </summary>
    public void Append(int delta, bool popToFront)
    {
        quantity += delta;
        if (popToFront)
        {
            id = nextId++;
            if (!notify)
                timestamp = Manager<TimeManager>.Instance.seconds;
        }
    }
}

public class ItemRemovedLogEntry : ItemLogEntry
{
    public string reason { get; private set; }

    public override int Sort => 1;

    public Character owner { get; private set; }

    public ItemRemovedLogEntry(string reason, IItemType type, int quantity, Character owner = null) : base(type,
        quantity)
    {
        this.reason = reason;
        this.owner = owner;
    }

    public ItemRemovedLogEntry(string reason, InstancedItem item, Character owner = null) : base(item)
    {
        this.reason = reason;
        this.owner = owner;
    }

    public ItemRemovedLogEntry(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// The owner, if present, becomes a character link prefix. A coloured value ending in "c" is
    /// shown only when the item's belonging value is positive.
    /// </summary>
    public override string ToString()
    {
        if (owner != null)
        {
            if (item != null)
            {
                var value = item.belonging != null ? item.belonging.GetValue(false) : 0;
                if (value > 0)
                    return $"{UIManager.CharacterLink(owner)}'s <color=#{ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.valueColor)}>{value}c</color> {item.GetRarityColoredName()} {reason}";

                return $"{UIManager.CharacterLink(owner)}'s {item.GetRarityColoredName()} {reason}";
            }

            return $"{UIManager.CharacterLink(owner)}'s {quantity} {type.GetName()} {reason}";
        }

        if (item != null)
        {
            var value = item.belonging != null ? item.belonging.GetValue(false) : 0;
            if (value > 0)
                return $"<color=#{ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.valueColor)}>{value}c</color> {item.GetRarityColoredName()} {reason}";

            return $"{item.GetRarityColoredName()} {reason}";
        }

        // Entries without an instanced item read as quantity, type name and reason, for example "3
        // Bread eaten".
        return $"{quantity} {type.GetName()} {reason}";
    }
}

public class ItemAddedLogEntry : ItemLogEntry
{
    public string reason { get; private set; }

    public override int Sort => 2;

    public ItemAddedLogEntry(string reason, IItemType type, int quantity) : base(type, quantity)
    {
        this.reason = reason;
    }

    public ItemAddedLogEntry(string reason, InstancedItem item) : base(item)
    {
        this.reason = reason;
    }

    public ItemAddedLogEntry(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// Same layout as the removed entry, but without an owner prefix.
    /// </summary>
    public override string ToString()
    {
        if (item != null)
        {
            if ((item.belonging != null ? item.belonging.GetValue(false) : 0) > 0)
                return
                    $"<color=#{ColorUtility.ToHtmlStringRGB(ManagerBehavior.Instance.valueColor)}>{item.belonging.GetValue(false)}c</color> {item.GetRarityColoredName()} {reason}";

            return $"{item.GetRarityColoredName()} {reason}";
        }

        return $"{quantity} {type.GetName()} {reason}";
    }
}

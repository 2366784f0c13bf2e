/*
 * Equips a ground item in a single step on assignment. It fails if the item has no equipment slot
 * or is not owned by the character, or by the character's faction for faction-owned items. Stacked
 * items merge into an equipped stack of the same type, or are split to the equip limit; other
 * items replace and drop whatever was already equipped.
 */
using UnityEngine;

public class EquipItemVerb : Verb
{
    private ItemActor target;

    public EquipItemVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public EquipItemVerb(ItemActor target)
    {
        this.target = target;
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        if (this.target == null)
        {
            this.Failed();
            return;
        }

        if (this.target.item.type.definition.equipmentSlot == null)
        {
            this.Failed();
            return;
        }

        Character character = (Character)this.executor.actor;

        // Make sure that the target item is owned by the character.
        if (this.target.item.belonging.factionOwnership)
        {
            if (this.target.item.belonging.owner != character.faction.belongings)
            {
                this.Failed();
                return;
            }
        }
        else if (this.target.item.belonging.owner != character.belongings)
        {
            this.Failed();
            return;
        }

        Item item = this.target.item;
        CharacterInventoryFacet characterInventory = this.executor.character.inventory;
        Item already = characterInventory.GetEquipped(item.type.definition.equipmentSlot);

        if (item is StackedItem stack)
        {
            StackedItemType stackType = stack.stackedType;
            // The stack limit is replaced by equipCount when that is positive.
            int limit = stackType.stackLimit;
            if (stackType != null && stackType.equipCount > 0)
            {
                limit = stackType.equipCount;
            }

            if (already != null)
            {
                // Allow stacking with the same item type.
                if (item.type == already.type)
                {
                    StackedItem alreadyStack = already as StackedItem;
                    // Moves only what fits. With a limit of 20, 15 already equipped and 10 in the
                    // stack, 5 move and 5 stay where they were.
                    stack.TransferInstances(alreadyStack, Mathf.Min(limit - alreadyStack.instances.Count, stack.instances.Count));
                    this.Complete();
                    return;
                }
            }
            else
            {
                // An oversized stack is split. With a limit of 10 and 25 instances, a new stack of
                // 10 is equipped and 15 remain in the original.
                if (stack.instances.Count > limit)
                {
                    StackedItem transfer = item.type.definition.NewItem() as StackedItem;
                    stack.TransferInstances(transfer, Mathf.Min(limit, stack.instances.Count));
                    transfer.SetInInventory(characterInventory);
                    characterInventory.Equip(item.type.definition.equipmentSlot, transfer);
                    this.Complete();
                    return;
                }
            }
        }
        else if (already != null)
        {
            // A non-stacked item replaces the current one, which is dropped first.
            characterInventory.Drop(already, false, Log.None);
        }

        item.SetInInventory(characterInventory);
        characterInventory.Equip(item.type.definition.equipmentSlot, item);
        this.Complete();
    }
}

/*
 * Performs a deposit immediately on assignment. In one form it moves a single given item into the
 * target inventory. In the other it deposits up to `max` filtered items, first from what is
 * carried and then from the inventory. It completes if at least `min` arrived and fails otherwise.
 */
using UnityEngine;

public class DepositItemVerb : Verb
{
    private InventoryFacet target;
    private Item item;
    private IItemFilter filter;
    private int min;
    private int max;

    public DepositItemVerb(InventoryFacet target, Item item)
    {
        this.target = target;
        this.item = item;
    }

    public DepositItemVerb(InventoryFacet target, IItemFilter filter, int min, int max)
    {
        this.target = target;
        this.filter = filter;
        this.min = min;
        this.max = max;
    }
    public DepositItemVerb(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Assigned(Verb previousVerb)
    {
        base.Assigned(previousVerb);

        if (this.target != null)
        {
            if (this.item != null)
            {
                this.item.SetInInventory(this.target);
                this.Complete();
            }
            else
            {
                // Carried items go first, then the inventory tops up the rest. For example, with
                // max 10 and 6 deposited from carrying, up to 4 more come from the inventory.
                int amount = this.executor.character.DepositCarriedByFilter(this.filter, this.target, this.max);
                if (amount < max)
                {
                    // Find extra items in our inventory whilst we're here.
                    amount += this.executor.character.inventory.TransferByFilter(this.filter, this.target, max - amount);
                }

                // The command is told the total before success or failure is decided, so partial
                // deposits are still recorded.
                if (this.command is DepositItemsCommand depositCommand)
                {
                    depositCommand.Deposited(amount);
                }

                if (amount >= min)
                {
                    this.Complete();
                }
                else
                {
                    this.Failed();
                }
            }
        }
    }
}

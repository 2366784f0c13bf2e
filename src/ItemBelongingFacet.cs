/*
 * Makes an item ownable and keeps its junk flag in step with its owner. Items owned by the player
 * faction may be marked junk automatically when their value drops under the manager's threshold.
 * Items moving to characters, other factions or other actors lose the junk mark and any salvage
 * command. When the owning faction moves to or from the player faction, the item's container is
 * told to update its storable state.
 */
using UnityEngine;

public class ItemBelongingFacet : BelongingFacet
{
    public Item item { get; private set; }

    /// <summary>
    /// Cleared whenever the owner changes.
    /// </summary>
    public bool forceEquip { get; private set; }

    public void SetForceEquip(bool forceEquip)
    {
        this.forceEquip = forceEquip;
    }

    public ItemBelongingFacet(Item item, Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        this.item = item;

        SetCanInheritOwnership(false);
    }

    public ItemBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void ValueUpdated()
    {
        base.ValueUpdated();
        // The guard stops MaybeAutoJunk from re-entering itself through value updates that it
        // triggers.
        if (!checkingAutoJunk)
        {
            MaybeAutoJunk();
        }
    }

    /// <summary>
    /// Static, so the guard is shared by every item facet: while one check runs, no facet
    /// auto-junks from ValueUpdated.
    /// </summary>
    static bool checkingAutoJunk;
    public void MaybeAutoJunk()
    {
        // Only a whole instanced item is considered, and only if its definition and type allow
        // junking, it is not already junk, it has durability left and it has an owner.
        if (item as InstancedItem is InstancedItem instance && !item.@partial && item.type.definition.canJunk && instance.instancedType.canAutoJunk && !item.junk && instance.durability > 0 && owner != null)
        {
            if (owner.actor as Faction is Faction faction && Manager<FactionManager>.Instance.IsPlayerFaction(faction))
            {
                if (Manager<BelongingsManager>.Instance.autoJunk)
                {
                    // The flag spans GetValue and SetJunk, so value updates they cause don't start
                    // a nested check.
                    checkingAutoJunk = true;
                    if (GetValue() < Manager<BelongingsManager>.Instance.autoJunkUnder)
                    {
                        item.SetJunk(true);
                    }
                    checkingAutoJunk = false;
                }
            }
        }
    }

    public override void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        // Captured before the base call changes the owner, for the faction comparison below.
        Faction oldOwningFaction = OwningFaction();

        if (owner != this.owner)
        {
            forceEquip = false;
        }

        base.SetOwner(owner, reason, suppressMoraleRewards);

        if (item != null)
        {
            if (owner != null)
            {
                if (owner.actor as Character is Character)
                {
                    //characters cannot have junked items
                    item.SetJunk(false);
                    item.CancelSalvageCommand();
                }
                else if (owner.actor as Faction is Faction faction)
                {
                    // Player-faction items may become junk; other factions' items are cleared
                    // below.
                    if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                    {
                        if (Manager<BelongingsManager>.Instance.autoJunk)
                        {
                            MaybeAutoJunk();
                        }
                    }
                    else
                    {
                        item.SetJunk(false);
                        item.CancelSalvageCommand();
                    }
                }
                else
                {
                    item.SetJunk(false);
                    item.CancelSalvageCommand();
                }
            }

            //update inactor
            Faction faction2 = OwningFaction();
            if (item.inActor != null && oldOwningFaction != faction2)
            {
                // Either side being the player faction triggers the refresh, so both gaining and
                // losing an item update storage.
                if (Manager<FactionManager>.Instance.IsPlayerFaction(oldOwningFaction))
                {
                    item.inActor.UpdateStorable();
                }
                else if (Manager<FactionManager>.Instance.IsPlayerFaction(faction2))
                {
                    item.inActor.UpdateStorable();
                }
            }
        }
    }

    protected override int ComputeValue()
    {
        if (item as InstancedItem is InstancedItem instance)
        {
            return OctoberMath.FloorToInt(instance.GetValue());
        }
        if (item as StackedItem is StackedItem stack)
        {
            // A stack is worth the fraction of a full stack times the type value, floored; 5 of a
            // 20 limit at value 10 gives 2.5, so 2.
            return OctoberMath.FloorToInt(((float)stack.instances.Count) / stack.stackedType.stackLimit * stack.stackedType.value);
        }
        return 0;
    }

    public override IPawnValuable GetValuable()
    {
        return item as IPawnValuable;
    }

    public override string GetName()
    {
        return item.GetName();
    }

    public override string GetSlotText()
    {
        return item.GetSlotText();
    }

    public override Texture GetIconTexture()
    {
        return item.type.definition.iconTexture;
    }

    public override string GetIconText()
    {
        return item.GetIconText();
    }

    public override Color GetIconColor()
    {
        return item.GetIconColor();
    }

    public override Color GetIconShadowColor()
    {
        return item.GetIconShadowColor();
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        // Partial items show no properties.
        if (!item.@partial)
            base.VisitProperties(visitor);
    }

    public override string GetIconSlotText()
    {
        return item.GetIconSlotText();
    }

    public override Color GetDurabilityColor(Color defaultColor)
    {
        return item.GetDurabilityColor(defaultColor);
    }
}

/*
 * Runs a trade between the player faction and another character's faction. Two TradePanel objects
 * hold each side: from for the player's belongings and with for the partner's, each tracking
 * entries with an included count, a value total and included coins. Awake builds the layout and
 * binds the player side; TradeWith must then bind the partner before OfferTrade or ExecuteTrade,
 * which both read tradeWith. OfferTrade compares the rounded totals and, when the partner's side
 * is worth no more than the player's, opens a confirm popup whose Yes runs ExecuteTrade.
 * ExecuteTrade moves the included items, characters and coins both ways and closes the screen, and
 * Balance sets coin amounts so the totals meet as closely as each side's coins allow.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ara;


public class UITradeScreenWindowContents : UIWindowContents
{

    public TradePanel from { get; private set; }
    public TradePanel with { get; private set; }
    public Character tradeWith { get; private set; }
    public UILabelBehavior tradeWithLabel { get; private set; }

    // --------------------------------------------------------------------------------
    // main interface

    public void TradeWith (Character character)
    {
        // Binds the partner: its faction's belongings and party name fill the right panel, the
        // player panel recomputes its multipliers, and the character is then selected in the
        // world.
        this.tradeWith = character;

        this.tradeWithLabel.SetText("Trade with " + character.GetName());

        this.with.SetBelongings(character.faction.belongings);
        this.with.SetTitle(character.pawn.party.GetName());

        this.from.RefreshMultipliers();

        Manager<SelectionManager>.Instance.Select(character.behavior, /*queue*/false, /*instance*/true);
    }

    /// <summary>
    /// Four passes in order: player entries, player coins, partner entries, partner coins. Items
    /// leaving the player go into the inventory of a porter chosen from the partner's faction,
    /// while items reaching the player are dropped on the ground near the character who held them.
    /// </summary>
    public void ExecuteTrade ()
    {
        IItemType coinType = Manager<ItemManager>.Instance.GetItemType("Coins");

        foreach (TradeEntry entry in this.from.entries)
        {
            // Entries with nothing included are skipped, so only the amounts the player chose are
            // moved.
            if (entry.included > 0)
            {
                // remove from player inventory
                if (entry as BelongingTradeEntry is BelongingTradeEntry belongingEntry)
                {
                    // send item to the trade partner's porter
                    if (belongingEntry.belonging as ItemBelongingFacet is ItemBelongingFacet itemBelongingTransferred)
                    {
                        // The removal is reported with the reason "traded away" before the item
                        // moves into the partner porter's inventory.
                        Manager<ItemManager>.Instance.ItemRemoved("traded away", itemBelongingTransferred.item);
                        itemBelongingTransferred.item.SetInInventory(this.tradeWith.faction.ChoosePorter().inventory);
                    }
                    
                    // set final faction
                    belongingEntry.belonging.SetOwner(this.tradeWith.faction.belongings, BelongingFacet.OwnerChangeReason.General);

                    // non-pawn goes to non-pawn party
                    if (belongingEntry.belonging as CharacterBelongingFacet is CharacterBelongingFacet newNonPawn)
                    {
                        this.tradeWith.pawn.party.AddNonPawn(newNonPawn.character);
                    }
                }
            
                else if (entry as StackedTradeEntry is StackedTradeEntry stackedEntry)
                {
                    // move from player inventory
                    int remaining = stackedEntry.included;
                    // The whole included amount is reported as removed up front; the loop below
                    // then splits that amount off actual stacks.
                    Manager<ItemManager>.Instance.ItemRemoved("traded away", stackedEntry.type, remaining, Manager<FactionManager>.Instance.playerFaction.belongings);
                    // Walks the player's belongings from the end and draws only from stacks that
                    // are not partial, are held by an actor and match the type. The loop ends once
                    // the amounts returned by TransferInstances reach the included count; if each
                    // call returns what it moved, wanting 7 from stacks of 5 and 4 takes 5 and
                    // then 2.
                    for (int i = Manager<FactionManager>.Instance.playerFaction.belongings.belongings.Count - 1; i >= 0; i--)
                    {
                        if (Manager<FactionManager>.Instance.playerFaction.belongings.belongings[i] as ItemBelongingFacet is ItemBelongingFacet facet &&
                            !facet.item.partial && facet.item.inActor != null && facet.item.type == stackedEntry.type)
                        {
                            StackedItem originalItem = facet.item as StackedItem;

                            // A fresh item is made for each source stack, so one entry can give
                            // the partner several separate items.
                            StackedItem transferredItem = stackedEntry.type.NewItem() as StackedItem;
                            transferredItem.belonging.SetOwner(this.tradeWith.faction.belongings, BelongingFacet.OwnerChangeReason.General);

                            remaining -= originalItem.TransferInstances(transferredItem, Mathf.Min(originalItem.instances.Count, remaining));
                            transferredItem.SetInInventory(this.tradeWith.faction.ChoosePorter().inventory);

                            // If the matching stacks run out first, the loop simply ends with
                            // remaining above zero and whatever was found has been moved.
                            if (remaining <= 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        // add coins to trade
        if (this.from.includedCoins > 0)
        {
            // Coins follow the same stack-splitting path as stacked entries, using the panel's
            // included coin count.
            int remaining = this.from.includedCoins;

            Manager<ItemManager>.Instance.ItemRemoved("traded away", coinType, this.from.includedCoins, Manager<FactionManager>.Instance.playerFaction.belongings);
            for (int i = Manager<FactionManager>.Instance.playerFaction.belongings.belongings.Count - 1; i >= 0; i--)
            {
                if (Manager<FactionManager>.Instance.playerFaction.belongings.belongings[i] as ItemBelongingFacet is ItemBelongingFacet facet &&
                    !facet.item.partial && facet.item.inActor != null && facet.item.type == coinType)
                {
                    StackedItem originalItem = facet.item as StackedItem;

                    StackedItem transferredItem = coinType.NewItem() as StackedItem;
                    transferredItem.belonging.SetOwner(this.tradeWith.faction.belongings, BelongingFacet.OwnerChangeReason.General);

                    remaining -= originalItem.TransferInstances(transferredItem, Mathf.Min(originalItem.instances.Count, remaining));
                    transferredItem.SetInInventory(this.tradeWith.faction.ChoosePorter().inventory);

                    if (remaining <= 0)
                    {
                        break;
                    }
                }
            }
        }

        // Partner side: items, characters and coins come to the player and are placed on the
        // ground rather than into a player inventory.
        foreach (TradeEntry entry in this.with.entries)
        {
            if (entry.included > 0)
            {
                // move to player faction
                if (entry as BelongingTradeEntry is BelongingTradeEntry belongingEntry)
                {
                    // A traded character leaves its non-pawn party and joins the player faction
                    // through SetFaction; this branch does not call SetOwner for it.
                    if (belongingEntry.belonging as CharacterBelongingFacet is CharacterBelongingFacet newNonPawn)
                    {
                        Character character = newNonPawn.character;
                        character.nonPawnParty.RemoveNonPawn(character);
                        character.SetFaction(Manager<FactionManager>.Instance.playerFaction);
                    }
                    
                    else
                    {
                        // traded item becomes part of the player faction
                        belongingEntry.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);

                        if (belongingEntry.belonging as ItemBelongingFacet is ItemBelongingFacet itemBelonging)
                        {
                            // The holder is read before SetInInventory(null), because once that
                            // call clears the inventory the item no longer points to the character
                            // who carried it.
                            Character sourceActor = itemBelonging.item.inInventory.actor as Character;

                            // take item out of its inventory
                            itemBelonging.item.SetInInventory(null);

                            // drop near traded character
                            Manager<ItemManager>.Instance.DropItem(sourceActor.pos, itemBelonging.item, Ignored.No, Log.Added, "traded for");
                        }
                    }
                }
            
                else if (entry as StackedTradeEntry is StackedTradeEntry stackedEntry)
                {
                    // move from trade partner inventories
                    int remaining = stackedEntry.included;

                    // Draws only from stacks in the inventory of an actor that is on the map and
                    // is a Character; unlike the player side there is no partial check, and drops
                    // use tilePos rather than pos.
                    for (int i = this.tradeWith.faction.belongings.belongings.Count - 1; i >= 0; i--)
                    {
                        if (this.tradeWith.faction.belongings.belongings[i] as ItemBelongingFacet is ItemBelongingFacet facet &&
                            facet.item.type == stackedEntry.type && facet.item.inInventory != null && !facet.item.inInventory.actor.offMap)
                        {
                            Character sourceActor = facet.item.inInventory.actor as Character;
                            if (sourceActor != null)
                            {
                                StackedItem originalItem = facet.item as StackedItem;

                                StackedItem transferredItem = stackedEntry.type.NewItem() as StackedItem;
                                transferredItem.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);

                                remaining -= originalItem.TransferInstances(transferredItem, Mathf.Min(originalItem.instances.Count, remaining));
                                Manager<ItemManager>.Instance.DropItem(sourceActor.tilePos, transferredItem, Ignored.No, Log.Added, "traded for");

                                if (remaining <= 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        // add coins to trade
        if (this.with.includedCoins > 0)
        {
            // Coins are gathered the same way, taking from each on-map character of the partner
            // faction until the included amount is met.
            int remaining = this.with.includedCoins;

            // sweep through everyone from this faction and grab coins
            for (int i = this.tradeWith.faction.belongings.belongings.Count - 1; i >= 0; i--)
            {
                if (this.tradeWith.faction.belongings.belongings[i] as ItemBelongingFacet is ItemBelongingFacet facet &&
                    facet.item.type == coinType && facet.item.inInventory != null && !facet.item.inInventory.actor.offMap)
                {
                    Character sourceActor = facet.item.inInventory.actor as Character;
                    if (sourceActor != null)
                    {
                        StackedItem originalItem = facet.item as StackedItem;

                        StackedItem transferredItem = coinType.NewItem() as StackedItem;
                        transferredItem.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);

                        remaining -= originalItem.TransferInstances(transferredItem, Mathf.Min(originalItem.instances.Count, remaining));
                        Manager<ItemManager>.Instance.DropItem(sourceActor.tilePos, transferredItem, Ignored.No, Log.Added, "traded for");

                        if (remaining <= 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        // The screen closes only after all four passes have run.
        Manager<FactionManager>.Instance.HideTradeScreen();
    }

    /// <summary>
    /// Clears both sides' coins from their totals, then lets the cheaper side make up the gap in
    /// coins, capped by that side's totalCoins. With 130 against 100 and 20 player coins, the gap
    /// is 30, the player adds 20, and the totals become 120 against 130. A gap of 0 takes the else
    /// branch and adds nothing.
    /// </summary>
    public void Balance ()
    {
        this.from.total -= this.from.includedCoins;
        this.from.includedCoins = 0;
        this.with.total -= this.with.includedCoins;
        this.with.includedCoins = 0;

        // Totals are rounded to whole units before comparing, since coins are counted in whole
        // units.
        int delta = Mathf.RoundToInt(this.with.total) - Mathf.RoundToInt(this.from.total);
        if (delta > 0)
        {
            // add from player
            delta = Mathf.Min(delta, this.from.totalCoins);
            this.from.includedCoins += delta;
            this.from.total += delta;
        }

        else
        {
            // add from other
            delta = Mathf.Min(-delta, this.with.totalCoins);
            this.with.includedCoins += delta;
            this.with.total += delta;
        }
    }

    public void OfferTrade()
    {
        // The partner accepts when its rounded total is no more than the player's; a tie is
        // accepted.
        if (Mathf.RoundToInt(this.with.total) <= Mathf.RoundToInt(this.from.total))
        {
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("TransferAccepted"), 1f, 1f);

            // A ratio below 0.9 marks the trade as lopsided; 80 against 100 gives 0.8 and shows
            // the warning. When both totals round to 0, the float division gives NaN, the
            // comparison is false, and the plain confirm popup is shown.
            if (Mathf.Round(this.with.total) / Mathf.Round(this.from.total) < 0.9f)
            {
                UIYesNoPopupWindowContents popup = Manager<UIManager>.Instance.AddModalPopupWindow().InstanceContents<UIYesNoPopupWindowContents>();
                popup.SetTitle("Lopsided trade?");
                popup.SetText("This trade is lopsided in " + this.tradeWith.GetName() + " favor and they'll gladly accept.\n\nComplete?");
                // Only Yes runs ExecuteTrade; No passes a null callback, so nothing beyond the
                // popup's own handling happens.
                popup.SetYesButton("Yes", ExecuteTrade);
                popup.SetNoButton("No", null);
            }

            else
            {
                UIYesNoPopupWindowContents popup = Manager<UIManager>.Instance.AddModalPopupWindow().InstanceContents<UIYesNoPopupWindowContents>();
                popup.SetTitle("Complete trade?");
                popup.SetText("This trade is accepted by " + this.tradeWith.GetName() + ".\n\nComplete?");
                popup.SetYesButton("Yes", ExecuteTrade);
                popup.SetNoButton("No", null);
            }
        }
        
        else
        {
            // Rejected offers play the rejection sound and show a dismiss-only popup; no items
            // move.
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("TransferRejected"), 1f, 1f);

            UIDismissPopupWindowContents popup = Manager<UIManager>.Instance.AddModalPopupWindow().InstanceContents<UIDismissPopupWindowContents>();
            popup.SetTitle("Trade Not Accepted");
            popup.SetText("This trade is rejected by " + this.tradeWith.GetName() + ".");
            popup.SetDismissButton("Ok", null);
        }
    }

    // --------------------------------------------------------------------------------
    // ui

    protected override void Awake()
    {
        // The panels are created here, before BuildPanel uses them. The player side is bound in
        // this method, and the partner side waits for TradeWith.
        base.Awake();

        this.from = new TradePanel();
        this.with = new TradePanel();

        this.window.SetChildAlignment(TextAnchor.MiddleCenter);
        this.window.SetSpacing(6f);
        this.window.SetPadding(new(6, 6, 6, 6));
        this.window.SetSprite(null);

        // trade panel
        this.tradeWithLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.window, "Trade")
            .SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps)
            .SetFont(ManagerBehavior.Instance.texturina)
            .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
            .SetFontSize(30f)
            .SetAlignment(TextAlignmentOptions.Center)
            .SizeWidthToContent()
            .SizeHeightToContent()
            ;

        UIWindowBehavior popup = (UIWindowBehavior)Manager<UIManager>.Instance.AddWindow(this.window)
            .SetSprite(ToolsUIAssets.Instance.window)
            .SetPadding(new(36, 36, 18, 18))
        ;
        
        UILayoutBehavior popupLayout = Manager<UIManager>.Instance.AddHorizontalGroup(popup)
            .SetSpacing(6f)
        ;

        // Only the player panel is marked as the kingdom side.
        this.from.SetKingdom(true);
        this.from.BuildPanel(this, popupLayout);
        this.with.BuildPanel(this, popupLayout);

        // pad
        Manager<UIManager>.Instance.AddPadding(this.window)
            .SetHeight(12f)
        ;

        UILayoutBehavior buttonLayout = Manager<UIManager>.Instance.AddHorizontalGroup(this.window)
            .SetSpacing(18f)
        ;

        Manager<UIManager>.Instance.AddButton(buttonLayout, "Cancel", Manager<FactionManager>.Instance.HideTradeScreen)
            .SetWidth(250f)
        ;

        Manager<UIManager>.Instance.AddButton(buttonLayout, "Offer Trade", OfferTrade)
            .SetWidth(250f)
        ;

        this.from.SetBelongings(Manager<FactionManager>.Instance.playerFaction.belongings);
        this.from.SetTitle("Your Kingdom");

        // Shows the visitors list in front while the screen is open; OnDisable pops it again.
        Manager<ListsManager>.Instance.SetList(Manager<ListsManager>.Instance.GetListType("Oct.Lists.Visitors"));
        Manager<ListsManager>.Instance.PushListInFront();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        Manager<ListsManager>.Instance.PopListInFront();
    }

    protected override void Update()
    {
        base.Update();

        // Both panels are refreshed every frame.
        this.from.Refresh();
        this.with.Refresh();
    }
}

/*
 * Presents a popup for choosing how many units of one stacked item type to move between two
 * BelongingsFacet owners, and then performs the move. The caller fills from, to, type, available
 * and give before Start builds a header, an integer input with minus and plus buttons, and a label
 * showing type.GetValue for the chosen count. Every input path clamps included to 0..available and
 * rewrites that value label. Execute either reports a refusal by the source, or moves whole stacks
 * and split-off portions to the target, refreshes the open belongings list and closes the window.
 */
using System.Globalization;
using UnityEngine;
using TMPro;

public class UIBelongingsTransferXWindowContents : UIWindowContents
{
    private UIInputBoxBehavior includedInput;
    private UIIconButtonBehavior minusIncluded;
    private UIIconButtonBehavior plusIncluded;
    private UILabelBehavior prestige;

    /// <summary>
    /// These public fields are set by whoever opens the popup, before Start reads them for the
    /// header and the item label.
    /// </summary>
    public BelongingsFacet from;
    public BelongingsFacet to;
    public StackedItemType type;
    public int available;
    /// <summary>
    /// give only chooses the header wording: "Give to" names the target and "Take from" names the
    /// source.
    /// </summary>
    public bool give;
    public int included
    {
        get;
        private set;
    }

    /// <summary>
    /// Runs on every edit. Empty or unparsable text counts as 0, and the value is clamped without
    /// rewriting the box. With available 12, typing "40" sets included to 12 while the box still
    /// shows 40.
    /// </summary>
    public void IncludedChanged(string value)
    {
        int amount;
        if (value != null && value != "" && int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out amount))
            included = Mathf.Clamp(amount, 0, available);
        else
            included = 0;

        prestige.SetText(type.GetValue(included).ToString());
    }

    /// <summary>
    /// On end of edit the clamped value is also written back, so "40" becomes "12" and an emptied
    /// box becomes "0".
    /// </summary>
    public void IncludedEndEdit(string value)
    {
        int amount;
        if (value != null && value != "" && int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out amount))
            included = Mathf.Clamp(amount, 0, available);
        else
            included = 0;

        includedInput.SetText(included.ToString());

        prestige.SetText(type.GetValue(included).ToString());
    }

    /// <summary>
    /// Bound to both click and hold; the clamp keeps holding at available from going higher.
    /// </summary>
    public void IncludedPlusHeld()
    {
        included = Mathf.Clamp(included + 1, 0, available);
        includedInput.SetText(included.ToString());
        prestige.SetText(type.GetValue(included).ToString());
    }

    /// <summary>
    /// Holding minus at 0 stays at 0 because of the clamp.
    /// </summary>
    public void IncludedMinusHeld()
    {
        included = Mathf.Clamp(included - 1, 0, available);
        includedInput.SetText(included.ToString());
        prestige.SetText(type.GetValue(included).ToString());
    }

    /// <summary>
    /// If the source refuses, nothing moves and the popup stays open. Otherwise the transfer runs
    /// and the window closes.
    /// </summary>
    public void ClickedExecute()
    {
        if (from.RefuseTransfer(type, included))
        {
            UIDismissPopupWindowContents popup = Manager<UIManager>.Instance.AddModalPopupWindow().InstanceContents<UIDismissPopupWindowContents>();
            popup.SetTitle("Refused");
            popup.SetText(from.actor.GetName() + " refuses to give " + included + " " + type.GetName() + " back!");
            popup.SetDismissButton("Ok", null);
            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("TransferRejected"), 1f, 1f);

            // The BelongingTakingRefusedInformation is only created for Character sources; its
            // reference is not kept here.
            if (from.actor is Character fromCharacter)
                new BelongingTakingRefusedInformation(fromCharacter.pawn, type);
        }
        else
        {
            // Scans the source list from its end, taking only non-partial item belongings of this
            // type. Take a source of [A:5, B:4] with included 7. B moves whole (3 left), then A is
            // split, 3 going to a new stack (0 left). A keeps 2. The backward scan leaves
            // unvisited indices unchanged if an owner change drops the current entry from this
            // list.
            int toTransfer = included;
            for (int j = from.belongings.Count - 1; j >= 0 && toTransfer > 0; j--)
            {
                if (from.belongings[j] is ItemBelongingFacet targetItemBelonging && targetItemBelonging.item.type == type && !targetItemBelonging.item.partial)
                {
                    StackedItem stackedItem = targetItemBelonging.item as StackedItem;
                    if (stackedItem.instances.Count <= toTransfer)
                    {
                        targetItemBelonging.SetOwner(to, BelongingFacet.OwnerChangeReason.General, false);
                        toTransfer -= stackedItem.instances.Count;
                    }
                    else
                    {
                        // A split makes a fresh stack of the type. It is first owned by the
                        // source, then filled from the old stack, then handed to the target with
                        // the same call used for whole stacks.
                        StackedItem newStackedItem = (StackedItem)type.NewItem();
                        newStackedItem.belonging.SetOwner(from, BelongingFacet.OwnerChangeReason.General, true);
                        // In this branch the stack holds more than toTransfer, so Min yields
                        // toTransfer; the count actually moved, as returned, is subtracted.
                        toTransfer -= ((StackedItem)targetItemBelonging.item).TransferInstances(newStackedItem, Mathf.Min(((StackedItem)targetItemBelonging.item).instances.Count, toTransfer));
                        newStackedItem.belonging.SetOwner(to, BelongingFacet.OwnerChangeReason.General, false);
                    }

                    if (toTransfer <= 0)
                        break;
                }
            }

            // The belongings screen may not be open, so it is only refreshed when the manager
            // holds one.
            UIBelongingsListWindowContents belongingsList = Manager<BelongingsManager>.Instance.belongingsList;
            if (belongingsList != null)
                belongingsList.Refresh();

            window.Close();
        }
    }

    protected override void Start()
    {
        base.Start();

        window.SetChildAlignment(TextAnchor.MiddleRight);
        window.SetSpacing(4);

        Manager<UIManager>.Instance.AddLabel(window, give ? "Give to " + to.actor.GetName() : "Take from " + from.actor.GetName(), false).SetFontStyle(FontStyles.Bold).SetFontSize(20).SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(300).SetHeight(30);

        UILayoutBehavior technicalPanel = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        technicalPanel.SetChildAlignment(TextAnchor.MiddleLeft);

        Manager<UIManager>.Instance.AddLabel(technicalPanel, type.GetName(), false).SetAlignment(TextAlignmentOptions.Left).SetWidth(100).SetHeight(20);
        // IntegerNumber restricts what can be typed, and the handlers still parse with invariant
        // culture and clamp.
        includedInput = (UIInputBoxBehavior)Manager<UIManager>.Instance.AddInputBox(technicalPanel, "").SetContentType(TMP_InputField.ContentType.IntegerNumber).SetAlignment(TextAlignmentOptions.Right).SetWidth(75).SetHeight(28);
        includedInput.AddEndEditHandler(IncludedEndEdit).AddValueChangedHandler(IncludedChanged);
        // The same method is registered for click and for left-held, so a tap steps once and
        // holding keeps stepping.
        minusIncluded = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(technicalPanel, IncludedMinusHeld).SetIcon(ManagerBehavior.Instance.minusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(IncludedMinusHeld);
        plusIncluded = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(technicalPanel, IncludedPlusHeld).SetIcon(ManagerBehavior.Instance.plusUISprite.texture).SetWidth(28).SetHeight(28).AddLeftHeldHandler(IncludedPlusHeld);
        // Starts at "0" to match included's initial 0, until a handler writes
        // type.GetValue(included).
        prestige = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(technicalPanel, "0", false).SetAlignment(TextAlignmentOptions.Right).SetFontColor(Color.yellow).SetWidth(75).SetHeight(20);

        UILayoutBehavior closeExecutePanel = Manager<UIManager>.Instance.AddHorizontalGroup(window);
        Manager<UIManager>.Instance.AddButton(closeExecutePanel, "Cancel", window.Close).SetWidth(100);
        Manager<UIManager>.Instance.AddButton(closeExecutePanel, "Execute", ClickedExecute).SetWidth(100);
    }
}

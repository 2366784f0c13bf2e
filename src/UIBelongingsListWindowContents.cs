/*
 * Builds the belongings screen: a panel for the player faction's belongings and a panel for one
 * character's belongings, plus an auto-junk toggle and a threshold button backed by
 * BelongingsManager. SetCharacter must supply the character before Start runs, because Start reads
 * character.belongings. Called after Start, it swaps the character panel's list and refreshes.
 * Refresh rewrites the threshold button text and refreshes both panels, and the toggle handler
 * goes through it. While the screen is up, the portrait group and toolbar are pushed in front, and
 * OnDisable pops them again.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UIBelongingsListWindowContents : UIWindowContents
{
    /// <summary>
    /// Both panels are created in Start, so they are null until the window has started.
    /// </summary>
    public UIBelongingsListPanel factionBelongings
    {
        get;
        private set;
    }

    public UIBelongingsListPanel characterBelongings
    {
        get;
        private set;
    }

    public UIToggleBehavior autoJunk
    {
        get;
        private set;
    }

    public UIButtonBehavior autoJunkUnder
    {
        get;
        private set;
    }

    public Character character
    {
        get;
        private set;
    }

    /// <summary>
    /// Before Start the panel is still null, so only the field is stored; Start then builds the
    /// character panel from it.
    /// </summary>
    public void SetCharacter(Character character)
    {
        this.character = character;

        if (characterBelongings != null)
        {
            characterBelongings.SetBelongings(character.belongings);
            Refresh();
        }
    }

    /// <summary>
    /// Any value other than On turns auto-junk off; the refresh afterwards redraws both panels with
    /// the new setting.
    /// </summary>
    private void ToggleAutoJunk(UIToggleBehavior.Value value)
    {
        if (value == UIToggleBehavior.Value.On)
            Manager<BelongingsManager>.Instance.SetAutoJunk(true);
        else
            Manager<BelongingsManager>.Instance.SetAutoJunk(false);
        Refresh();
    }

    /// <summary>
    /// Opens a popout anchored to the threshold button and pre-filled with the current threshold.
    /// The confirmed amount goes straight to BelongingsManager.SetAutoJunkUnder, and the button
    /// text only changes on a later Refresh.
    /// </summary>
    private void ChooseAutoJunkValue()
    {
        UIWindowBehavior popup = Manager<UIManager>.Instance.AddPopoutWindow(autoJunkUnder, false);
        UIAmountPopupWindowContents popupContents = popup.InstanceContents<UIAmountPopupWindowContents>();
        popupContents.SetHeading("Auto Junk");
        popupContents.SetCaption("Value <");
        popupContents.SetAmount(Manager<BelongingsManager>.Instance.autoJunkUnder);
        popupContents.SetCallback(Manager<BelongingsManager>.Instance.SetAutoJunkUnder);
    }

    protected override void Start()
    {
        base.Start();

        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Prestige.BelongingsScreen");

        window.SetChildAlignment(TextAnchor.MiddleCenter);
        window.SetSpacing(6);
        window.SetColor(Color.clear);

        Manager<UIManager>.Instance.AddPadding(window).SetHeight(64);

        Manager<UIManager>.Instance.AddLabel(window, "Belongings", false).SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps).SetFont(ManagerBehavior.Instance.texturina).SetMaterial(ManagerBehavior.Instance.texturinaSemiBold).SetFontSize(30).SetAlignment(TextAlignmentOptions.Center).SizeWidthToContent().SizeHeightToContent();

        UIWindowBehavior container = Manager<UIManager>.Instance.AddWindow(window);
        container.SetSprite(ToolsUIAssets.Instance.window);
        container.SetPadding(new RectOffset(36, 36, 18, 36));

        UILayoutBehavior containerLayout = Manager<UIManager>.Instance.AddHorizontalGroup(container).SetSpacing(6);

        // Each panel is handed the other through SetTarget below, pairing the faction list with
        // the character list.
        factionBelongings = new UIBelongingsListPanel(this);
        characterBelongings = new UIBelongingsListPanel(this);

        UILayoutBehavior sourcePanel = Manager<UIManager>.Instance.AddVerticalGroup(containerLayout).SetChildAlignment(TextAnchor.UpperRight).SetSpacing(4);
        // The faction panel is built with true and the character panel with false, and it sits in
        // a vertical group so the auto-junk row can go beneath it.
        factionBelongings.BuildPanel(sourcePanel, true);
        factionBelongings.SetTarget(characterBelongings);
        factionBelongings.SetBelongings(Manager<FactionManager>.Instance.playerFaction.belongings);

        UILayoutBehavior autoJunkGroup = Manager<UIManager>.Instance.AddHorizontalGroup(sourcePanel).SetChildAlignment(TextAnchor.MiddleRight).SetSpacing(6);
        Manager<UIManager>.Instance.AddLabel(autoJunkGroup, "Auto Junk", false).SetAlignment(TextAlignmentOptions.Right).SetWidth(100);
        autoJunk = Manager<UIManager>.Instance.AddToggle(autoJunkGroup, ToggleAutoJunk).SetValue(Manager<BelongingsManager>.Instance.autoJunk);
        // The label is "< " plus the threshold with a "c" suffix in valueColor, so a threshold of
        // 5 reads "< 5c"; Refresh rebuilds the same string.
        autoJunkUnder = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(autoJunkGroup, "< " + UIManager.ColorText(Manager<BelongingsManager>.Instance.autoJunkUnder + "c", ManagerBehavior.Instance.valueColor), ChooseAutoJunkValue).SetWidth(80);

        characterBelongings.BuildPanel(containerLayout, false);
        characterBelongings.SetTarget(factionBelongings);
        // This is why SetCharacter has to run before Start.
        characterBelongings.SetBelongings(character.belongings);

        Manager<UIManager>.Instance.AddPadding(window).SetHeight(12);

        // Close deactivates every tool through ToolsManager rather than closing only this window.
        Manager<UIManager>.Instance.AddButton(window, "Close", Manager<ToolsManager>.Instance.DeactivateAll).SetWidth(250);

        Manager<CharacterManager>.Instance.PushPortraitGroupInFront();
        Manager<ToolsManager>.Instance.PushToolbarInFront();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // The pops mirror the two pushes in Start, in reverse order.
        Manager<ToolsManager>.Instance.PopToolbarInFront();
        Manager<CharacterManager>.Instance.PopPortraitGroupInFront();
    }

    public override void Refresh()
    {
        base.Refresh();

        autoJunkUnder.SetText("< " + UIManager.ColorText(Manager<BelongingsManager>.Instance.autoJunkUnder + "c", ManagerBehavior.Instance.valueColor));

        factionBelongings.Refresh();
        characterBelongings.Refresh();
    }
}

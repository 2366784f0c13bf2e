/*
 * Shows the settings of one category as a scrolling list of labelled rows with a header, a Back
 * button and an optional Restore Defaults button. SetSettingsCategory copies and sorts the
 * category's definitions, then Refresh hands the count to the scroll list. The list uses
 * FilterSetting to test relevance, DispSetting to rebuild a row's controls through the
 * definition's CreateUI, and DispBlankSetting to hide unused rows. The contents register with the
 * settings manager in Awake and unregister in OnDestroy.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UISettingsWindowContents : UIWindowContents
{
    public SettingsCategory category { get; private set; }
    public const int SettingsPerPage = 15;
    private UILabelBehavior header;
    private List<SettingDefinition> sortedDefinitions = new List<SettingDefinition>();

    public void SetSettingsCategory(SettingsCategory category)
    {
        this.category = category;
        this.sortedDefinitions.Clear();
        foreach (SettingDefinition definition in category.settings)
        {
            this.sortedDefinitions.Add(definition);
        }
        // Order is weighted double so it decides first: for orders 1 and 2 the order term is -2,
        // and a name result of +1 still leaves -1. Equal orders fall back to the name.
        this.sortedDefinitions.Sort((a, b) => a.order.CompareTo(b.order)*2 + a.name.CompareTo(b.name));
        this.Refresh();
    }

    // settings
    private UILayoutBehavior[] settingRow = new UILayoutBehavior[SettingsPerPage];
    private UILabelBehavior[] settingLabel = new UILabelBehavior[SettingsPerPage];
    private UIVerticalScrollList settingsScroll;
    
    // buttons
    private UIButtonBehavior closeButton;
    private UIPaddingBehavior resetPadding;
    private UIButtonBehavior resetButton;

    /// <summary>
    /// Walks the row's children from last to first and destroys every one except the label, so a
    /// reused row keeps its label while the previous setting's controls go.
    /// </summary>
    public void ClearSetting(int disp)
    {
        int childCount = settingRow[disp].transform.childCount;
        for (int i = childCount-1; i >= 0; --i)
        {
            Transform child; 
            if ((child = settingRow[disp].transform.GetChild(i)) != null)
                if (child.gameObject != settingLabel[disp].gameObject)
                    Destroy(child.gameObject);
        }
    }

    public bool FilterSetting(int entry)
    {
        // Returns true for definitions that report they are not relevant; the scroll list receives
        // this as its entry filter.
        return (!sortedDefinitions[entry].IsRelevant());
    }
    /// <summary>
    /// The label index holds the entry index set in DispSetting, so the tooltip matches the hovered
    /// setting.
    /// </summary>
    public void Tooltip(UIWindowBehavior popup)
    {
        // No popup content is added when the hovered setting has no tooltip.
        if (sortedDefinitions[Manager<UIManager>.Instance.tooltipElement.index].tooltip != null)
        {
            TextTooltipWindowContents.InstanceTooltip(popup, sortedDefinitions[Manager<UIManager>.Instance.tooltipElement.index].tooltip);
        }
    }
    public void DispSetting(int disp, int entry)
    {
        settingRow[disp].SetActive(true);
        settingLabel[disp].SetText(sortedDefinitions[entry].name);
        settingLabel[disp].SetFontColor(sortedDefinitions[entry].LabelColor());
        // Clearing before CreateUI stops a reused row from gathering controls left by the setting
        // it showed before.
        ClearSetting(disp);
        sortedDefinitions[entry].CreateUI(settingRow[disp]);
        settingRow[disp].SetIndex(entry);
        // The label's index is what Tooltip reads to find the hovered definition.
        settingLabel[disp].SetIndex(entry);
    }

    public void DispBlankSetting(int disp)
    {
        settingRow[disp].SetActive(false);
        ClearSetting(disp);
    }

    private void ResetSettings()
    {
        category.Reset();
    }

    private void ConfirmReset()
    {
        // Pushes a window scene with a yes/no popup; category.Reset runs only from the Yes button.
        UIYesNoPopupWindowContents contents = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window.InstanceContents<UIYesNoPopupWindowContents>();
        contents.SetTitle("Reset Settings?");
        contents.SetText("Any changes will be lost.<br>");
        contents.SetYesButton("Yes", ResetSettings);
        contents.SetNoButton("No");
    }

    private bool applied;
	protected override void Awake()
	{
        base.Awake();
        // Outside the main menu the scene background is made transparent.
        if (!ManagerBehavior.Instance.isMainMenu)
            window.scene.SetBackgroundColor(Color.clear);
            
        window.scene.layout.SetSpacing(6f);
		header = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window.scene.layout, null)
			.SetFontStyle(FontStyles.Bold | FontStyles.SmallCaps)
			.SetFont(ManagerBehavior.Instance.texturina)
            .SetMaterial(ManagerBehavior.Instance.texturinaSemiBold)
			.SetFontColor(Color.white)
			.SetFontSize(30)
            .SetAlignment(TextAlignmentOptions.Center)
            .SizeWidthToContent().SizeHeightToContent();
        // Moves the header ahead of the window inside the scene layout.
        header.SetAsFirst();

        ((UIWindowBehavior)window.SetChildAlignment(TextAnchor.MiddleLeft)).SetColor(Color.white).SetSprite(ToolsUIAssets.Instance.window).SetPadding(new RectOffset(32, 32, 24, 24));
        settingsScroll = (UIVerticalScrollList)Manager<UIManager>.Instance.AddVerticalScrollList(window, SettingsPerPage,
            new UIVerticalScrollListEntryDisplayCallback(DispSetting), 
			new UIVerticalScrollListBlankDisplayCallback(DispBlankSetting),
			new UIVerticalScrollListEntryFilter(FilterSetting),
			true)
			.SetSpacing(4.0f);
        Manager<UIManager>.Instance.AddPadding(settingsScroll).SetWidth(450);

        for (int d = 0; d < SettingsPerPage; d++)
        {
            // Each row gets its label out through settingLabel with a label width of 250.
            settingRow[d] = Manager<UIManager>.Instance.AddLabeledRow(settingsScroll, null, out settingLabel[d], 250f)
                .SetChildAlignment(TextAnchor.MiddleLeft);
            // Making the label a raycast target lets it receive the hover that triggers the
            // tooltip provider.
            settingLabel[d]
                .SetFontSize(18)
                .SetOverflowMode(TextOverflowModes.Overflow)
                .SetHeight(24)
                .SetRaycastTarget(true)
                .SetTooltipProvider(Tooltip)
                .SetHeight(30);
        }

        resetPadding = (UIPaddingBehavior)Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(30);

        // Hidden until Refresh finds a resettable category; it is anchored and pivoted at the
        // window's bottom-left corner, offset by 32 and 24.
        resetButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(this.window, "Restore Defaults...", ConfirmReset)
            .SetHidden(true)
            .SetAnchoredPositionWithAnchors(new Vector2(32, 24), Vector2.zero, Vector2.zero)
            .SetPivot(Vector2.zero)
            .SizeWidthToContent();
        closeButton = Manager<UIManager>.Instance.AddButton(window.scene.layout, "Back", window.Close);

        Manager<SettingsManager>.Instance.SetSettingsContents(this);
	}

	public void OnDestroy()
    {
        Manager<SettingsManager>.Instance.SetSettingsContents(null);
    }

    /// <summary>
    /// Needs a category set first, since every line below reads it.
    /// </summary>
    public override void Refresh()
    {
        base.Refresh();
        header.SetText(category.name);
        // Passes the unfiltered settings count; relevance is left to FilterSetting.
        settingsScroll.Refresh(category.settings.Count);
        // The padding and the reset button are shown or hidden together by canReset.
        resetPadding.SetActive(category.canReset);
        resetButton.SetHidden(!category.canReset);
    }
}

/*
 * Shows a character's prestige and ambition in a header row, with two virtualized scroll lists
 * below it: an optional three-column grid of belongings and a one-column list of wants. Start
 * builds every widget once, sizing each list from the inherited targetHeight, and then calls
 * Refresh. Refresh rewrites the header values and hands each scroll list its current entry count.
 * The scroll list then calls back into the Display, DisplayBlank and Filter methods to fill its
 * fixed pool of labels and icons. SetShowBelongings must be called before Start, because Start
 * decides whether the belongings widgets exist.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UICharacterPrestigeTabWindowContents : UICharacterTabWindowContents
{
	/// <summary>
	/// Number of 18-unit want rows that fit after 48 units are taken off targetHeight; for example,
	/// a targetHeight of 300 gives floor(252 / 18) = 14 labels.
	/// </summary>
	private int displayedWantCount
	{
		get
		{
			return OctoberMath.FloorToInt((this.targetHeight - 48f) / 18f);
		}
	}

	/// <summary>
	/// Uses the same 48-unit reserve but 50-unit rows, which matches the icon height set in Start;
	/// a targetHeight of 300 gives floor(252 / 50) = 5 rows, or 15 icons.
	/// </summary>
	private int displayedBelongingsRows
	{
		get
		{
			return OctoberMath.FloorToInt((this.targetHeight - 48f) / 50f);
		}
	}

	public void SetShowBelongings(bool showBelongings)
	{
		this.showBelongings = showBelongings;
	}

	/// <summary>
	/// Blank labels carry a null object, which fails the type check, so clicks on empty rows do
	/// nothing.
	/// </summary>
	private void ClickedWant(UILabelBehavior label)
	{
		if (!(label.obj is CharacterWant))
		{
			return;
		}
		CharacterWant characterWant = (CharacterWant)label.obj;
		if (characterWant.notification != null)
		{
			characterWant.notification.Clicked();
		}
	}

	/// <summary>
	/// disp indexes the wantLabels pool and entry indexes character.wants.wants; satisfied wants
	/// are drawn in goodUIColor, and non-permanent wants get the time left until they expire
	/// appended to their name.
	/// </summary>
	private void DisplayWant(int disp, int entry)
	{
		CharacterWant characterWant = this.character.wants.wants[entry];
		if (characterWant.type.permanent)
		{
			this.wantLabels[disp].SetText(characterWant.GetToastName()).SetFontColor((characterWant.state == CharacterWantState.Satisfied) ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.textColor);
		}
		else
		{
			this.wantLabels[disp].SetText(characterWant.GetToastName() + " " + Manager<TimeManager>.Instance.TimeUntil(characterWant.expires)).SetFontColor((characterWant.state == CharacterWantState.Satisfied) ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.textColor);
		}
		// Stores the want on the label so that ClickedWant can reach its notification later.
		this.wantLabels[disp].SetObject(characterWant);
	}

	private void DisplayBlankWant(int disp)
	{
		this.wantLabels[disp].SetText("").SetObject(null);
	}

	/// <summary>
	/// Passes the want type's unlisted flag to the wants scroll list as its entry filter.
	/// </summary>
	private bool FilterWant(int entry)
	{
		return this.character.wants.wants[entry].type.unlisted;
	}

	/// <summary>
	/// A belonging without an icon texture gets an empty slot, the same as a blank entry.
	/// </summary>
	private void DisplayBelonging(int disp, int entry)
	{
		UIItemIconBehavior icon = this.belongingsItems[disp];
		BelongingFacet belonging = this.character.belongings.GetBelonging(entry);
		if (belonging.GetIconTexture() != null)
		{
			icon.SetBelonging(belonging);
			icon.SetObject(belonging);
			return;
		}
		icon.SetBelonging(null).SetObject(null);
	}

	private void DisplayBlankBelonging(int disp)
	{
		this.belongingsItems[disp].SetBelonging(null).SetObject(null);
	}

	/// <summary>
	/// True only when the belonging has a parent whose owner is the same as the belonging's own
	/// owner.
	/// </summary>
	private bool FilterBelonging(int entry)
	{
		BelongingFacet belonging = this.character.belongings.GetBelonging(entry);
		return belonging.parent != null && belonging.owner == belonging.parent.owner;
	}

	private void PrestigeTooltip(UIWindowBehavior popup)
	{
		TextTooltipWindowContents.InstanceTooltip(popup, "Prestige: Worth the Mortal assigns to their belongings");
	}

	private void AmbitionTooltip(UIWindowBehavior popup)
	{
		TextTooltipWindowContents.InstanceTooltip(popup, "Ambition: Mortal's desired Prestige, limited by total value of all Kingdom Belongings");
	}

	protected override void Start()
	{
		base.Start();
		UIElementBehavior rootGroup = Manager<UIManager>.Instance.AddVerticalGroup(this.window);
		UIElementBehavior headerRow = Manager<UIManager>.Instance.AddHorizontalGroup(rootGroup);
		this.prestigeLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(headerRow, "Prestige: ", true).SetFontStyle(FontStyles.Bold).SetFontSize(14f).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Left).SetHeight(36f).SetWidth(70f).SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.PrestigeTooltip));
		this.prestigeValueLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(headerRow, "89", true).SetFontStyle(FontStyles.Bold).SetAutoSize(true, 14, 32).SetFontColor(Color.yellow).SetAlignment(TextAlignmentOptions.Left).SetHeight(36f).SetWidth(75f).SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.PrestigeTooltip));
		this.ambitionLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(headerRow, "Ambition: ", true).SetFontStyle(FontStyles.Bold).SetFontSize(14f).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetAlignment(TextAlignmentOptions.Left).SetHeight(36f).SetWidth(80f).SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.AmbitionTooltip));
		this.ambitionValueLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(headerRow, "89", true).SetFontStyle(FontStyles.Bold).SetAutoSize(true, 14, 32).SetAlignment(TextAlignmentOptions.Left).SetHeight(36f).SetWidth(75f).SetTooltipProvider(new UIElementBehaviorTooltipProvider(this.AmbitionTooltip));
		UIElementBehavior contentRow = Manager<UIManager>.Instance.AddHorizontalGroup(rootGroup);
		if (this.showBelongings)
		{
			this.belongingsPanel = Manager<UIManager>.Instance.AddVerticalGroup(contentRow);
			Manager<UIManager>.Instance.AddLabel(this.belongingsPanel, "Belongings", false).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(150f).SetHeight(24f);
			// The final argument of 3 matches the three icons per row, and belongingsItems is
			// filled row by row, so pool slot i * 3 + j is row i, column j.
			this.belongingsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(this.belongingsPanel, this.displayedBelongingsRows, new UIVerticalScrollListEntryDisplayCallback(this.DisplayBelonging), new UIVerticalScrollListBlankDisplayCallback(this.DisplayBlankBelonging), new UIVerticalScrollListEntryFilter(this.FilterBelonging), true, UIVerticalScrollList.Direction.TopToBottom, 3);
			this.belongingsItems = new UIItemIconBehavior[this.displayedBelongingsRows * 3];
			for (int i = 0; i < this.displayedBelongingsRows; i++)
			{
				UILayoutBehavior belongingsRow = Manager<UIManager>.Instance.AddHorizontalGroup(this.belongingsScroll);
				for (int j = 0; j < 3; j++)
				{
					this.belongingsItems[i * 3 + j] = (UIItemIconBehavior)Manager<UIManager>.Instance.AddItemIcon(belongingsRow, null).SetStats(true).SetWidth(40f).SetHeight(50f);
				}
			}
		}
		this.wantsPanel = Manager<UIManager>.Instance.AddVerticalGroup(contentRow);
		Manager<UIManager>.Instance.AddLabel(this.wantsPanel, "Wants", false).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetWidth(150f).SetHeight(24f);
		this.wantsScroll = Manager<UIManager>.Instance.AddVerticalScrollList(this.wantsPanel, this.displayedWantCount, new UIVerticalScrollListEntryDisplayCallback(this.DisplayWant), new UIVerticalScrollListBlankDisplayCallback(this.DisplayBlankWant), new UIVerticalScrollListEntryFilter(this.FilterWant), true, UIVerticalScrollList.Direction.TopToBottom, 1);
		this.wantLabels = new UILabelBehavior[this.displayedWantCount];
		for (int k = 0; k < this.displayedWantCount; k++)
		{
			UILabelBehavior wantLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.wantsScroll, "", false).SetFontColor(ManagerBehavior.Instance.textColor).SetWidth(150f).SetHeight(18f);
			// wantLabel is declared inside the loop, so each closure captures its own label and
			// not the last one created.
			wantLabel.AddLeftClickHandler(delegate()
			{
				this.ClickedWant(wantLabel);
			});
			this.wantLabels[k] = wantLabel;
		}
		// Fills the newly built widgets straight away; if no character is set yet, this call only
		// runs the base refresh.
		this.Refresh();
	}

	public override void Refresh()
	{
		base.Refresh();
		// wantsPanel is only assigned in Start, so this check skips the update when SetCharacter
		// triggers a refresh before the layout exists.
		if (this.character != null && this.wantsPanel != null)
		{
			this.prestigeValueLabel.SetText(OctoberMath.FloorToInt(this.character.pawn.GetPrestige()).ToString());
			// When the raw ambition exceeds the clamped value, the clamped value is shown with the
			// raw one in small TextMeshPro rich text; for example, clamped 40 and raw 55 display
			// as "40<size=10>(55)</size>".
			if (this.character.pawn.GetAmbition() > this.character.pawn.GetClampedAmbition())
			{
				this.ambitionValueLabel.SetText(OctoberMath.FloorToInt(this.character.pawn.GetClampedAmbition()).ToString() + "<size=10>(" + OctoberMath.FloorToInt(this.character.pawn.GetAmbition()).ToString() + ")</size>");
			}
			else
			{
				this.ambitionValueLabel.SetText(OctoberMath.FloorToInt(this.character.pawn.GetClampedAmbition()).ToString());
			}
			this.wantsScroll.Refresh(this.character.wants.wants.Count);
			if (this.showBelongings)
			{
				// Sorts first so that the entry indices passed to DisplayBelonging follow the
				// sorted order.
				this.character.belongings.SortBelongings();
				this.belongingsScroll.Refresh(this.character.belongings.BelongingCount());
			}
		}
	}

	/// <summary>
	/// Icons per belongings row, matching the grid built in Start.
	/// </summary>
	private const int displayedBelongingsPerRow = 3;

	/// <summary>
	/// Defaults to true; read by both Start and Refresh.
	/// </summary>
	private bool showBelongings = true;

	private UILabelBehavior prestigeLabel;

	private UILabelBehavior prestigeValueLabel;

	private UILabelBehavior ambitionLabel;

	private UILabelBehavior ambitionValueLabel;

	private UIElementBehavior wantsPanel;

	private UIVerticalScrollList wantsScroll;

	private UILabelBehavior[] wantLabels;

	private UIElementBehavior belongingsPanel;

	private UIVerticalScrollList belongingsScroll;

	private UIItemIconBehavior[] belongingsItems;
}

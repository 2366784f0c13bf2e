/*
 * Builds a description window for a foliage type, either as a full window or, through
 * InstanceTooltip, as a tooltip with smaller headers. The type, researcher and research flag are
 * set first. Start then reads them once and adds labels for timings, lock state, seasonal growth
 * rates, the farming skill range of the researcher or of the player's farmers, and what the plant
 * grows from. It also adds a nested fruit window for each fruit stage that has an item type.
 * Nothing is rebuilt afterward, so settings changed after Start do not alter the labels.
 */
using System;

public class UIFoliageTypeWindowContents : UIWindowContents
{
	/// <summary>
	/// Start reads this for nearly every label, so it has to be set before Start runs.
	/// </summary>
	public FoliageType type { get; private set; }

	public void SetType(FoliageType type)
	{
		this.type = type;
	}

	public Pawn researcher { get; private set; }

	public void SetResearcher(Pawn researcher)
	{
		this.researcher = researcher;
	}

	public bool showResearch { get; private set; }

	public void SetShowResearch(bool showResearch)
	{
		this.showResearch = showResearch;
	}

	/// <summary>
	/// Only InstanceTooltip sets this to true, which shrinks headers from 18 to 16.
	/// </summary>
	public bool tooltip { get; private set; }

	protected override void Start()
	{
		base.Start();
		Manager<UIManager>.Instance.AddLabel(this.window, this.type.name, false).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
		// Complexity appears only when the type has a research entry and showResearch is set.
		if (this.type.plantResearchEntry != null && this.showResearch)
		{
			Manager<UIManager>.Instance.AddLabel(this.window, "Complexity: " + this.type.plantResearchEntry.research, false).SizeHeightToContent().SizeWidthToContent();
		}
		// TimeUntil takes a future timestamp, so each duration is passed as the current time plus
		// the span, here maturationYears years.
		Manager<UIManager>.Instance.AddLabel(this.window, "Mature After: " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerYear * (float)this.type.maturationYears), false).SizeWidthToContent();
		if (this.type.fruitType != null)
		{
			// SecondsPerDay / ripenessPerDay is the time needed to ripen, so a rate of 0.5 per day
			// gives two days; the label reads "After" for plants that die after yielding and
			// "Every" otherwise.
			Manager<UIManager>.Instance.AddLabel(this.window, "Ripe " + (this.type.fruitType.dieAfterYield ? "After" : "Every") + ": " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay / this.type.fruitType.ripenessPerDay), false).SizeWidthToContent();
		}
		Manager<UIManager>.Instance.AddLabel(this.window, "Lifetime: " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerYear * (float)this.type.lifetimeYears), false).SizeWidthToContent();
		if (this.type.fruitType != null && this.type.fruitType.dieAfterYield)
		{
			Manager<UIManager>.Instance.AddLabel(this.window, "Yields Once", false).SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
		}
		// flag marks the plant as locked, which skips the farmer section below; flag2 marks that
		// some otherwise qualified farmer is held back only by the prerequisite.
		bool flag = false;
		bool flag2 = false;
		if (this.type.plantResearchEntry != null)
		{
			// Without a researcher, the lock is judged for the player kingdom; if there is no
			// player kingdom, nothing is shown as locked.
			if (this.researcher == null)
			{
				if (Manager<KingdomManager>.Instance.playerKingdom != null && !this.type.plantResearchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom))
				{
					flag = true;
					Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
					Manager<UIManager>.Instance.AddLabel(this.window, "Locked", false).SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
					if (this.type.plantResearchEntry.prerequisite != null)
					{
						foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
						{
							// A member counts here if assigned to Farming, not a prisoner, already
							// at the required skill level, and still missing the prerequisite.
							if (pawn.character.IsAssignedTo("Farming") && pawn.title.type != PawnTitleType.Prisoner && pawn.character.GetMaxModifiedAttributeLevel(this.type.plantResearchEntry.skill, false) >= this.type.plantResearchEntry.requiredSkill && !pawn.ResearchUnlocked(this.type.plantResearchEntry.prerequisite))
							{
								flag2 = true;
							}
						}
					}
					// If no member is held back by the prerequisite, or there is no prerequisite,
					// the skill name and required level are shown instead.
					if (!flag2)
					{
						Manager<UIManager>.Instance.AddLabel(this.window, string.Concat(new object[]
						{
							"Requires ",
							this.type.plantResearchEntry.skill,
							" ",
							this.type.plantResearchEntry.requiredSkill
						}), false).SizeWidthToContent();
					}
					else
					{
						Manager<UIManager>.Instance.AddLabel(this.window, "Requires " + this.type.plantResearchEntry.prerequisite.name, false).SizeWidthToContent();
					}
				}
			}
			else if ((this.type.plantResearchEntry.prerequisite != null && !this.researcher.ResearchUnlocked(this.type.plantResearchEntry.prerequisite)) || !this.type.plantResearchEntry.AvailableFor(this.researcher))
			{
				// With a researcher, the plant is locked if that pawn lacks the prerequisite or
				// the entry is not available to it; the check for members held back by the
				// prerequisite still scans the whole player kingdom.
				flag = true;
				Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
				Manager<UIManager>.Instance.AddLabel(this.window, "Locked", false).SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
				if (this.type.plantResearchEntry.prerequisite != null)
				{
					foreach (Pawn pawn2 in Manager<KingdomManager>.Instance.playerKingdom.members)
					{
						if (pawn2.character.IsAssignedTo("Farming") && pawn2.title.type != PawnTitleType.Prisoner && pawn2.character.GetMaxModifiedAttributeLevel(this.type.plantResearchEntry.skill, false) >= this.type.plantResearchEntry.requiredSkill && !pawn2.ResearchUnlocked(this.type.plantResearchEntry.prerequisite))
						{
							flag2 = true;
						}
					}
				}
				if (!flag2)
				{
					Manager<UIManager>.Instance.AddLabel(this.window, string.Concat(new object[]
					{
						"Requires ",
						this.type.plantResearchEntry.skill,
						" ",
						this.type.plantResearchEntry.requiredSkill
					}), false).SizeWidthToContent();
				}
				else
				{
					Manager<UIManager>.Instance.AddLabel(this.window, "Requires " + this.type.plantResearchEntry.prerequisite.name, false).SizeWidthToContent();
				}
			}
		}
		if (this.type.seasons != null)
		{
			Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
			Manager<UIManager>.Instance.AddLabel(this.window, "Growth Rate", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
			foreach (FoliageSeason foliageSeason in this.type.seasons)
			{
				// Seasons with a growth rate of 0 or less are left out.
				if (foliageSeason.growRate > 0f)
				{
					UnityEngine.Color color = UnityEngine.Color.white;
					// Above 1 uses the good colour, below 1 the bad colour, and exactly 1 stays
					// white; a rate of 1.25 reads "125%" in the good colour.
					if (foliageSeason.growRate > 1f)
					{
						color = ManagerBehavior.Instance.goodUIColor;
					}
					else if (foliageSeason.growRate < 1f)
					{
						color = ManagerBehavior.Instance.badUIColor;
					}
					// A season entry can name several seasons, and each one gets its own line with
					// the same rate.
					foreach (string text in foliageSeason.seasons)
					{
						Manager<UIManager>.Instance.AddLabel(this.window, string.Concat(new object[]
						{
							text,
							": ",
							UnityEngine.Mathf.RoundToInt(foliageSeason.growRate * 100f),
							"%"
						}), false).SetFontColor(color).SizeWidthToContent();
					}
				}
			}
		}
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
		// num is the low end of the skill range and starts at a cap of 20; num2 is the high end
		// and starts at 0.
		int num = 20;
		int num2 = 0;
		if (!flag)
		{
			if (this.researcher == null)
			{
				foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters)
				{
					if (character.IsAssignedTo("Farming"))
					{
						int maxModifiedAttributeLevel = character.GetMaxModifiedAttributeLevel("Farming", false);
						num2 = UnityEngine.Mathf.Max(num2, maxModifiedAttributeLevel);
						// A farmer whose current stat meets the requirement lowers num by that
						// stat; one who falls short but whose maximum level exceeds the
						// requirement lowers it by that maximum; others leave num unchanged.
						int num3 = UnityEngine.Mathf.RoundToInt(character.stats.GetStatValue("Farming"));
						if (this.type.plantResearchEntry == null || num3 >= this.type.plantResearchEntry.requiredSkill)
						{
							num = UnityEngine.Mathf.Min(num, num3);
						}
						else if (maxModifiedAttributeLevel > this.type.plantResearchEntry.requiredSkill)
						{
							num = UnityEngine.Mathf.Min(num, maxModifiedAttributeLevel);
						}
					}
				}
				// With farmers at stat 4 / max 7 and stat 9 / max 9, and no research entry, num is
				// 4 and num2 is 9; with no farmers, num 20 is cut to 0, so the label reads
				// "Farming: 0".
				if (num > num2)
				{
					num = num2;
				}
				Manager<UIManager>.Instance.AddLabel(this.window, "Your Farmers", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
			}
			else
			{
				// For a researcher, the high end is its maximum level; the low end is its current
				// stat if that meets the requirement, otherwise it equals the high end and a
				// single value is shown.
				num2 = this.researcher.character.GetMaxModifiedAttributeLevel("Farming", false);
				int num4 = UnityEngine.Mathf.RoundToInt(this.researcher.character.stats.GetStatValue("Farming"));
				if (this.type.plantResearchEntry == null || num4 >= this.type.plantResearchEntry.requiredSkill)
				{
					num = UnityEngine.Mathf.Min(num, num4);
				}
				else
				{
					num = num2;
				}
				Manager<UIManager>.Instance.AddLabel(this.window, this.researcher.GetName(), false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
				if (this.type.plantResearchEntry != null)
				{
					if (!this.researcher.ResearchUnlocked(this.type.plantResearchEntry))
					{
						// Progress is floored to a whole percent, so 0.456 shows as 45%.
						Manager<UIManager>.Instance.AddLabel(this.window, "Progress: " + OctoberMath.FloorToInt(this.researcher.ResearchProgress(this.type.plantResearchEntry) * 100f) + "%", false);
					}
					else
					{
						Manager<UIManager>.Instance.AddLabel(this.window, "Learned", false);
					}
				}
			}
			// A range such as "Farming: 4-9" appears only when the two ends differ.
			if (num2 > num)
			{
				Manager<UIManager>.Instance.AddLabel(this.window, string.Concat(new object[]
				{
					"Farming: ",
					num,
					"-",
					num2
				}), false);
			}
			else
			{
				Manager<UIManager>.Instance.AddLabel(this.window, "Farming: " + num, false);
			}
			if (this.researcher != null && !this.researcher.character.IsAssignedTo("Farming"))
			{
				Manager<UIManager>.Instance.AddLabel(this.window, "Not Assigned to Farming", false).SetFontColor(ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
			}
		}
		if (this.type.plantItemFilter != null)
		{
			Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
			Manager<UIManager>.Instance.AddLabel(this.window, "Grows From", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize((float)(this.tooltip ? 16 : 18)).SizeHeightToContent().SizeWidthToContent();
			// Visit calls back once for each item type the filter accepts, adding one name label
			// per type.
			this.type.plantItemFilter.Visit(delegate(IItemType plantable)
			{
				Manager<UIManager>.Instance.AddLabel(this.window, plantable.GetName(), false).SizeWidthToContent();
			});
		}
		if (this.type.fruitType != null)
		{
			Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
			UILayoutBehavior window = Manager<UIManager>.Instance.AddHorizontalGroup(this.window).SetSpacing(12f);
			foreach (FruitStage stage in this.type.fruitType.stages)
			{
				if (stage.itemType != null)
				{
					// Each stage gets a bare nested window with no sprite, padding or spacing, so
					// it sits inline in the 12-spaced row.
					UIWindowBehavior uiwindowBehavior = Manager<UIManager>.Instance.AddWindow(window);
					uiwindowBehavior.SetSprite(null);
					uiwindowBehavior.SetPadding(new UnityEngine.RectOffset());
					uiwindowBehavior.SetSpacing(0f);
					// The nested contents share this window's type and researcher, run in tooltip
					// mode, and have their farmer and research sections turned off.
					UIFruitTypeWindowContents uifruitTypeWindowContents = uiwindowBehavior.InstanceContents<UIFruitTypeWindowContents>();
					uifruitTypeWindowContents.SetType(this.type);
					uifruitTypeWindowContents.SetStage(stage);
					uifruitTypeWindowContents.SetResearcher(this.researcher);
					uifruitTypeWindowContents.SetTooltip(true);
					uifruitTypeWindowContents.SetShowFarmers(false);
					uifruitTypeWindowContents.SetShowResearch(false);
				}
			}
		}
	}

	public static void InstanceTooltip(UIWindowBehavior popup, FoliageType type, Pawn researcher = null, bool showResearch = false)
	{
		// A null type instances nothing, leaving the popup without contents.
		if (type != null)
		{
			UIFoliageTypeWindowContents uifoliageTypeWindowContents = popup.InstanceContents<UIFoliageTypeWindowContents>();
			uifoliageTypeWindowContents.SetType(type);
			uifoliageTypeWindowContents.SetResearcher(researcher);
			uifoliageTypeWindowContents.SetShowResearch(showResearch);
			uifoliageTypeWindowContents.tooltip = true;
		}
	}
}

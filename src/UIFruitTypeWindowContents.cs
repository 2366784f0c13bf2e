/*
 * Builds the tooltip contents for one fruit stage of a foliage type. It shows the name and
 * ripeness, then the Farming skill range of the player's farmers or of one researcher, then
 * worst-case, best-case and expected yields, value, nutrition and item opinions. A research check
 * decides whether the skill and expected-yield rows appear. Every row is added once in Start, from
 * properties set before Start runs. InstanceTooltip creates the contents and sets those
 * properties.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIFruitTypeWindowContents : UIWindowContents {
	protected override void Start() {
		base.Start();

		Manager<UIManager>.Instance.AddLabel(window, stage.itemType.GetName(), false)
			.SetFontColor(ManagerBehavior.Instance.titleTextColor)
			.SetFontStyle(FontStyles.Bold)
			.SetFontSize(tooltip ? 16 : 18)
			.SizeHeightToContent()
			.SizeWidthToContent();

		// Turns ripeness into a rounded percent; for example, 0.756 shows "Ripeness: 76%".
		Manager<UIManager>.Instance.AddLabel(window, "Ripeness: " + Mathf.RoundToInt(stage.ripeness * 100) + "%", false)
			.SetFontColor(Color.white)
			.SizeWidthToContent();

		// The crop counts as unavailable when its research entry is not available to the player
		// kingdom, or to the given researcher. Skill and expected yield rows are then skipped.
		bool unavailable = false;
		if (type.plantResearchEntry != null) {
			// With no researcher and no player kingdom, the crop stays available.
			if (researcher == null) {
				if (Manager<KingdomManager>.Instance.playerKingdom != null && !type.plantResearchEntry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom)) {
					unavailable = true;
				}
			} else if ((type.plantResearchEntry.prerequisite != null && !researcher.ResearchUnlocked(type.plantResearchEntry.prerequisite)) || !type.plantResearchEntry.AvailableFor(researcher)) {
				unavailable = true;
			}
		}

		// minLevel starts at 20, the skill scale used below as level/20, and maxLevel starts at 0,
		// so the Min and Max steps can narrow them.
		int minLevel = 20;
		int maxLevel = 0;
		if (!unavailable) {
			if (researcher == null) {
				foreach (Character c in Manager<FactionManager>.Instance.playerFaction.characters) {
					if (c.IsAssignedTo("Farming")) {

						int charMax = c.GetMaxModifiedAttributeLevel("Farming");
						maxLevel = Mathf.Max(maxLevel, charMax);

						int level = Mathf.RoundToInt(c.stats.GetStatValue("Farming"));
						// A farmer at or above the required skill adds their current level to the
						// minimum. A farmer below it counts with their modified maximum, but only
						// when that maximum exceeds the requirement. For example, with required 8,
						// level 5 and max 10, the farmer adds 10.
						if (type.plantResearchEntry == null || level >= type.plantResearchEntry.requiredSkill) {
							minLevel = Mathf.Min(minLevel, level);
						} else if (charMax > type.plantResearchEntry.requiredSkill) {
							minLevel = Mathf.Min(minLevel, charMax);
						}

					}
				}

				// Stops the range from being inverted. With no Farming-assigned characters, 20 and
				// 0 collapse to 0.
				if (minLevel > maxLevel) {
					minLevel = maxLevel;
				}

				if (showFarmers) {
					Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
					Manager<UIManager>.Instance.AddLabel(window, "Your Farmers", false)
						.SetFontColor(ManagerBehavior.Instance.headerTextColor)
						.SetFontStyle(FontStyles.Bold)
						.SetFontSize(tooltip ? 16 : 18)
						.SizeHeightToContent()
						.SizeWidthToContent();
				}
			} else {
				maxLevel = researcher.character.GetMaxModifiedAttributeLevel("Farming");
				int level = Mathf.RoundToInt(researcher.character.stats.GetStatValue("Farming"));
				if (type.plantResearchEntry == null || level >= type.plantResearchEntry.requiredSkill) {
					minLevel = Mathf.Min(minLevel, level);
				} else {
					minLevel = maxLevel;
				}

				if (showFarmers) {
					Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
					Manager<UIManager>.Instance.AddLabel(window, researcher.GetName(), false)
						.SetFontColor(ManagerBehavior.Instance.headerTextColor)
						.SetFontStyle(FontStyles.Bold)
						.SetFontSize(tooltip ? 16 : 18)
						.SizeHeightToContent()
						.SizeWidthToContent();

					if (showResearch && type.plantResearchEntry != null) {
						if (!researcher.ResearchUnlocked(type.plantResearchEntry)) {
							// Progress is floored, so 0.999 shows 99%.
							Manager<UIManager>.Instance.AddLabel(window, "Progress: " + OctoberMath.FloorToInt(researcher.ResearchProgress(type.plantResearchEntry) * 100) + "%", false);
						} else {
							Manager<UIManager>.Instance.AddLabel(window, "Learned", false);
						}
					}
				}
			}

			if (showFarmers) {
				// Equal bounds show a single level instead of a range.
				if (maxLevel > minLevel) {
					Manager<UIManager>.Instance.AddLabel(window, "Farming: " + minLevel + "-" + maxLevel, false);
				} else {
					Manager<UIManager>.Instance.AddLabel(window, "Farming: " + minLevel, false);
				}

				if (researcher != null && !researcher.character.IsAssignedTo("Farming")) {
					Manager<UIManager>.Instance.AddLabel(window, "Not Assigned to Farming", false)
						.SetFontColor(ManagerBehavior.Instance.badUIColor)
						.SizeWidthToContent();
				}
			}
		}


		if (showFarmers) {
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
			Manager<UIManager>.Instance.AddLabel(window, "Properties", false)
				.SetFontColor(ManagerBehavior.Instance.headerTextColor)
				.SetFontStyle(FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18)
				.SizeHeightToContent()
				.SizeWidthToContent();
		}

		// Yield is the stage yield times the fruit type yield times DistributedYieldResult. Worst
		// and best case pass 0,0 and 1,1 together with the harvest difficulty.
		int yieldWorstCase = Mathf.RoundToInt(stage.yield * type.fruitType.yield * Character.DistributedYieldResult(0, 0, stage.harvestDifficulty));
		int yieldBestCase = Mathf.RoundToInt(stage.yield * type.fruitType.yield * Character.DistributedYieldResult(1, 1, stage.harvestDifficulty));

		Manager<UIManager>.Instance.AddLabel(window, "Pot Yield Per: " + yieldWorstCase + "-" + yieldBestCase, false)
			.SetFontColor(Color.white)
			.SizeWidthToContent();

		if (!unavailable) {
			// Expected yields scale the skill to 0–1 by dividing by 20; for example, minLevel 10
			// passes 0.5.
			int minYield = Mathf.RoundToInt(stage.yield * type.fruitType.yield * Character.DistributedYieldResult(0, 1f * minLevel / 20f, stage.harvestDifficulty));
			int maxYield = Mathf.RoundToInt(stage.yield * type.fruitType.yield * Character.DistributedYieldResult(1, 1f * maxLevel / 20f, stage.harvestDifficulty));
			Manager<UIManager>.Instance.AddLabel(window, "Exp Yield Per: " + minYield + "-" + maxYield, false)
				.SetFontColor(Color.white)
				.SizeWidthToContent();
		}

		Manager<UIManager>.Instance.AddLabel(window,
			"Value Per: " + UIManager.ColorText((stage.itemType.value / stage.itemType.stackLimit).ToString("0.00") + "c", ManagerBehavior.Instance.valueColor), false)
			.SetFontColor(Color.white)
			.SizeWidthToContent();

		// The nutrition row appears only when nutrition per item is positive.
		if (stage.itemType is INutrition nutrition && nutrition.NutritionPer() > 0) {
			Manager<UIManager>.Instance.AddLabel(window, "Nutrition Per: " + nutrition.NutritionPer(), false)
				.SetFontColor(Color.white)
				.SizeWidthToContent();
		}

		// Opinions are taken from the item itself when it is a subject. Otherwise they come from
		// the nearest ancestor category marked as a subject. If none is found, the whole Opinions
		// section is skipped.
		ISubject itemCategory = null;
		if (stage.itemType.subject) {
			itemCategory = stage.itemType;
		} else {
			for (ItemCategory cat = stage.itemType.category; cat != null; cat = cat.parent) {
				if (cat.subject) {
					itemCategory = cat;
					break;
				}
			}
		}

		if (itemCategory != null) {
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);
			Manager<UIManager>.Instance.AddLabel(window, "Opinions", false)
				.SetFontColor(ManagerBehavior.Instance.headerTextColor)
				.SetFontStyle(FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18)
				.SizeHeightToContent()
				.SizeWidthToContent();

			// When BucketOpinions returns true, a borderless nested panel hosts
			// UIOpinionsWindowContents; otherwise "None" is shown.
			if (UIOpinionsWindowContents.BucketOpinions(itemCategory)) {
				UIWindowBehavior panel = Manager<UIManager>.Instance.AddWindow(window);
				panel.SetSprite(null);
				panel.SetPadding(new RectOffset());
				panel.SetSpacing(0);
				panel.InstanceContents<UIOpinionsWindowContents>();
			} else {
				Manager<UIManager>.Instance.AddLabel(window, "None", false)
					.SetFontColor(Color.white)
					.SizeWidthToContent();
			}
		}
	}

	/// <summary>
	/// This property and the ones below it are read only in Start, so changing them later does not
	/// rebuild the rows.
	/// </summary>
	public FoliageType type { get; private set; }

	public void SetType(FoliageType type) {
		this.type = type;
	}

	public FruitStage stage { get; private set; }

	public void SetStage(FruitStage stage) {
		this.stage = stage;
	}

	public Pawn researcher { get; private set; }

	public void SetResearcher(Pawn researcher) {
		this.researcher = researcher;
	}

	public bool showResearch { get; private set; }

	public void SetShowResearch(bool showResearch) {
		this.showResearch = showResearch;
	}

	public bool showFarmers { get; private set; }

	public void SetShowFarmers(bool showFarmers) {
		this.showFarmers = showFarmers;
	}

	public bool tooltip { get; private set; }

	public void SetTooltip(bool tooltip) {
		this.tooltip = tooltip;
	}

	/// <summary>
	/// Does nothing when type is null. It always marks the contents as a tooltip, which makes the
	/// headers use the 16-point size.
	/// </summary>
	public static void InstanceTooltip(UIWindowBehavior popup, FoliageType type, FruitStage stage, Pawn researcher = null, bool showFarmers = false, bool showResearch = false) {
		if (type != null) {
			var contents = popup.InstanceContents<UIFruitTypeWindowContents>();
			contents.SetType(type);
			contents.SetStage(stage);
			contents.SetResearcher(researcher);
			contents.SetShowFarmers(showFarmers);
			contents.SetShowResearch(showResearch);
			contents.SetTooltip(true);
		}
	}
}

/*
 * Builds the tooltip or panel for a research entry: its name and description, a Locked section
 * saying what is missing, and its ingredients. InstanceTooltip stores the entry and optional
 * crafter and marks the contents as a tooltip before Start reads them; the tooltip flag shrinks
 * headers from 18 to 16 points. Without a crafter, the lock state is judged for the player kingdom
 * and its crafters; with one, it is judged for that crafter's pawn alone.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ResearchEntryTooltipWindowContents : UIWindowContents {

	public ResearchEntry entry { get; private set; }

	public void SetResearchEntry(ResearchEntry entry) {
		this.entry = entry;
	}

	public Character crafter { get; private set; }

	public void SetCrafter(Character crafter) {
		this.crafter = crafter;
	}

	/// <summary>
	/// Only InstanceTooltip sets this. Contents created any other way keep false and use the larger
	/// header size.
	/// </summary>
	public bool tooltip { get; private set; }

	protected override void Start() {
		base.Start();

		Manager<UIManager>.Instance.AddLabel(window, entry.name).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetFontStyle(FontStyles.Bold)
			.SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

		Manager<UIManager>.Instance.AddLabel(window, entry.description).SizeHeightToContent().SizeWidthToContent();

		bool skillLocked = false;

		if(crafter == null) {
			if(Manager<KingdomManager>.Instance.playerKingdom != null && !entry.AvailableFor(Manager<KingdomManager>.Instance.playerKingdom)) {
				Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);

				Manager<UIManager>.Instance.AddLabel(window, "Locked").SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(FontStyles.Bold)
					.SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

				// skillLocked becomes true if any non-prisoner character assigned to Crafting
				// meets the skill level but lacks the prerequisite. In that case the prerequisite
				// is named; otherwise the skill requirement is shown.
				foreach(Character character in Manager<FactionManager>.Instance.playerFaction.characters) {
					if(!character.IsAssignedTo("Crafting"))
						continue;

					if(character.pawn.title.type == PawnTitleType.Prisoner)
						continue;

					if(character.GetMaxModifiedAttributeLevel(entry.skill) < entry.requiredSkill)
						continue;

					if(character.pawn.ResearchUnlocked(entry.prerequisite))
						continue;

					skillLocked = true;
				}

				if(!skillLocked)
					Manager<UIManager>.Instance.AddLabel(window, "Requires: " + entry.skill + " " + entry.requiredSkill).SizeWidthToContent();
				else
					Manager<UIManager>.Instance.AddLabel(window, "Requires: " + entry.prerequisite.name).SizeWidthToContent();
			}
		} else if((entry.prerequisite != null && !crafter.pawn.ResearchUnlocked(entry.prerequisite)) || !entry.AvailableFor(crafter.pawn)) {
			// Entered when the crafter lacks a set prerequisite or the entry is unavailable to the
			// crafter's pawn.
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);

			Manager<UIManager>.Instance.AddLabel(window, "Locked").SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontStyle(FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

			// A missing prerequisite is reported only once the skill suffices. With requiredSkill
			// 5, a level of 6 and no prerequisite shows the prerequisite's name, while a level of
			// 3 shows the skill and 5.
			if(crafter.GetMaxModifiedAttributeLevel(entry.skill) >= entry.requiredSkill) {
				if(!crafter.pawn.ResearchUnlocked(entry.prerequisite))
					skillLocked = true;
			}

			if(!skillLocked)
				Manager<UIManager>.Instance.AddLabel(window, "Requires: " + entry.skill + " " + entry.requiredSkill).SizeWidthToContent();
			else
				Manager<UIManager>.Instance.AddLabel(window, "Requires: " + entry.prerequisite.name).SizeWidthToContent();
		}

		if(entry.itemFilter != null) {
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(8);

			Manager<UIManager>.Instance.AddLabel(window, "Ingredients").SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold)
				.SetFontSize(tooltip ? 16 : 18).SizeHeightToContent().SizeWidthToContent();

			Manager<UIManager>.Instance.AddLabel(window, entry.itemCount + " " + entry.itemFilter);
		}
	}

	/// <summary>
	/// A null entry leaves the popup without these contents.
	/// </summary>
	public static void InstanceTooltip(UIWindowBehavior popup, ResearchEntry entry, Character crafter = null) {
		if(entry == null)
			return;

		ResearchEntryTooltipWindowContents contents = popup.InstanceContents<ResearchEntryTooltipWindowContents>();
		contents.SetResearchEntry(entry);
		contents.SetCrafter(crafter);
		contents.tooltip = true;
	}
}

/*
 * Explains a character's stat: its final value, its raw base value, then each additive modifier
 * and each multiplier, largest first. InstanceTooltip must supply the character, stat name and
 * display name before Start runs; the display name falls back to the stat name.
 */
using TMPro;

public class StatTooltipWindowContents : UIWindowContents {

	public Character character { get; private set; }
	public string statName { get; private set; }
	public string displayName { get; private set; }

	protected override void Start() {
		base.Start();

		Manager<UIManager>.Instance.AddLabel(window, displayName + ": " + character.stats.GetStatValue(statName))
			.SetFontStyle(FontStyles.Bold).SizeWidthToContent();

		Manager<UIManager>.Instance.AddLabel(window, "Base: " + character.stats.GetStatRawValue(statName)).SizeWidthToContent();

		Stat stat = character.stats.GetStat(statName);

		if(stat.modifiers != null && stat.modifiers.Count > 0) {
			// Sorting reorders the stat's own modifier list in place. Modifiers above zero are
			// colored good, and zero or negative ones bad.
			stat.modifiers.Sort((StatModifier a, StatModifier b) => b.modifier.CompareTo(a.modifier));

			foreach(var modifier in stat.modifiers)
				Manager<UIManager>.Instance.AddLabel(window, modifier.ToString()).SetFontColor(modifier.modifier > 0 ?
					ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
		}

		if(stat.multipliers != null && stat.multipliers.Count > 0) {
			// Multipliers above 1 are colored good; those at 1 or below are colored bad.
			stat.multipliers.Sort((StatMultiplier a, StatMultiplier b) => b.multiplier.CompareTo(a.multiplier));

			foreach(var multiplier in stat.multipliers)
				Manager<UIManager>.Instance.AddLabel(window, multiplier.ToString()).SetFontColor(multiplier.multiplier > 1 ? 
					ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
		}
	}

	public static void InstanceTooltip(UIWindowBehavior popup, Character character, string statName, string displayName = null) {
		// A null character adds no contents.
		if(character == null)
			return;

		StatTooltipWindowContents contents = popup.InstanceContents<StatTooltipWindowContents>();
		contents.character = character;
		contents.statName = statName;
		contents.displayName = displayName != null ? displayName : statName;
	}
}

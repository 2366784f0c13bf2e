/// <summary>
/// Builds a tooltip for one attribute of a character. It shows a bold header with the level and
/// potential, the raw base value and the potential text. It then lists the stat's modifiers and
/// multipliers, each sorted from largest to smallest and colored good or bad. InstanceTooltip
/// creates the contents on the popup only when a character is given, and sets the character and
/// attribute that Start later reads.
/// </summary>
public class AttributeTooltipWindowContents : UIWindowContents
{
	public Character character { get; private set; }

	public string attribute { get; private set; }

	protected override void Start()
	{
		base.Start();
		// The header joins the attribute name with the character's combined level-and-potential
		// text, for example "Strength: " followed by that text.
		Manager<UIManager>.Instance.AddLabel(window, attribute + ": " + character.GetAttributeLevelAndPotential(attribute)).SetFontStyle(TMPro.FontStyles.Bold).SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(window, "Base: " + character.stats.GetStatRawValue(attribute)).SizeWidthToContent();
		Manager<UIManager>.Instance.AddLabel(window, "Potential: " + Character.AttributePotentialToString(character.GetAttributePotentialByName(attribute))).SizeWidthToContent();
		Stat stat = character.stats.GetStat(attribute);
		if (stat.modifiers != null && stat.modifiers.Count > 0)
		{
			// Sorts the stat's modifier list in place, largest first, so +5, -2, +1 is shown as
			// +5, +1, -2. Only a modifier above zero gets the good color; zero and negatives get
			// the bad color.
			stat.modifiers.Sort((StatModifier a, StatModifier b) => b.modifier.CompareTo(a.modifier));
			foreach (StatModifier item in stat.modifiers)
			{
				Manager<UIManager>.Instance.AddLabel(window, item.ToString()).SetFontColor((item.modifier > 0f) ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
			}
		}
		// With no multipliers the tooltip ends after the modifiers.
		if (stat.multipliers == null || stat.multipliers.Count <= 0)
		{
			return;
		}
		// Multipliers are also sorted largest first, but the good color needs a value above 1, so
		// a multiplier of exactly 1 shows in the bad color.
		stat.multipliers.Sort((StatMultiplier a, StatMultiplier b) => b.multiplier.CompareTo(a.multiplier));
		foreach (StatMultiplier item2 in stat.multipliers)
		{
			Manager<UIManager>.Instance.AddLabel(window, item2.ToString()).SetFontColor((item2.multiplier > 1f) ? ManagerBehavior.Instance.goodUIColor : ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
		}
	}

	public static void InstanceTooltip(UIWindowBehavior popup, Character character, string attribute)
	{
		if (character != null)
		{
			AttributeTooltipWindowContents attributeTooltipWindowContents = popup.InstanceContents<AttributeTooltipWindowContents>();
			attributeTooltipWindowContents.character = character;
			attributeTooltipWindowContents.attribute = attribute;
		}
	}
}

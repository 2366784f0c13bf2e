/*
 * Builds a health tooltip showing current over maximum health. While the character is alive and
 * health is changing, it also shows a per-hour rate, one row for each non-zero rate modifier, and
 * an estimate of the time until full health or death. Start lays out the fixed labels once and
 * calls Refresh. Update then calls Refresh every frame, so the text follows the live stats.
 * Modifier rows are created only when needed, reused on later refreshes and hidden when there are
 * more rows than modifiers. InstanceTooltip binds the character and does nothing when it is null.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterHealthTooltipWindowContents : UIWindowContents
{
	private Character character;

	private UILabelBehavior health;

	private UILabelBehavior perHourLabel;

	private UILabelBehavior perHour;

	private UILayoutBehavior detailLayout;

	private UILayoutBehavior resolutionLayout;

	private UILabelBehavior resolution;

	/// <summary>
	/// detailLabels and details are always added in pairs, so one index addresses the name label
	/// and the value label of the same row.
	/// </summary>
	private List<UILabelBehavior> detailLabels = new List<UILabelBehavior>();

	private List<UILabelBehavior> details = new List<UILabelBehavior>();

	protected override void Start()
	{
		base.Start();
		UILayoutBehavior uILayoutBehavior = Manager<UIManager>.Instance.AddHorizontalGroup(window);
		Manager<UIManager>.Instance.AddLabel(uILayoutBehavior, "Health:").SetFontSize(16f).SetFontStyle(TMPro.FontStyles.Bold)
			.SetWidth(100f)
			.SizeHeightToContent();
		health = (UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(uILayoutBehavior).SetFontSize(16f).SetFontStyle(TMPro.FontStyles.Bold)
			.SizeWidthToContent()
			.SizeHeightToContent();
		detailLayout = Manager<UIManager>.Instance.AddVerticalGroup(window);
		Manager<UIManager>.Instance.AddPadding(detailLayout).SetHeight(8f).SetWidth(1f);
		UILayoutBehavior uILayoutBehavior2 = Manager<UIManager>.Instance.AddHorizontalGroup(detailLayout);
		perHourLabel = (UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(uILayoutBehavior2, "Per Hour:").SetFontColor(ManagerBehavior.Instance.badUIColor)
			.SetFontSize(16f)
			.SetFontStyle(TMPro.FontStyles.Bold)
			.SetWidth(100f)
			.SizeHeightToContent();
		perHour = (UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(uILayoutBehavior2).SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontSize(16f)
			.SetFontStyle(TMPro.FontStyles.Bold)
			.SizeWidthToContent()
			.SizeHeightToContent();
		resolutionLayout = Manager<UIManager>.Instance.AddVerticalGroup(window);
		Manager<UIManager>.Instance.AddPadding(resolutionLayout).SetHeight(8f).SetWidth(1f);
		resolution = (UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(resolutionLayout).SetFontColor(ManagerBehavior.Instance.badUIColor).SetFontSize(16f)
			.SetFontStyle(TMPro.FontStyles.Bold)
			.SizeWidthToContent()
			.SizeHeightToContent();
		Refresh();
	}

	public override void Refresh()
	{
		base.Refresh();
		Stat stat = character.stats.GetStat("Health");
		Stat stat2 = character.stats.GetStat("MaxHealth");
		// The shown health adds the character's deltaHealthAccum to the stat value and is then
		// rounded up, so 12.2 shows as 13.
		float num = stat.GetValue() + character.deltaHealthAccum;
		health.SetText(OctoberMath.CeilToInt(num).ToString() + " / " + OctoberMath.CeilToInt(stat2.GetValue()).ToString());
		if (!character.dead)
		{
			Stat stat3 = character.stats.GetStat("HealthPerMinute");
			// Decides whether rate details are shown. A positive rate counts only while health is
			// below the maximum, any negative rate counts, and a rate of exactly zero never does.
			bool flag = false;
			if (stat3.GetValue() > 0f)
			{
				if (stat.GetValue() < stat2.GetValue())
				{
					flag = true;
				}
			}
			else
			{
				flag = stat3.GetValue() < 0f;
			}
			if (flag)
			{
				detailLayout.SetActive(true);
				resolutionLayout.SetActive(true);
				Color color = ManagerBehavior.Instance.GoodBadOrNeutralColor(stat3.GetValue());
				perHourLabel.SetFontColor(color);
				// The stat is a rate per minute, so multiplying by 60 gives the hourly figure. For
				// example, 0.5 becomes "+30.00", and the format writes an explicit sign.
				perHour.SetText((stat3.GetValue() * 60f).ToString("+0.00;-0.00;0.00")).SetFontColor(color);
				int num2 = 0;
				if (stat3.modifiers != null)
				{
					foreach (StatModifier modifier in stat3.modifiers)
					{
						// Modifiers of zero are skipped, so they neither get a row nor use up an
						// index.
						if (Mathf.Abs(modifier.modifier) <= 0f)
						{
							continue;
						}
						// A new row pair is added only when the index reaches the number of
						// existing rows, so the row count grows to the largest modifier count seen
						// so far.
						if (num2 >= details.Count)
						{
							UILayoutBehavior uILayoutBehavior = Manager<UIManager>.Instance.AddHorizontalGroup(detailLayout);
							detailLabels.Add((UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(uILayoutBehavior).SetWidth(100f));
							details.Add((UILabelBehavior)(object)Manager<UIManager>.Instance.AddLabel(uILayoutBehavior).SizeWidthToContent());
						}
						detailLabels[num2].SetActive(true);
						details[num2].SetActive(true);
						detailLabels[num2].SetText(modifier.name).SetFontColor(ManagerBehavior.Instance.GoodBadOrNeutralColor(modifier.modifier));
						details[num2].SetText((modifier.modifier * 60f).ToString("+0.00;-0.00;0.00")).SetFontColor(ManagerBehavior.Instance.GoodBadOrNeutralColor(modifier.modifier));
						num2++;
					}
				}
				// Hides rows left over from an earlier refresh that had more non-zero modifiers.
				while (num2 < details.Count)
				{
					detailLabels[num2].SetActive(false);
					details[num2].SetActive(false);
					num2++;
				}
				if (stat3.GetValue() > 0f)
				{
					// The time added is the health missing divided by the rate. For example, a
					// maximum of 100, a current value of 70 and a rate of 2 add 15 to the current
					// clock. Dividing by 1f leaves the value unchanged.
					resolution.SetText("Heals in " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + (stat2.GetValue() - num) / stat3.GetValue() / 1f)).SetFontColor(color);
				}
				else
				{
					// For a falling rate, the current health is divided by the size of the rate.
					// For example, 30 health at -3 adds 10 to the clock.
					resolution.SetText("Dies in " + Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + num / (0f - stat3.GetValue()) / 1f)).SetFontColor(color);
				}
			}
			else
			{
				detailLayout.SetActive(false);
				resolutionLayout.SetActive(false);
			}
		}
		else
		{
			// A dead character keeps only the resolution line visible, and it reads "Dead".
			detailLayout.SetActive(false);
			resolutionLayout.SetActive(true);
			resolution.SetText("Dead").SetFontColor(ManagerBehavior.Instance.badUIColor);
		}
	}

	protected override void Update()
	{
		base.Update();
		Refresh();
	}

	public static void InstanceTooltip(UIWindowBehavior popup, Character character)
	{
		if (character != null)
		{
			popup.InstanceContents<CharacterHealthTooltipWindowContents>().character = character;
		}
	}
}

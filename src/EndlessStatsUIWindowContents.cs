/*
 * Builds a stats panel for the current selection by merging the endless-monster moment stats of
 * every selected actor that supplies them. Awake lays out three summary rows and three scroll
 * lists, each with a fixed number of label slots. Refresh collects each provider's stats into the
 * static collections, sorts them, and tells each list how many entries it now holds. The lists
 * then call the Display and Blank methods for each visible slot, and those methods read the same
 * static collections. Refresh therefore has to run before a list draws meaningful rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class EndlessStatsUIWindowContents : UIWindowContents
{
	protected override void Awake()
	{
		base.Awake();
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
		Manager<UIManager>.Instance.AddLabel(this.window, "Stats", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SizeHeightToContent().SizeWidthToContent();
		// The label is kept as a field because Refresh later toggles the parent row of the "Opened
		// In" entry; the row's name column is 150 wide and its value column 50.
		this.openedInLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(Manager<UIManager>.Instance.AddLabeledRow(this.window, "Opened In", 150f), "", false).SetWidth(50f);
		this.wavesLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(Manager<UIManager>.Instance.AddLabeledRow(this.window, "Waves Survived", 150f), "", false).SetWidth(50f);
		this.propertyDamageLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(Manager<UIManager>.Instance.AddLabeledRow(this.window, "Property Damage", 150f), "", false).SetFontColor(ManagerBehavior.Instance.valueColor).SetWidth(50f);
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
		Manager<UIManager>.Instance.AddLabel(this.window, "Kills", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SizeHeightToContent().SizeWidthToContent();
		// The list shows two slots at a time; DisplayKillEntry fills slot disp with data entry,
		// and DisplayBlankKill clears a slot that has no entry.
		this.killsList = Manager<UIManager>.Instance.AddVerticalScrollList(this.window, 2, new UIVerticalScrollListEntryDisplayCallback(this.DisplayKillEntry), new UIVerticalScrollListBlankDisplayCallback(this.DisplayBlankKill), null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
		for (int i = 0; i < 2; i++)
		{
			// AddLabeledRow hands back the row's name label through the out parameter and AddLabel
			// supplies the value label, so index i of both arrays belongs to the same row.
			this.killsLabels[i] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(Manager<UIManager>.Instance.AddLabeledRow(this.killsList, "", out this.killsNameLabels[i], 150f), "", false).SetWidth(50f);
		}
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
		Manager<UIManager>.Instance.AddLabel(this.window, "Damage Dealt", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SizeHeightToContent().SizeWidthToContent();
		this.damageList = Manager<UIManager>.Instance.AddVerticalScrollList(this.window, 3, new UIVerticalScrollListEntryDisplayCallback(this.DisplayDamageEntry), new UIVerticalScrollListBlankDisplayCallback(this.DisplayBlankDamage), null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
		for (int j = 0; j < 3; j++)
		{
			this.damageLabels[j] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(Manager<UIManager>.Instance.AddLabeledRow(this.damageList, "", out this.damageNameLabels[j], 150f), "", false).SetWidth(50f);
		}
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
		Manager<UIManager>.Instance.AddLabel(this.window, "Losses", false).SetFontColor(ManagerBehavior.Instance.headerTextColor).SetFontStyle(FontStyles.Bold).SetFontSize(16f).SizeHeightToContent().SizeWidthToContent();
		this.lossesList = Manager<UIManager>.Instance.AddVerticalScrollList(this.window, 3, new UIVerticalScrollListEntryDisplayCallback(this.DisplayLossEntry), new UIVerticalScrollListBlankDisplayCallback(this.DisplayBlankLoss), null, true, UIVerticalScrollList.Direction.TopToBottom, 1);
		for (int k = 0; k < 3; k++)
		{
			// Loss slots are single 200-wide labels with no value column, because a loss shows
			// only a character name.
			this.lossesLabels[k] = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.lossesList, "", false).SetWidth(200f);
		}
		Manager<UIManager>.Instance.AddPadding(this.window).SetHeight(8f);
	}

	private void DisplayKillEntry(int disp, int entry)
	{
		// Kills are not sorted in Refresh, so entries follow the dictionary's own enumeration
		// order, and ElementAt walks the keys from the start on each call.
		CharacterType characterType = EndlessStatsUIWindowContents.kills.Keys.ElementAt(entry);
		// The name label's parent is the whole row, so activating it undoes the row hiding done by
		// DisplayBlankKill.
		this.killsNameLabels[disp].transform.parent.gameObject.SetActive(true);
		this.killsNameLabels[disp].SetText(characterType.plural);
		this.killsLabels[disp].SetText(EndlessStatsUIWindowContents.kills[characterType].ToString());
	}

	private void DisplayBlankKill(int disp)
	{
		this.killsNameLabels[disp].transform.parent.gameObject.SetActive(false);
		this.killsNameLabels[disp].SetText("");
		this.killsLabels[disp].SetText("");
	}

	private void DisplayDamageEntry(int disp, int entry)
	{
		// damagers holds the damage keys in the order Refresh sorted them, so entry indexes that
		// order while the amount is read from the dictionary; a total of 29.6 shows as 30.
		Character character = EndlessStatsUIWindowContents.damagers[entry];
		this.damageNameLabels[disp].transform.parent.gameObject.SetActive(true);
		this.damageNameLabels[disp].SetText(character.GetName()).SetFontColor(CharacterBehavior.GetCharacterColor(character, false));
		this.damageLabels[disp].SetText(Mathf.RoundToInt(EndlessStatsUIWindowContents.damage[character]).ToString());
	}

	private void DisplayBlankDamage(int disp)
	{
		this.damageNameLabels[disp].transform.parent.gameObject.SetActive(false);
		this.damageNameLabels[disp].SetText("");
		this.damageLabels[disp].SetText("");
	}

	private void DisplayLossEntry(int disp, int entry)
	{
		Character character = EndlessStatsUIWindowContents.losses[entry];
		// SetActive(true) reverses the hiding done by DisplayBlankLoss, and the name takes the
		// character's colour.
		this.lossesLabels[disp].SetText(character.GetName()).SetFontColor(CharacterBehavior.GetCharacterColor(character, false)).SetActive(true);
	}

	private void DisplayBlankLoss(int disp)
	{
		this.lossesLabels[disp].SetText("").SetActive(false);
	}

	public override void Refresh()
	{
		base.Refresh();
		// num counts providers that returned stats, num2 sums waves survived, and num3 sums
		// property damage.
		int num = 0;
		int num2 = 0;
		float num3 = 0f;
		// The collections are static and shared by every instance, so they are emptied before each
		// rebuild.
		EndlessStatsUIWindowContents.damagers.Clear();
		EndlessStatsUIWindowContents.kills.Clear();
		EndlessStatsUIWindowContents.damage.Clear();
		EndlessStatsUIWindowContents.losses.Clear();
		EndlessMonsterMomentStats endlessMonsterMomentStats = null;
		foreach (ActorBehavior behavior in Manager<SelectionManager>.Instance.selected)
		{
			IEndlessMonsterMomentStatsProvider endlessMonsterMomentStatsProvider = null;
			// A provider is either the actor itself or, for an ItemActor, the item it holds; any
			// other actor adds nothing.
			if (behavior.actor is IEndlessMonsterMomentStatsProvider)
			{
				endlessMonsterMomentStatsProvider = behavior.actor as IEndlessMonsterMomentStatsProvider;
			}
			else
			{
				ItemActor itemActor;
				if ((itemActor = (behavior.actor as ItemActor)) != null)
				{
					IEndlessMonsterMomentStatsProvider endlessMonsterMomentStatsProvider3;
					if ((endlessMonsterMomentStatsProvider3 = (itemActor.item as IEndlessMonsterMomentStatsProvider)) != null)
					{
						endlessMonsterMomentStatsProvider = endlessMonsterMomentStatsProvider3;
					}
				}
			}
			if (endlessMonsterMomentStatsProvider != null)
			{
				EndlessMonsterMomentStats stats;
				// A provider whose GetStats returns null is neither counted nor merged.
				if ((stats = endlessMonsterMomentStatsProvider.GetStats()) != null)
				{
					num++;
					if (num == 1)
					{
						// Only the first provider's stats are kept, and only its year opened is
						// read later.
						endlessMonsterMomentStats = stats;
					}
					num2 += stats.wavesSurvived;
					num3 += stats.propertyDamage;
					foreach (KeyValuePair<CharacterType, int> keyValuePair in stats.kills)
					{
						int num4;
						// TryGetValue leaves num4 at 0 for a type not seen yet, so counts add up
						// across providers: 3 kills and then 2 kills of one type become 5.
						EndlessStatsUIWindowContents.kills.TryGetValue(keyValuePair.Key, out num4);
						num4 += keyValuePair.Value;
						EndlessStatsUIWindowContents.kills[keyValuePair.Key] = num4;
					}
					foreach (KeyValuePair<Character, float> keyValuePair2 in stats.damageDealt)
					{
						float num5;
						EndlessStatsUIWindowContents.damage.TryGetValue(keyValuePair2.Key, out num5);
						num5 += keyValuePair2.Value;
						EndlessStatsUIWindowContents.damage[keyValuePair2.Key] = num5;
					}
					// Losses are appended without a duplicate check, so a character listed by two
					// providers appears twice.
					foreach (Character item in stats.losses)
					{
						EndlessStatsUIWindowContents.losses.Add(item);
					}
				}
			}
		}
		// The summary labels are written only when at least one provider returned stats.
		if (num > 0)
		{
			// The year row is shown only when exactly one provider contributed; its text is still
			// set from the first provider's stats.
			this.openedInLabel.transform.parent.gameObject.SetActive(num == 1);
			this.openedInLabel.SetText(endlessMonsterMomentStats.yearOpened.ToString());
			this.wavesLabel.SetText(num2.ToString());
			// Property damage is rounded and suffixed with "c": 12.6 and 3.1 sum to 15.7, which
			// shows as "16c".
			this.propertyDamageLabel.SetText(Mathf.RoundToInt(num3).ToString() + "c");
		}
		// Sorted by GetLossAmbition in descending order, so higher ambition comes first.
		EndlessStatsUIWindowContents.losses.Sort((Character a, Character b) => EndlessStatsUIWindowContents.GetLossAmbition(b).CompareTo(EndlessStatsUIWindowContents.GetLossAmbition(a)));
		EndlessStatsUIWindowContents.damagers.AddRange(EndlessStatsUIWindowContents.damage.Keys);
		// Sorted by summed damage in descending order, so {A: 12, B: 30} becomes [B, A].
		EndlessStatsUIWindowContents.damagers.Sort((Character a, Character b) => EndlessStatsUIWindowContents.damage[b].CompareTo(EndlessStatsUIWindowContents.damage[a]));
		// Passing each count lets a list decide which slots receive entries and which receive the
		// blank callback.
		this.killsList.Refresh(EndlessStatsUIWindowContents.kills.Count);
		this.damageList.Refresh(EndlessStatsUIWindowContents.damage.Count);
		this.lossesList.Refresh(EndlessStatsUIWindowContents.losses.Count);
	}

	internal static int GetLossAmbition(Character character)
	{
		// For characters of genus 0 the pawn's ambition is not read; -1 sorts them after any pawn
		// whose ambition is 0 or more.
		if (character.type.genus == 0)
		{
			return -1;
		}
		return character.pawn.GetAmbition();
	}

	/// <summary>
	/// These counts match the slot counts passed in Awake and the sizes of the label arrays below.
	/// </summary>
	private const int KillEntries = 2;

	private const int DamageEntries = 3;

	private const int LossEntries = 3;

	private UILabelBehavior openedInLabel;

	private UILabelBehavior wavesLabel;

	private UILabelBehavior propertyDamageLabel;

	private UILabelBehavior[] killsNameLabels = new UILabelBehavior[2];

	private UILabelBehavior[] killsLabels = new UILabelBehavior[2];

	private UIVerticalScrollList killsList;

	private UILabelBehavior[] damageNameLabels = new UILabelBehavior[3];

	private UILabelBehavior[] damageLabels = new UILabelBehavior[3];

	private UIVerticalScrollList damageList;

	private UILabelBehavior[] lossesLabels = new UILabelBehavior[3];

	private UIVerticalScrollList lossesList;

	/// <summary>
	/// damagers is rebuilt in Refresh from the keys of damage, sorted so that the largest damage
	/// comes first.
	/// </summary>
	private static List<Character> damagers = new List<Character>();

	private static Dictionary<CharacterType, int> kills = new Dictionary<CharacterType, int>();

	private static Dictionary<Character, float> damage = new Dictionary<Character, float>();

	private static List<Character> losses = new List<Character>();
}

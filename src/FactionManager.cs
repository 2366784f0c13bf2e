/*
 * Holds the faction list, the player faction, the active battles and the trade screen window.
 * Battles add themselves on creation and remove themselves on Retire. The battle queries ask each
 * active battle which side a faction or character is on, and count two parties as fighting when
 * both are found on different sides. Each tick retires stale battles, refreshes the player
 * faction's item counts and empties the average attribute cache.
 */
using System.Collections.Generic;
using UnityEngine;

public struct AverageYield
{
	public string attribute { get; private set; }

	public float difficulty { get; private set; }

	public AverageYield(string attribute, float difficulty)
	{
		this.attribute = attribute;
		this.difficulty = difficulty;
	}
}

public class FactionManager : Manager<FactionManager>
{
	public Faction playerFaction { get; private set; }

	private List<Faction> factions = new List<Faction>();

	[field: OctSaveIgnoreField]
	public UIWindowBehavior tradeScreen { get; private set; }

	public List<Battle> activeBattles = new List<Battle>();

	/// <summary>
	/// Filled lazily by GetAverageAttribute and cleared at the end of every Tick, so each value is
	/// computed at most once per tick.
	/// </summary>
	[OctSaveIgnoreField]
	private Dictionary<string, float> averageAttributes = new Dictionary<string, float>();

	public void AddFaction(Faction faction)
	{
		factions.Add(faction);
	}

	public void RemoveFaction(Faction faction)
	{
		factions.Remove(faction);
	}

	public void AddActiveBattle(Battle battle)
	{
		activeBattles.Add(battle);
	}

	public void RemoveActiveBattle(Battle battle)
	{
		activeBattles.Remove(battle);
	}

	public void SetPlayerFaction(Faction faction)
	{
		playerFaction = faction;
	}

	public bool IsPlayerFaction(Faction faction)
	{
		return playerFaction != null && faction == playerFaction;
	}

	private void ClearTradeScreen()
	{
		tradeScreen = null;
	}
	
	/// <summary>
	/// Averages the maximum modified level of the attribute over player faction members that have
	/// at least one job using it, counting each member once; levels 10 and 14 give 12. The result
	/// is zero when nobody qualifies, and it is cached either way.
	/// </summary>
	public float GetAverageAttribute(string attribute)
	{
		float value;
		if (averageAttributes.TryGetValue(attribute, out value))
		{
			return value;
		}
		float num = 0f;
		float num2 = 0f;
		if (Manager<FactionManager>.Instance.playerFaction != null)
		{
			foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters)
			{
				if (character.commands != null)
				{
					foreach (Job job in character.commands.jobs)
					{
						if (job.relevantAttribute == attribute)
						{
							num += (float)character.GetMaxModifiedAttributeLevel(attribute);
							num2 += 1f;
							break;
						}
					}
				}
			}
		}
		value = 0f;
		if (num2 > 0f)
		{
			value = num / num2;
		}
		averageAttributes.Add(attribute, value);
		return value;
	}

	/// <summary>
	/// Scales the average level by 1/20 before rolling, so an average of 12 passes 0.6.
	/// </summary>
	public float GetAverageYield(string attribute, float difficulty = 0.75f)
	{
		return Character.AverageRoll(GetAverageAttribute(attribute) / 20f, difficulty);
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();
		// Activating any tool closes the trade screen.
		Manager<ToolsManager>.Instance.AddOnToolActivated(HideTradeScreen);
	}

	public override void ResetGame()
	{
		activeBattles.Clear();
		playerFaction = null;
		// Counts down because each faction's Destroyed hook removes it from factions.
		for (int num = factions.Count - 1; num >= 0; num--)
		{
			factions[num].Destroy();
		}
		base.ResetGame();
	}

	public void ShowTradeScreen()
	{
		if (tradeScreen == null)
		{
			Manager<ToolsManager>.Instance.DeactivateAll();
			UIWindowScene uIWindowScene = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
			tradeScreen = uIWindowScene.window;
			// Closing the window clears the reference, so the next call can open a new one.
			tradeScreen.onClose += ClearTradeScreen;
			UITradeScreenWindowContents uITradeScreenWindowContents = tradeScreen.InstanceContents<UITradeScreenWindowContents>();
		}
	}

	public void HideTradeScreen()
	{
		if (tradeScreen != null)
		{
			tradeScreen.Close();
		}
	}

	public bool IsPlayerEnemy(Faction faction)
	{
		if (playerFaction != null)
		{
			if (Manager<FactionManager>.Instance.IsInBattleWith(playerFaction, faction))
			{
				return true;
			}
			if (playerFaction != null && playerFaction.kingdom != null && faction.kingdom != null && playerFaction.kingdom.AtWar(faction.kingdom))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True only when both factions are in the same active battle on different sides; a faction is
	/// never in battle with itself.
	/// </summary>
	public bool IsInBattleWith(Faction faction1, Faction faction2)
	{
		if (faction1 != faction2)
		{
			foreach (Battle activeBattle in activeBattles)
			{
				int num = activeBattle.Side(faction1);
				if (num != -1)
				{
					int num2 = activeBattle.Side(faction2);
					if (num2 != -1 && num2 != num)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// A character never counts as fighting its own faction.
	/// </summary>
	public bool IsInBattleWith(Character character, Faction faction, bool includePrisoners = false)
	{
		if (character == null)
		{
			return false;
		}
		if (faction == null)
		{
			return false;
		}
		if (faction == character.faction)
		{
			return false;
		}
		foreach (Battle activeBattle in activeBattles)
		{
			int num = activeBattle.Side(faction);
			if (num != -1)
			{
				int num2 = activeBattle.Side(character);
				if (num2 != -1 && num2 != num)
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool IsInBattle(Character character)
	{
		if (character == null)
		{
			return false;
		}
		foreach (Battle activeBattle in activeBattles)
		{
			if (activeBattle.Side(character) != -1)
			{
				return true;
			}
		}
		return false;
	}

	public bool IsInBattleWith(Character character1, Character character2, bool includePrisoners = false)
	{
		if (character1 == null)
		{
			return false;
		}
		if (character2 == null)
		{
			return false;
		}
		if (character1 == character2)
		{
			return false;
		}
		foreach (Battle activeBattle in activeBattles)
		{
			int num = activeBattle.Side(character1);
			if (num != -1)
			{
				int num2 = activeBattle.Side(character2);
				if (num2 != -1 && num2 != num)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Refreshes the first active battle that contains both sides, replacing its raid only when a
	/// new one is given. Otherwise it starts a new battle, which registers itself.
	/// </summary>
	public void InBattleWith(BattleSide side1, BattleSide side2, RaidInformation raid = null)
	{
		if (side1 != side2)
		{
			foreach (Battle activeBattle in Manager<FactionManager>.Instance.activeBattles)
			{
				if (activeBattle.Side(side1) != -1 && activeBattle.Side(side2) != -1)
				{
					if (raid != null)
					{
						activeBattle.SetRaid(raid);
					}
					activeBattle.Continue();
					return;
				}
			}
			new Battle(side1, side2).SetRaid(raid);
		}
	}

	public RaidInformation GetRaid(BattleSide side1, BattleSide side2)
	{
		if (side1 != side2)
		{
			foreach (Battle activeBattle in Manager<FactionManager>.Instance.activeBattles)
			{
				if (activeBattle.Side(side1) != -1 && activeBattle.Side(side2) != -1)
				{
					return activeBattle.raid;
				}
			}
		}
		return null;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Counts down because Battle.Tick can retire a battle, which removes it from
		// activeBattles.
		for (int num = activeBattles.Count - 1; num >= 0; num--)
		{
			activeBattles[num].Tick(dt);
		}
		if (playerFaction != null)
		{
			playerFaction.UpdateItemCounts();
		}
		averageAttributes.Clear();
	}
}

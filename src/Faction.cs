/*
 * Represents a group of characters owned by a kingdom or a party. It holds the members, the
 * belongings, and the filter-keyed rules that decide what members may use, cook and sell, and at
 * what markup. The kingdom and party constructors register the faction with FactionManager, and
 * Destroyed unregisters it. Most bookkeeping in AddCharacter and RemoveCharacter applies only to
 * the player faction, and UpdateItemCounts fills the count cache only for that faction, so count
 * queries on other factions return zero. PostLoad converts older per-type save fields into the
 * rule dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Faction : Actor
{
	/// <summary>
	/// Key for titleItemRules that pairs a title with a filter. As a struct it compares by both
	/// fields, so a separately built key with the same title and filter finds the same entry.
	/// </summary>
	public struct TitleItemFilter
	{
		public PawnTitleType title;

		public IItemFilter filter;

		public TitleItemFilter(PawnTitleType title, IItemFilter filter)
		{
			this.title = title;
			this.filter = filter;
		}
	}

	/// <summary>
	/// Rebuilt by UpdateItemCounts, which FactionManager calls each tick for the player faction. It
	/// is not saved and stays null until first built.
	/// </summary>
	[OctSaveIgnoreField]
	private Dictionary<IItemType, ItemCount> itemCounts;

	/// <summary>
	/// Older per-type save fields, kept so PostLoad can convert them before setting them to null.
	/// </summary>
	[OctSaveDeprecatedField]
	public Dictionary<IItemType, float> itemTypeMarkup;
	[OctSaveDeprecatedField]
	public Dictionary<PawnTitleType, HashSet<IItemType>> titleDenied;
	[OctSaveDeprecatedField]
	public HashSet<IItemType> cookingDenied;
	[OctSaveDeprecatedField]
	public HashSet<IItemType> forSale;

	public BelongingsFacet belongings;

	public Dictionary<IItemFilter, float> itemMarkup { get; private set; }
	public Dictionary<IItemFilter, Rules> itemRules { get; private set; }
	public Dictionary<TitleItemFilter, Rules> titleItemRules { get; private set; }
	public Dictionary<IItemFilter, Rules> cookItemRules { get; private set; }
	public Dictionary<IItemFilter, Rules> sellItemRules { get; private set; }

	public Kingdom kingdom { get; private set; }
	public Party party { get; private set; }
	public List<Character> characters { get; private set; } = new List<Character>();

	/// <summary>
	/// Load path: unlike the other constructors, it neither registers with FactionManager nor
	/// creates belongings.
	/// </summary>
	public Faction(OctSaveInitializer initializer) : base(initializer)
	{
		
	}

	public Faction(Kingdom kingdom)
	{
		this.kingdom = kingdom;
		Manager<FactionManager>.Instance.AddFaction(this);
		belongings = new BelongingsFacet(this);
	}

	public Faction(Party party)
	{
		this.party = party;
		Manager<FactionManager>.Instance.AddFaction(this);
		belongings = new BelongingsFacet(this);
	}

	/// <summary>
	/// Walks backwards so the loop stays correct if SetFaction removes the character from
	/// characters.
	/// </summary>
	public void Disband()
	{
		for (int num = characters.Count - 1; num >= 0; num--)
		{
			characters[num].SetFaction(null);
		}
	}

	/// <summary>
	/// Clears the title, cook and sell rules, then lets every stacked food item type reapply its
	/// own default permissions. itemRules and itemMarkup are left untouched.
	/// </summary>
	public void SetDefaultFoodPermissions()
	{
		titleItemRules = null;
		cookItemRules = null;
		sellItemRules = null;
		foreach (IItemType type in Manager<ItemManager>.Instance.types)
		{
			StackedFoodItemType stackedFoodItemType;
			if ((stackedFoodItemType = type.definition as StackedFoodItemType) != null)
			{
				stackedFoodItemType.SetDefaultPermissions(type);
			}
		}
	}

	/// <summary>
	/// Applies only for the player faction and only to humanoids. It adds default item bans, sets
	/// up controlled instincts and a live portrait for on-map characters, and sets restraint and
	/// the escape instinct from the pawn title.
	/// </summary>
	public void AddCharacter(Character character)
	{
		characters.Add(character);
		if (this == Manager<FactionManager>.Instance.playerFaction)
		{
			CharacterJoinedHistoryEvent characterJoinedHistoryEvent = new CharacterJoinedHistoryEvent(character, kingdom);
			if (character.type.genus == CharacterType.Genus.Humanoid)
			{
				foreach (IItemType type in Manager<ItemManager>.Instance.types)
				{
					if (type.definition.disallowByDefault)
					{
						character.AddDisallowedItemType(type.definition);
					}
				}
				if (!character.offMap)
				{
					new ControlledInstinct().SetInstincts(character.instincts);
					character.Observed();
					character.portrait.SetLive(character.WantsPortrait());
				}
				// Non-prisoners trigger job and research refreshes and get a job-assignment want,
				// and they are unrestrained when their title ranks at Serf or above. Prisoners are
				// restrained.
				if (character.pawn.title.type != PawnTitleType.Prisoner)
				{
					if (character.pawn.title.type >= PawnTitleType.Serf)
					{
						character.SetRestrained(false);
					}
					Manager<CommandManager>.Instance.AutoAssignJobsDirty();
					
					Manager<ResearchManager>.Instance.ResearchDirty();
					new JobAssignmentCharacterWant(Manager<WantsManager>.Instance.GetWantType("Job"), character.wants);
				}
				else
				{
					character.SetRestrained(true);
				}
				if (character.wants.offMapPrestige != null)
				{
					character.wants.ClearOffMapPrestige();
				}
				if (character.instincts != null)
				{
					EscapeInstinct instinctOfType = character.instincts.GetInstinctOfType<EscapeInstinct>();
					// Titles ranking below Serf get an escape instinct if they lack one, and Serf
					// or above lose any they have.
					if (character.pawn.title.type < PawnTitleType.Serf)
					{
						if (instinctOfType == null)
						{
							instinctOfType = new EscapeInstinct();
							instinctOfType.SetInstincts(character.instincts);
						}
					}
					else if (instinctOfType != null)
					{
						instinctOfType.Destroy();
					}
				}
			}
		}
	}

	/// <summary>
	/// For the player faction, undoes the state AddCharacter set: the desertion warning, banked
	/// levels, item bans, restraint, enlistment, the current command, the escape instinct and the
	/// live portrait. It then marks auto job assignment dirty.
	/// </summary>
	public void RemoveCharacter(Character character)
	{
		characters.Remove(character);
		if (this == Manager<FactionManager>.Instance.playerFaction)
		{
			if (character.desertionWarning != null)
			{
				character.ClearDesertionWarning();
			}
			character.ApplyBankedLevels();
			character.ClearDisallowedItemTypes();
			CharacterLeftHistoryEvent characterLeftHistoryEvent = new CharacterLeftHistoryEvent(character, kingdom);
			character.SetRestrained(false);
			character.SetEnlisted(false);
			if (character.commands != null && character.commands.command != null)
			{
				character.commands.command.Blocked();
			}
			if (character.instincts != null)
			{
				EscapeInstinct instinctOfType = character.instincts.GetInstinctOfType<EscapeInstinct>();
				if (instinctOfType != null)
				{
					instinctOfType.Destroy();
				}
			}
			if (character.portrait != null)
			{
				character.portrait.SetLive(false);
			}
			Manager<CommandManager>.Instance.AutoAssignJobsDirty();
		}
	}

	/// <summary>
	/// Returns zero when counts were never built or the type was not counted.
	/// </summary>
	public int GetTotalItemCount(IItemType type)
	{
		ItemCount value;
		if (itemCounts != null && itemCounts.TryGetValue(type, out value))
		{
			return value.total;
		}
		return 0;
	}

	/// <summary>
	/// Sums totals over every counted type the filter includes; a null filter gives zero.
	/// </summary>
	public int GetTotalItemCountByFilter(IItemFilter filter)
	{
		if (filter == null)
		{
			return 0;
		}
		int result = 0;
		if (itemCounts != null)
		{
			foreach (KeyValuePair<IItemType, ItemCount> itemCount in itemCounts)
			{
				if (filter.Includes(itemCount.Key))
				{
					result += itemCount.Value.total;
				}
			}
		}
		return result;
	}

	public int GetAvailableItemCount(IItemType type)
	{
		ItemCount value;
		if (itemCounts != null && itemCounts.TryGetValue(type, out value))
		{
			return itemCounts[type].available;
		}
		return 0;
	}

	/// <summary>
	/// Same as the total sum but over available counts, which leave out items that are reserved,
	/// attached, or not inside an actor.
	/// </summary>
	public int GetAvailableItemCountByFilter(IItemFilter filter)
	{
		if (filter == null)
		{
			return 0;
		}
		int result = 0;
		if (itemCounts != null)
		{
			foreach (KeyValuePair<IItemType, ItemCount> itemCount in itemCounts)
			{
				if (filter.Includes(itemCount.Key))
				{
					result += itemCount.Value.available;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the first counted type the filter includes, in dictionary order, whether or not any
	/// of it is available.
	/// </summary>
	public IItemType GetAvailableItemTypeByFilter(IItemFilter filter)
	{
		if (filter == null)
		{
			return null;
		}
		if (itemCounts != null)
		{
			foreach (KeyValuePair<IItemType, ItemCount> itemCount in itemCounts)
			{
				if (filter.Includes(itemCount.Key))
				{
					return itemCount.Key;
				}
			}
		}
		return null;
	}

	public override string GetName()
	{
		if (kingdom != null)
		{
			return kingdom.GetName();
		}
		return party.name;
	}

	/// <summary>
	/// Migrates deprecated save fields: each collection that is present becomes entries in the new
	/// rule dictionaries and is then nulled so it is not converted again.
	/// </summary>
	public override void PostLoad()
	{
		base.PostLoad();
		// A player faction with no item rules at all gets default food permissions.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(this) && itemRules == null)
		{
			SetDefaultFoodPermissions();
		}
		// The flag makes SetDefaultFoodPermissions run at most once more, before the first
		// converted rule is written. That call clears the title, cook and sell dictionaries, so
		// running it later would wipe converted entries.
		bool flag = false;
		if (itemTypeMarkup != null)
		{
			if (!flag)
			{
				SetDefaultFoodPermissions();
				flag = true;
			}
			foreach (KeyValuePair<IItemType, float> item in itemTypeMarkup)
			{
				SetItemMarkup(item.Key, item.Value);
			}
			itemTypeMarkup = null;
		}
		if (titleDenied != null)
		{
			if (!flag)
			{
				SetDefaultFoodPermissions();
				flag = true;
			}
			foreach (KeyValuePair<PawnTitleType, HashSet<IItemType>> item2 in titleDenied)
			{
				foreach (IItemType item3 in item2.Value)
				{
					// Each denied type becomes an exact-type title rule, built from the current
					// rule for that title and type with its allowed flag cleared.
					Rules titleItemRules = GetTitleItemRules(item2.Key, item3);
					titleItemRules.allowed = false;
					SetTitleItemRules(item2.Key, item3, titleItemRules);
				}
			}
			titleDenied = null;
		}
		if (cookingDenied != null)
		{
			if (!flag)
			{
				SetDefaultFoodPermissions();
				flag = true;
			}
			// Only cookable stacked food types get a disallowing cook rule; other entries are
			// dropped.
			foreach (IItemType item4 in cookingDenied)
			{
				StackedFoodItemType stackedFoodItemType;
				if ((stackedFoodItemType = item4.definition as StackedFoodItemType) != null && stackedFoodItemType.cookable)
				{
					Rules cookItemRules = GetCookItemRules(item4);
					cookItemRules.allowed = false;
					SetCookItemRules(item4, cookItemRules);
				}
			}
			cookingDenied = null;
		}
		if (forSale != null)
		{
			if (!flag)
			{
				SetDefaultFoodPermissions();
				flag = true;
			}
			// Every listed type becomes an allowed sell rule.
			foreach (IItemType item5 in forSale)
			{
				Rules sellItemRules = GetSellItemRules(item5);
				sellItemRules.allowed = true;
				SetSellItemRules(item5, sellItemRules);
			}
			forSale = null;
		}
	}

	/// <summary>
	/// Detaches all members before unregistering from FactionManager, walking backwards for the
	/// same reason as Disband.
	/// </summary>
	protected override void Destroyed()
	{
		for (int num = characters.Count  - 1; num >= 0; num--)
		{
			characters[num].SetFaction(null);
		}
		Manager<FactionManager>.Instance.RemoveFaction(this);
		base.Destroyed();
	}

	/// <summary>
	/// An item held in a character's inventory, or in an actor attached to a character, goes to
	/// that character.
	/// </summary>
	public Character ChoosePorter(Item forItem = null)
	{
		if (forItem != null)
		{
			if (forItem.inInventory != null)
			{
				Character character;
				if ((character = (forItem.inInventory.actor as Character)) != null)
				{
					return character;
				}
			}
			else if (forItem.inActor != null)
			{
				Character character2;
				if ((character2 = (forItem.inActor.attachedTo as Character)) != null)
				{
					return character2;
				}
			}
		}
		// Otherwise picks uniformly among on-map, living members that have an inventory, in one
		// pass. The n-th eligible member replaces the current choice with chance 1/n, so the first
		// is always taken and the third replaces it with chance 1/3. Returns null when no member
		// qualifies.
		Character result = null;
		float num = 0f;
		foreach (Character character3 in characters)
		{
			if (!character3.offMap && !character3.dead && character3.inventory != null)
			{
				num += 1f;
				if (UnityEngine.Random.value * num <= 1f)
				{
					result = character3;
				}
			}
		}
		return result;
	}
	
	/// <summary>
	/// Markup is stored per filter, and GetItemMarkup returns 1 for filters without an entry.
	/// </summary>
	public void SetItemMarkup(IItemFilter filter, float markup)
	{
		if (itemMarkup == null)
		{
			itemMarkup = new Dictionary<IItemFilter, float>();
		}
		itemMarkup[filter] = markup;
	}

	public void RemoveItemMarkup(IItemFilter filter)
	{
		if (itemMarkup != null)
		{
			itemMarkup.Remove(filter);
		}
	}

	public float GetItemMarkup(IItemFilter filter)
	{
		float value;
		if (itemMarkup != null && itemMarkup.TryGetValue(filter, out value))
		{
			return value;
		}
		return 1f;
	}

	public void SetItemRules(IItemFilter filter, Rules rules)
	{
		if (itemRules == null)
		{
			itemRules = new Dictionary<IItemFilter, Rules>();
		}
		itemRules[filter] = rules;
	}

	public Rules GetItemRules(IItemFilter filter)
	{
		Rules value;
		if (itemRules != null && itemRules.TryGetValue(filter, out value))
		{
			return value;
		}
		return Rules.Allowed;
	}

	/// <summary>
	/// Checks an entry keyed by the exact type first, then takes the first filter in dictionary
	/// enumeration order that includes the type. With no rules or no match, the type is allowed.
	/// The cook and sell checks search in the same order.
	/// </summary>
	public bool IsAllowed(IItemType type)
	{
		if (itemRules != null)
		{
			Rules value;
			if (itemRules.TryGetValue(type, out value))
			{
				return value.IsAllowed();
			}
			foreach (KeyValuePair<IItemFilter, Rules> itemRule in itemRules)
			{
				if (itemRule.Key.Includes(type))
				{
					Rules value2 = itemRule.Value;
					return value2.IsAllowed();
				}
			}
		}
		return true;
	}

	public void SetTitleItemRules(PawnTitleType title, IItemFilter filter, Rules rules)
	{
		if (titleItemRules == null)
		{
			titleItemRules = new Dictionary<TitleItemFilter, Rules>();
		}
		TitleItemFilter key = new TitleItemFilter(title, filter);
		titleItemRules[key] = rules;
	}

	public Rules GetTitleItemRules(PawnTitleType title, IItemFilter filter)
	{
		if (titleItemRules != null)
		{
			TitleItemFilter key = new TitleItemFilter(title, filter);
			Rules value;
			if (titleItemRules.TryGetValue(key, out value))
			{
				return value;
			}
		}
		return Rules.Allowed;
	}

	/// <summary>
	/// A type denied by the faction-wide rules is denied for every title. Otherwise title rules are
	/// searched by exact key first, then for the first entry with the same title whose filter
	/// includes the type.
	/// </summary>
	public bool IsAllowed(PawnTitleType title, IItemType type)
	{
		if (!IsAllowed(type))
		{
			return false;
		}
		if (titleItemRules != null)
		{
			TitleItemFilter key = new TitleItemFilter(title, type);
			Rules value;
			if (titleItemRules.TryGetValue(key, out value))
			{
				return value.IsAllowed();
			}
			foreach (KeyValuePair<TitleItemFilter, Rules> titleItemRule in titleItemRules)
			{
				if (titleItemRule.Key.title == title && titleItemRule.Key.filter.Includes(type))
				{
					Rules value2 = titleItemRule.Value;
					return value2.IsAllowed();
				}
			}
		}
		return true;
	}

	/// <summary>
	/// When title rules exist, the type is allowed if Noble, Serf or Prisoner may use it. Without
	/// them, only the faction-wide check counts.
	/// </summary>
	public bool AnyTitleAllowed(IItemType type)
	{
		if (!IsAllowed(type))
		{
			return false;
		}
		if (titleItemRules != null)
		{
			if (IsAllowed(PawnTitleType.Noble, type))
			{
				return true;
			}
			if (IsAllowed(PawnTitleType.Serf, type))
			{
				return true;
			}
			if (IsAllowed(PawnTitleType.Prisoner, type))
			{
				return true;
			}
			return false;
		}
		return true;
	}

	public void SetCookItemRules(IItemFilter filter, Rules rules)
	{
		if (cookItemRules == null)
		{
			cookItemRules = new Dictionary<IItemFilter, Rules>();
		}
		cookItemRules[filter] = rules;
	}

	/// <summary>
	/// Filters without an entry read back as Disallowed here, while IsAllowedToCook treats a type
	/// with no matching rule as allowed.
	/// </summary>
	public Rules GetCookItemRules(IItemFilter filter)
	{
		Rules value;
		if (cookItemRules != null && cookItemRules.TryGetValue(filter, out value))
		{
			return value;
		}
		return Rules.Disallowed;
	}

	public bool IsAllowedToCook(IItemType type)
	{
		if (cookItemRules != null)
		{
			Rules value;
			if (cookItemRules.TryGetValue(type, out value))
			{
				return value.IsAllowed();
			}
			foreach (KeyValuePair<IItemFilter, Rules> cookItemRule in cookItemRules)
			{
				if (cookItemRule.Key.Includes(type))
				{
					Rules value2 = cookItemRule.Value;
					return value2.IsAllowed();
				}
			}
		}
		return true;
	}

	public void SetSellItemRules(IItemFilter filter, Rules rules)
	{
		if (sellItemRules == null)
		{
			sellItemRules = new Dictionary<IItemFilter, Rules>();
		}
		sellItemRules[filter] = rules;
	}

	/// <summary>
	/// Filters without an entry read back as Disallowed, and IsAllowedToSell also denies types with
	/// no matching rule, so selling needs an explicit allowed rule.
	/// </summary>
	public Rules GetSellItemRules(IItemFilter filter)
	{
		Rules value;
		if (sellItemRules != null && sellItemRules.TryGetValue(filter, out value))
		{
			return value;
		}
		return Rules.Disallowed;
	}

	public bool IsAllowedToSell(IItemType type)
	{
		if (sellItemRules != null)
		{
			Rules value;
			if (sellItemRules.TryGetValue(type, out value))
			{
				return value.IsAllowed();
			}
			foreach (KeyValuePair<IItemFilter, Rules> sellItemRule in sellItemRules)
			{
				if (sellItemRule.Key.Includes(type))
				{
					Rules value2 = sellItemRule.Value;
					return value2.IsAllowed();
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Walks belongings backwards, asking each matching stack for the smaller of its size and the
	/// remaining count, and lowers count by what TransferInstances returns. For example, with 5
	/// wanted and a first stack of 3, it asks for 3; if 3 move, the next stack is asked for 2. It
	/// stops when count is met or toStack reaches its stack limit.
	/// </summary>
	public void Transfer(IItemType type, int count, StackedItem toStack)
	{
		for (int num = belongings.belongings.Count - 1; num >= 0; num--)
		{
			ItemBelongingFacet itemBelongingFacet;
			if ((itemBelongingFacet = (belongings.belongings[num] as ItemBelongingFacet)) != null && itemBelongingFacet.item.type == type)
			{
				StackedItem stackedItem = itemBelongingFacet.item as StackedItem;
				count -= stackedItem.TransferInstances(toStack, Mathf.Min(stackedItem.instances.Count, count));
				if (count <= 0 || toStack.instances.Count == toStack.stackedType.stackLimit)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the counts from scratch, but only the player faction is counted, so any other
	/// faction is left with an empty cache.
	/// </summary>
	public void UpdateItemCounts()
	{
		if (itemCounts == null)
		{
			itemCounts = new Dictionary<IItemType, ItemCount>();
		}
		itemCounts.Clear();
		if (Manager<FactionManager>.Instance.playerFaction == this)
		{
			foreach (BelongingFacet belonging in Manager<FactionManager>.Instance.playerFaction.belongings.belongings)
			{
				ItemBelongingFacet itemBelongingFacet;
				// Skips items inside ignored actors and partial items. A stacked item adds its
				// instance count and any other item adds one. The same amount is added to
				// available when the item sits in an actor that is neither reserved nor attached.
				if ((itemBelongingFacet = (belonging as ItemBelongingFacet)) != null && (itemBelongingFacet.item.inActor == null || !itemBelongingFacet.item.inActor.ignored) && !itemBelongingFacet.item.partial)
				{
					IItemType type = itemBelongingFacet.item.type;
					ItemCount value;
					// A type not yet seen starts from the default count, and the updated value is
					// stored back with the indexer below.
					itemCounts.TryGetValue(type, out value);
					StackedItem stackedItem;
					if ((stackedItem = (itemBelongingFacet.item as StackedItem)) != null)
					{
						value.total += stackedItem.instances.Count;
						if (itemBelongingFacet.item.inActor != null && itemBelongingFacet.item.inActor.reservedBy == null && itemBelongingFacet.item.inActor.attachedTo == null)
						{
							value.available += stackedItem.instances.Count;
						}
					}
					else
					{
						value.total++;
						if (itemBelongingFacet.item.inActor != null && itemBelongingFacet.item.inActor.reservedBy == null && itemBelongingFacet.item.inActor.attachedTo == null)
						{
							value.available++;
						}
					}
					itemCounts[type] = value;
				}
			}
		}
	}

	/// <summary>
	/// Skips the excluded character and prisoners; members without a pawn still celebrate.
	/// </summary>
	public void Celebrate(Character except = null)
	{
		foreach (Character character in characters)
		{
			if (character != except && (character.pawn == null || character.pawn.title.type != PawnTitleType.Prisoner))
			{
				character.Celebrate(5f, 10f);
			}
		}
	}

	public void VisitFactionMembers(FactionMemberVisitor visitor)
	{
		foreach (Character character in characters)
		{
			visitor(character);
		}
	}

	public int HumanoidCount()
	{
		int num = 0;
		foreach (Character character in characters)
		{
			if (character.type.genus == CharacterType.Genus.Humanoid)
			{
				num++;
			}
		}
		return num;
	}
}

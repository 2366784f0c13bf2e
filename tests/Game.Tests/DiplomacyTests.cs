using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static Play;

/// <summary>
/// What the diplomacy jobs' tests do as the player: let days pass at the fastest speed, build, select with a dragged box,
/// answer notifications and conversations.
/// </summary>
public static class DiplomacyPlay
{
	public static Kingdom Player => Manager<KingdomManager>.Instance.playerKingdom;
	public static Character Ruler => Player.ruler.character;

	/// <summary>
	/// Lets game time pass (the fastest speed, F4, is on) until done() holds, at ten frames a second, so a game second
	/// passes each frame. A mage drawn at random greets the ruler once seen, a scene that holds time: welcomed.
	/// </summary>
	public static void Pass(Func<bool> done, int frames) => Wait(() =>
	{
		if (Manager<ConversationManager>.Instance.scriptableInstance is ImportantConversation asked && asked.pawn == Manager<KingdomManager>.Instance.localMage)
			StoryQuestTests.AnswerAsked();
		return done();
	}, frames, 0.1f);

	/// <summary>Pass, pressing the fastest speed again whenever the game pauses itself (as it does when the rival's raiders
	/// are seen), for waits that may run into the third day.</summary>
	public static void Run(Func<bool> done, int frames) => Pass(() =>
	{
		if (Manager<TimeManager>.Instance.currentSpeed == 0)
			Press(Key.F4);
		return done();
	}, frames);

	/// <summary>Lets this many game seconds pass (as Pass does, a frame each).</summary>
	public static void Pass(int seconds) => GameScene.RunUntil(() => false, seconds, 0.1f);

	/// <summary>Free ground tiles at this distance from the ruler (Play.FreeGround) not taken yet; each is marked taken.</summary>
	public static IEnumerable<TilePos> FreeTiles(HashSet<TilePos> taken, int distance)
	{
		foreach (var t in FreeGround(Ruler, distance).Where(t => !taken.Contains(t)))
		{
			taken.Add(t);
			yield return t;
		}
	}

	/// <summary>Places the prop from the Build tab on each tile; returns the props placed.</summary>
	public static PropActor[] Build(string category, string type, params TilePos[] tiles)
	{
		Tool("Build", category, type);
		foreach (var tile in tiles)
		{
			PointAt(tile);
			Frames(2);
			Click(0);
		}
		Manager<ToolsManager>.Instance.DeactivateAll();
		return tiles.Select(t =>
		{
			PropActor found = null;
			Manager<PropManager>.Instance.VisitPropsAt(p => { if (p.type.name == type) found = p; }, t, PropState.All);
			return found;
		}).ToArray();
	}

	/// <summary>
	/// Selects the actor as the player does with a box dragged over it (the placeholder art takes no clicks); where the box
	/// holds others too, picks it from the popup.
	/// </summary>
	public static void Select(Actor actor)
	{
		Drag(actor.pos + new Vector3(-0.45f, 0, -0.45f), actor.pos + new Vector3(0.45f, 0, 0.45f));
		Frames();
		if (!Manager<SelectionManager>.Instance.selected.Any(s => s.actor == actor))
		{
			ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIClickableLabelBehavior>().First(l => l.GetText() == "Select " + actor.GetName()).LeftClick();
			Frames();
		}
		Assert.Contains(Manager<SelectionManager>.Instance.selected, s => s.actor == actor);
	}

	/// <summary>The toggle on the selection panel's row with this caption.</summary>
	public static UIToggleBehavior Toggle(string caption) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == caption).transform.parent.GetComponentInChildren<UIToggleBehavior>();

	/// <summary>The notification's clickable line at the bottom right.</summary>
	public static UIClickableLabelBehavior Note(Func<Notification, bool> which) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIClickableLabelBehavior>().First(l => l.obj is Notification n && which(n));

	/// <summary>Clicks the conversation's choice with this caption once the choices take clicks.</summary>
	public static void Choose(string caption)
	{
		Wait(() => Buttons(caption).Any(b => b.usable), 100);
		Buttons(caption)[0].LeftClick();
		Frames(2);
	}

	/// <summary>The button with this text on the same row of a list as the element (in its nearest enclosing group that has one).</summary>
	public static UIButtonBehavior RowButton(Component inRow, string text)
	{
		for (var t = inRow.transform; t != null; t = t.parent)
		{
			var button = t.GetComponentsInChildren<UIButtonBehavior>().FirstOrDefault(b => !b.IsHidden() && b.GetText() == text);
			if (button != null)
				return button;
		}
		return null;
	}

}

/// <summary>Runs a class's tests in the order they are written (they follow one game's days).</summary>
public class WrittenOrder : ITestCaseOrderer
{
	public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
		testCases.OrderBy(t => t.TestMethod.Method.GetCustomAttributes(typeof(DayAttribute).AssemblyQualifiedName).First().GetConstructorArguments().Cast<int>().First());
}

/// <summary>A test of a class run in WrittenOrder, placed by the line it is written on.</summary>
[XunitTestCaseDiscoverer("Xunit.Sdk.FactDiscoverer", "xunit.execution.{Platform}")]
public class DayAttribute : FactAttribute
{
	public DayAttribute([System.Runtime.CompilerServices.CallerLineNumber] int line = 0) { }
}

/// <summary>One new game for the class, run at the fastest time speed (F4); tiles the tests have taken for props and drops.</summary>
public class DiplomacyWorld
{
	public readonly HashSet<TilePos> taken = new HashSet<TilePos>();
	public PropActor bed;
	public IItemType ruledFood;

	public DiplomacyWorld()
	{
		Start();
		Press(Key.F4);
	}
}

/// <summary>
/// A new kingdom's first days, played as a user does: the side lists, the Belongings tab, a food rule, the Learning
/// tab and a bed whose building needs learning; then a petition on the second day, neighbours' envoys (received from
/// their notification), a visitor who trades and rents the bed, and the rival's raid on the third day.
/// </summary>
[Collection("Game")]
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class DiplomacyTests : IClassFixture<DiplomacyWorld>
{
	readonly DiplomacyWorld world;
	public DiplomacyTests(DiplomacyWorld world) => this.world = world;

	static ConversationManager Conversations => Manager<ConversationManager>.Instance;

	[Day]
	public void EachListButtonOpensItsList()
	{
		var lists = Manager<ListsManager>.Instance;
		var expected = new Dictionary<string, Type>
		{
			["Oct.Lists.Visitors"] = typeof(UIVisitorsListWindowContents),
			["Oct.Lists.Animals"] = typeof(UIAnimalsListWindowContents),
			["Oct.Lists.History"] = typeof(UIHistoryListWindowContents),
			["Oct.Lists.Items"] = typeof(UIItemsListWindowContents),
			["Oct.Lists.Learning"] = typeof(UILearningListWindowContents),
		};
		Assert.Equal(expected.Keys.OrderBy(k => k), lists.lists.Select(l => l.id).OrderBy(k => k));
		foreach (var list in lists.lists)
		{
			Assert.True(list.button.active);
			list.button.LeftClick();
			Frames();
			Assert.Same(list, lists.currentList);
			Assert.IsType(expected[list.id], lists.listWindow.contents);
		}
		lists.currentList.button.LeftClick();
		Frames();
		Assert.Null(lists.currentList);
	}

	[Day]
	public void TheBelongingsTabGivesAKingdomsBelongingToTheRuler()
	{
		Spawn("Old Crown", 1, DiplomacyPlay.FreeTiles(world.taken, 2).First());
		var crown = Manager<ItemManager>.Instance.actors.Select(a => a.item).OfType<InstancedItem>().Last(i => i.type.definition.GetName() == "Old Crown");
		Assert.Same(DiplomacyPlay.Player.faction.belongings, crown.belonging.owner);

		Tool("Belongings");
		var screen = Manager<BelongingsManager>.Instance.belongingsList;
		Assert.Same(DiplomacyPlay.Ruler, screen.character);
		// The kingdom's list on the left: the crown's row, and its Give button.
		UIItemIconBehavior Icon() => screen.GetComponentsInChildren<UIItemIconBehavior>().First(i => i.belonging == crown.belonging);
		DiplomacyPlay.RowButton(Icon(), "Give").LeftClick();
		Frames();
		Assert.Same(DiplomacyPlay.Ruler.belongings, crown.belonging.owner);
		Assert.NotNull(DiplomacyPlay.RowButton(Icon(), "Take")); // now on the ruler's list
		Manager<ToolsManager>.Instance.DeactivateAll();
		Frames();
	}

	[Day]
	public void BuildingABedNeedsLearningWhichABuilderStudiesUntilItUnlocks()
	{
		var beds = Manager<ResearchManager>.Instance.GetEntryByID("Oct.Research.Beds");
		Tool("Learning");
		var tree = Manager<ResearchManager>.Instance.researchTree;
		Assert.Contains(tree.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == "Beds");
		Manager<ToolsManager>.Instance.DeactivateAll();
		Frames();
		Assert.False(DiplomacyPlay.Player.ResearchUnlocked(beds));

		var tiles = DiplomacyPlay.FreeTiles(world.taken, 3).Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		world.bed = DiplomacyPlay.Build("Furniture", "Wooden Bed", tiles[0])[0];
		// Each character learns for themselves (Pawn.ResearchUnlocked): several builders study at once, each from their own
		// start, and whoever finishes first learns it, so those who learned it are among those seen studying, not always the first.
		var students = new HashSet<Character>();
		DiplomacyPlay.Pass(() =>
		{
			students.UnionWith(DiplomacyPlay.Player.faction.characters.Where(c => c.commands.command is ResearchCommand r && r.GetEntry() == beds));
			return world.bed.buildComplete;
		}, 1000);
		var learned = Manager<ResearchManager>.Instance.researchLog.OfType<LearnedResearchLogEntry>().Where(e => e.entry == beds).Select(e => e.pawn.character).ToArray();
		Assert.NotEmpty(learned);
		Assert.All(learned, c => Assert.Contains(c, students));
		Assert.All(learned, c => Assert.True(c.pawn.ResearchUnlocked(beds)));
		Assert.True(DiplomacyPlay.Player.ResearchUnlocked(beds));
	}

	[Day]
	public void AFoodRuleNarrowedInItsRulesWindowKeepsTheHungryFromThatFood()
	{
		var tile = DiplomacyPlay.FreeTiles(world.taken, 2).First();
		Spawn("Travel Meals", 10, tile);
		Spawn("Octoberberries", 10, tile);
		var people = DiplomacyPlay.Player.faction.characters.Where(c => !c.offMap).ToArray();
		void Hungry()
		{
			Press(Key.Backquote);
			Tool("Debug", "Characters", "Hungry");
			Manager<ToolsManager>.Instance.DeactivateAll();
			Press(Key.Backquote);
		}
		// The kingdom's own food each is eating now, by name, or null (a bite lasts 15 game seconds or more, a frame passes
		// one: every bite is seen). Food of no one's, as the supplies the founders carry, and food bought are not the kingdom's.
		string Eats(Character c) => (c.commands.command as EatCommand)?.upperVerb is EatUpperVerb e && e.item.belonging?.owner == DiplomacyPlay.Player.faction.belongings ? e.item.type.definition.GetName() : null;
		string Eating() => people.Select(Eats).FirstOrDefault(f => f != null);
		Hungry();
		string first = null;
		DiplomacyPlay.Pass(() => (first = Eating()) != null, 300);

		// The Food tab: that food's row, its rules button, and in the rules window the hours' From button.
		Tool("Food");
		var list = Manager<ItemManager>.Instance.foodList;
		DiplomacyPlay.RowButton(list.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == first), "From 0 To 0").LeftClick();
		Frames();
		var window = UIRulesWindowContents.Instance;
		window.GetRuleControl<UIButtonBehavior>(window.rules.rules[0], "from").LeftClick();
		Frames();
		var food = world.ruledFood = Manager<ItemManager>.Instance.GetItemType(first);
		Assert.Equal("From 23 To 0", DiplomacyPlay.Player.faction.GetItemRules(food).ToString());
		Assert.False(DiplomacyPlay.Player.faction.IsAllowed(food)); // the first morning: hour 23, when it is allowed, is far off
		Manager<ToolsManager>.Instance.DeactivateAll();
		Frames();

		// Once everyone's bites begun are eaten and what is left of it put down, and hungry again, none of the player's people
		// eats it: they eat the other food.
		bool Holds(Character c) => c.carrying.OfType<ItemActor>().Any(a => a.item.type == food);
		DiplomacyPlay.Pass(() => people.All(c => Eats(c) != first && !Holds(c)), 600);
		Hungry();
		string then = null;
		DiplomacyPlay.Pass(() =>
		{
			Assert.DoesNotContain(first, people.Select(Eats));
			return (then = Eating()) != null;
		}, 300);
		Assert.Equal(first == "Travel Meals" ? "Octoberberries" : "Travel Meals", then);
		GameScene.RunUntil(() => people.Select(Eats).Contains(first), 120, 0.1f); // nor in the two game hours after
		Assert.DoesNotContain(first, people.Select(Eats));
	}

	[Day]
	public void AFoodsOwnRuleOutweighsItsCategorysAndItsHoursRunPastMidnightUpToTheToHour()
	{
		var faction = DiplomacyPlay.Player.faction;
		var food = (StackedFoodItemType)world.ruledFood; // From 23 To 0
		var other = Manager<ItemManager>.Instance.GetItemType(food.GetName() == "Travel Meals" ? "Octoberberries" : "Travel Meals");
		var time = Manager<TimeManager>.Instance;
		bool AllowedAt(int hour)
		{
			DiplomacyPlay.Pass(() => time.hour == hour, 1500);
			return faction.IsAllowed(food);
		}
		Assert.False(AllowedAt(22));
		Assert.True(AllowedAt(23));
		// The category kept from everyone: each food's own rule still decides.
		faction.SetItemRules(food.category, Rules.Disallowed);
		Assert.True(faction.IsAllowed(food));
		Assert.True(faction.IsAllowed(other));
		faction.SetItemRules(food.category, Rules.Allowed);
		Assert.False(AllowedAt(0));
	}

	[Day]
	public void RaisingTheFromHourOntoTheToHourKeepsTheRuleToAnHour()
	{
		// Its rules window again, from the Food tab: From raised (a right click) from 23 while To is 0 pushes To on, so
		// the hours never meet (equal hours allow all day).
		var food = world.ruledFood; // From 23 To 0
		Tool("Food");
		var list = Manager<ItemManager>.Instance.foodList;
		DiplomacyPlay.RowButton(list.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == food.GetName()), "From 23 To 0").LeftClick();
		Frames();
		try
		{
			var window = UIRulesWindowContents.Instance;
			window.GetRuleControl<UIButtonBehavior>(window.rules.rules[0], "from").RightClick();
			Frames();
			Assert.Equal("From 0 To 1", DiplomacyPlay.Player.faction.GetItemRules(food).ToString());
		}
		finally
		{
			Manager<ToolsManager>.Instance.DeactivateAll();
			Frames();
		}
	}

	[Day]
	public void LearningWhatTheKingdomKnowsGoesFasterAndPartLearnedIsNotUnlocked()
	{
		var beds = Manager<ResearchManager>.Instance.GetEntryByID("Oct.Research.Beds");
		// A neighbouring kingdom that has not learned it.
		var kingdom = Manager<KingdomManager>.Instance.kingdoms.First(k => k != DiplomacyPlay.Player && !k.ResearchUnlocked(beds) && k.members.Count >= 2);
		Pawn first = kingdom.members[0], second = kingdom.members[1];
		first.ProgressResearch(beds, beds.research / 2f);
		Assert.True(first.HasResearched(beds));
		Assert.False(first.ResearchUnlocked(beds));
		Assert.False(kingdom.ResearchUnlocked(beds));
		Assert.Equal(0.5f, first.ResearchProgress(beds), 3);
		first.ProgressResearch(beds, beds.research);
		Assert.True(first.ResearchUnlocked(beds));
		Assert.True(kingdom.ResearchUnlocked(beds));
		// Now the kingdom knows it, a third of the work takes the next one half way.
		second.ProgressResearch(beds, beds.research / 3f);
		Assert.Equal(0.5f, second.ResearchProgress(beds), 3);
		Assert.False(second.ResearchUnlocked(beds));
	}

	[Day]
	public void OnTheSecondDayAPetitionIsRaisedAndItsRefusalTellsOnThePetitioner()
	{
		var petitions = Manager<PetitionManager>.Instance;
		DiplomacyPlay.Pass(() => petitions.petition != null && petitions.petition.context.GetValue("petitioner") != Manager<KingdomManager>.Instance.localMage, 2000);
		Assert.True(Manager<TimeManager>.Instance.SecondsFromStartOfPlay().value >= TimeManager.SecondsPerDay);
		var petitioner = (Pawn)petitions.petition.context.GetValue("petitioner");
		Assert.Same(DiplomacyPlay.Player, petitioner.title.kingdom);
		float before = petitioner.GetOpinionValue(DiplomacyPlay.Player.ruler);

		DiplomacyPlay.Choose("Refuse");
		Assert.Null(petitions.petition);
		Assert.Null(Conversations.scriptableInstance);
		Assert.True(petitioner.GetOpinionValue(DiplomacyPlay.Player.ruler) < before);
	}

	[Day]
	public void EnvoysArriveAndWelcomingThemFromTheirNotificationWarmsTheirRulerToTheRuler()
	{
		EnvoyQuest envoy = null;
		// Up to two days: a home full of visitors (it holds twice its members) turns back a day's envoys.
		DiplomacyPlay.Run(() => (envoy = Manager<KingdomManager>.Instance.parties.Select(p => p.quest).OfType<EnvoyQuest>()
			.FirstOrDefault(q => q.discovered && q.outcome == null && q.to.kingdom == DiplomacyPlay.Player)) != null, 3000);
		Assert.Contains(envoy.executor.members, m => !m.character.offMap);
		Pawn theirs = envoy.from.ruler, ours = DiplomacyPlay.Player.ruler;
		float before = theirs.GetOpinionValue(ours);

		DiplomacyPlay.Note(n => n is DiplomaticActionPopupNotification d && d.quest == envoy).LeftClick();
		Frames(2);
		Assert.Same(envoy, (Conversations.scriptableInstance as DiplomaticActionScriptableConversationInstance)?.quest);
		DiplomacyPlay.Choose("Welcome them");
		Assert.Equal("Welcomed", envoy.outcome.caption);
		Assert.Null(Conversations.scriptableInstance);
		Assert.True(theirs.GetOpinionValue(ours) > before);

		// The Kingdoms tab: the map of the realms the kingdom knows.
		Tool("Kingdoms");
		var kingdoms = Manager<KingdomManager>.Instance.kingdomsWindow;
		Assert.Contains(kingdoms.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == DiplomacyPlay.Player.GetName());
		Manager<ToolsManager>.Instance.DeactivateAll();
		Frames();
		Assert.Null(Manager<KingdomManager>.Instance.kingdomsWindow);
	}

	/// <summary>The first visitor the Visitors list shows (Lists → Visitors), once one does.</summary>
	static Pawn ListedVisitor(out UIVisitorsListWindowContents list)
	{
		var lists = Manager<ListsManager>.Instance;
		var visitors = lists.GetListType("Oct.Lists.Visitors");
		if (lists.currentList != visitors)
			visitors.button.LeftClick();
		Frames(2);
		var shown = (UIVisitorsListWindowContents)lists.listWindow.contents;
		list = shown;
		DiplomacyPlay.Pass(() => shown.visitors.Count > 0, 300);
		return shown.visitors[0];
	}

	[Day]
	public void AListedVisitorTradesAnItemForTheKingdomsCoinsOnTheTradeScreen()
	{
		var tile = DiplomacyPlay.FreeTiles(world.taken, 2).First();
		Spawn("Coins", 100, tile);
		var visitor = ListedVisitor(out var list);
		Assert.NotSame(DiplomacyPlay.Player, visitor.title.kingdom);
		Faction theirs = visitor.character.faction, ours = DiplomacyPlay.Player.faction;
		int Coins(Faction f) => f.belongings.belongings.OfType<ItemBelongingFacet>().Where(b => b.item.type.definition.GetName() == "Coins").Sum(b => Count(b.item));
		int theirCoins = Coins(theirs), ourCoins = Coins(ours);

		// The visitor's row in the list: its Trade button opens the trade screen with the visitor.
		list.GetComponentsInChildren<UIButtonBehavior>().First(b => b.GetText() == "Trade" && b.obj == visitor).LeftClick();
		Frames(2);
		var screen = (UITradeScreenWindowContents)Manager<FactionManager>.Instance.tradeScreen.contents;
		Assert.Same(visitor.character, screen.tradeWith);
		// The visitor's dearest goods, enough to be worth a coin, with the coins to pay for them offered by the balance.
		var bought = new List<TradeEntry>();
		foreach (var plus in screen.GetComponentsInChildren<UIIconButtonBehavior>().Where(b => b.obj is TradeEntrySlot slot && slot.plusIncluded == b && slot.entry?.panel == screen.with).ToArray())
		{
			var entry = ((TradeEntrySlot)plus.obj).entry;
			while (screen.with.total < 1 && entry.included < entry.GetQuantity())
			{
				plus.LeftClick();
				Frames();
			}
			if (entry.included > 0)
				bought.Add(entry);
			if (screen.with.total >= 1)
				break;
		}
		int paid = screen.from.includedCoins;
		Assert.True(paid > 0);
		Buttons("Offer Trade")[0].LeftClick();
		Frames();
		Buttons("Yes")[0].LeftClick();
		Frames(2);

		Assert.Null(Manager<FactionManager>.Instance.tradeScreen);
		Assert.Equal(ourCoins - paid, Coins(ours));
		Assert.Equal(theirCoins + paid, Coins(theirs));
		foreach (var entry in bought)
			if (entry is BelongingTradeEntry item)
				Assert.Same(ours.belongings, item.belonging.owner);
			else
				Assert.Contains(ours.belongings.belongings, b => b is ItemBelongingFacet i && i.item.type == ((StackedTradeEntry)entry).type && i.item.inActor != null);
	}

	[Day]
	public void AVisitorRentsTheBedTheKingdomSetsForRent()
	{
		var bed = world.bed;
		Assert.Same(DiplomacyPlay.Player.faction.belongings, bed.belonging.owner);
		DiplomacyPlay.Select(bed);
		DiplomacyPlay.Toggle("For Rent").LeftClick();
		Frames();
		Assert.True(bed.belonging.forRent);
		DiplomacyPlay.Run(() => bed.belonging.renter != null, 1500);
		var renter = (Character)bed.belonging.renter.actor;
		Assert.NotSame(DiplomacyPlay.Player, renter.pawn.title.kingdom);
		Assert.Contains(bed.belonging, renter.belongings.rentals);
		ListedVisitor(out var list);
		Assert.Contains(renter.pawn, list.visitors);
	}

	[Day]
	public void OnTheThirdDayTheRivalsRaidersComeAndWarIsDeclared()
	{
		var rival = Manager<KingdomManager>.Instance.playerRival;
		RaidQuest raid = null;
		DiplomacyPlay.Pass(() => (raid = Manager<KingdomManager>.Instance.parties.Select(p => p.quest).OfType<RaidQuest>().FirstOrDefault(q => q.discovered)) != null, 2500);
		Assert.Same(rival, raid.from.kingdom);
		Assert.Same(DiplomacyPlay.Player, raid.targetKingdom);
		Assert.Same(raid.targetPlace, raid.executor.place);
		Assert.Contains(raid.executor.members, m => !m.character.offMap);
		Assert.True(DiplomacyPlay.Player.AtWar(rival));
		Assert.True(Manager<FactionManager>.Instance.IsPlayerEnemy(raid.executor.faction));
	}
}

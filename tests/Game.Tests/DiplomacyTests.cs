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
	/// passes each frame.
	/// </summary>
	public static void Pass(Func<bool> done, int frames) => Wait(done, frames, 0.1f);

	/// <summary>
	/// Free ground tiles at this distance (in tiles, the square ring) from the ruler that the mouse can point at, the ruler
	/// can reach and a prop may be built on; each is marked taken.
	/// </summary>
	public static IEnumerable<TilePos> FreeTiles(HashSet<TilePos> taken, int distance)
	{
		var terrain = Manager<TerrainManager>.Instance;
		TilePos at = Ruler.tilePos;
		foreach (var (dx, dz) in Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance))
		{
			var t = new TilePos(at.x + dx, terrain.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
			if (taken.Contains(t) || Manager<PropManager>.Instance.PropAt(t, PropState.All) != null || !Manager<PropManager>.Instance.CanBuildAt(t)
				|| Manager<FoliageManager>.Instance.FoliageAt(t) != null || !Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, t))
				continue;
			PointAt(t);
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			if (!Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) || under != t)
				continue;
			taken.Add(t);
			yield return t;
		}
	}

	/// <summary>How many of the item lie on the ground.</summary>
	public static int Loose(string item) =>
		Manager<ItemManager>.Instance.actors.Where(a => a.item.type.definition.GetName() == item).Sum(a => (a.item as StackedItem)?.instances.Count ?? 1);

	/// <summary>Drops this many or more of the item on the tile with the Debug tab's item tool (Debug → Items → path), a click at a time.</summary>
	public static void Spawn(int count, TilePos tile, params string[] path)
	{
		string item = path[path.Length - 1];
		int goal = Loose(item) + count;
		Press(Key.Backquote);
		Tool("Debug", new[] { "Items" }.Concat(path).ToArray());
		PointAt(tile);
		while (Loose(item) < goal)
			Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Press(Key.Backquote);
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

	public static int Count(Item item) => (item as StackedItem)?.instances.Count ?? 1;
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

/// <summary>One new game for the diplomacy class: a bed is built for visitors to rent, then the days run at the fastest speed.</summary>
public class DiplomacyWorld
{
	public readonly HashSet<TilePos> taken = new HashSet<TilePos>();
	public DiplomacyWorld()
	{
		Start();
		Press(Key.F4);
	}
}

/// <summary>
/// A new kingdom's first two days, played as a user does: a petition on the first day, neighbours' envoys (received
/// from their notification), a visitor who trades and rents a bed, and the rival's raid on the second day.
/// </summary>
[Collection("Game")]
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class DiplomacyTests : IClassFixture<DiplomacyWorld>
{
	readonly DiplomacyWorld world;
	public DiplomacyTests(DiplomacyWorld world) => this.world = world;

	static ConversationManager Conversations => Manager<ConversationManager>.Instance;

	[Day]
	public void OnTheSecondDayAPetitionIsRaisedAndItsRefusalTellsOnThePetitioner()
	{
		var petitions = Manager<PetitionManager>.Instance;
		DiplomacyPlay.Pass(() => petitions.petition != null, 2000);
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
		DiplomacyPlay.Pass(() => (envoy = Manager<KingdomManager>.Instance.parties.Select(p => p.quest).OfType<EnvoyQuest>()
			.FirstOrDefault(q => q.discovered && q.outcome == null && q.to.kingdom == DiplomacyPlay.Player)) != null, 1500);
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
		DiplomacyPlay.Spawn(100, tile, "Coins");
		var visitor = ListedVisitor(out var list);
		Assert.NotSame(DiplomacyPlay.Player, visitor.title.kingdom);
		Faction theirs = visitor.character.faction, ours = DiplomacyPlay.Player.faction;
		int Coins(Faction f) => f.belongings.belongings.OfType<ItemBelongingFacet>().Where(b => b.item.type.definition.GetName() == "Coins").Sum(b => DiplomacyPlay.Count(b.item));
		int theirCoins = Coins(theirs), ourCoins = Coins(ours);

		// The visitor's row in the list: its Trade button opens the trade screen with the visitor.
		list.GetComponentsInChildren<UIButtonBehavior>().First(b => b.GetText() == "Trade" && b.obj == visitor).LeftClick();
		Frames(2);
		var screen = (UITradeScreenWindowContents)Manager<FactionManager>.Instance.tradeScreen.contents;
		Assert.Same(visitor.character, screen.tradeWith);
		// One of the visitor's dearest goods, with the coins to pay for it offered by the balance.
		var plus = screen.GetComponentsInChildren<UIIconButtonBehavior>().First(b => b.obj is TradeEntrySlot slot && slot.plusIncluded == b && slot.entry?.panel == screen.with);
		var bought = ((TradeEntrySlot)plus.obj).entry;
		plus.LeftClick();
		Frames();
		Assert.Equal(1, bought.included);
		int paid = screen.from.includedCoins;
		Assert.True(paid > 0);
		Buttons("Offer Trade")[0].LeftClick();
		Frames();
		Buttons("Yes")[0].LeftClick();
		Frames(2);

		Assert.Null(Manager<FactionManager>.Instance.tradeScreen);
		Assert.Equal(ourCoins - paid, Coins(ours));
		Assert.Equal(theirCoins + paid, Coins(theirs));
		if (bought is BelongingTradeEntry item)
			Assert.Same(ours.belongings, item.belonging.owner);
		else
			Assert.Contains(ours.belongings.belongings, b => b is ItemBelongingFacet i && i.item.type == ((StackedTradeEntry)bought).type && i.item.inActor != null);
	}

	[Day]
	public void AVisitorRentsABedTheKingdomSetsForRent()
	{
		var tiles = DiplomacyPlay.FreeTiles(world.taken, 3).Take(2).ToArray();
		DiplomacyPlay.Spawn(2, tiles[1], "Wood");
		var bed = DiplomacyPlay.Build("Furniture", "Wooden Bed", tiles[0])[0];
		DiplomacyPlay.Pass(() => bed.buildComplete, 1000);
		Assert.Same(DiplomacyPlay.Player.faction.belongings, bed.belonging.owner);

		DiplomacyPlay.Select(bed);
		DiplomacyPlay.Toggle("For Rent").LeftClick();
		Frames();
		Assert.True(bed.belonging.forRent);
		DiplomacyPlay.Pass(() => bed.belonging.renter != null, 300);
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

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;
using static FarmingTests;

/// <summary>
/// Work orders on the wild, the dead and the tame, played as a user does: the order given from the selection's buttons
/// or a right-click's popup, the characters doing the work themselves (a workbench's order rules: FarmingWorkbenchRulesTests).
/// </summary>
[Collection("Game")]
public class FarmingOrdersTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public FarmingOrdersTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>A marquee around the actor until it is what is selected (a character standing over it is picked first).</summary>
	internal static void Select(Actor actor)
	{
		FarmingTests.Select(actor);
		Assert.Contains(actor.behavior, Manager<SelectionManager>.Instance.selected);
	}

	/// <summary>The selection window's shown command button with this caption.</summary>
	static UIIconButtonBehavior CommandButton(string caption) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIIconButtonBehavior>().FirstOrDefault(b => !b.IsHidden() && b.GetText() == caption);

	/// <summary>
	/// Play.Wait at the fastest speed, pressed again when raiders pause the game (as Play.Run), answering the conversations
	/// the story brings meanwhile (each holds time still) with their first answer; frames of deltaTime (longer for long work).
	/// </summary>
	internal static void WaitAnswering(Func<bool> done, int frames, float deltaTime = 1f / 30f)
	{
		Press(Key.F4);
		FarmingTests.WaitAnswering(done, frames, deltaTime);
	}

	/// <summary>Whether the ruler can walk up beside the tile.</summary>
	static bool NextToReachable(TilePos t) =>
		new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Any(d => Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, new TilePos(t.x + d.Item1, t.y, t.z + d.Item2)));

	[Fact]
	public void ABerryBushGivenTheForageOrderIsPickedIntoBerries()
	{
		var bush = Manager<FoliageManager>.Instance.ClosestFoliageByPred(Ruler.pos, f => f.type.name == "Berry Bush" && f.fruit.stage?.itemType != null
			&& !Manager<PropManager>.Instance.LayerHidden(f.tilePos) && NextToReachable(f.tilePos), 200f);
		Assert.NotNull(bush);
		int berries = Total("Octoberberries");
		Select(bush);
		CommandButton("Forage").LeftClick();
		Frames();
		Assert.IsType<ForageFruitCommand>(bush.fruit.pickCommand);
		Deselect();
		WaitAnswering(() => Total("Octoberberries") > berries, 3000);
	}

	/// <summary>A right click on the actor (nothing selected: its context functions) until the popup offers the entry, then a click on it.</summary>
	static void RightClick(Actor actor, string caption)
	{
		UIButtonBehavior Entry() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>().FirstOrDefault(b => !b.IsHidden() && b.GetText() == caption);
		for (int clicks = 0; clicks < 4 && Entry() == null; clicks++)
		{
			PointAt(actor);
			Click(1);
			GameScene.RunUntil(() => Entry() != null, 15);
		}
		Assert.True(Entry() != null, caption + " not offered");
		Entry().LeftClick();
		Frames();
	}

	/// <summary>
	/// The Debug tab shown or hidden with its key, pressed again a moment later (answering a conversation meanwhile) where a
	/// press went unheard.
	/// </summary>
	static void DebugTab(bool shown)
	{
		for (int tries = 0; tries < 10 && Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug") != shown; tries++)
		{
			Press(Key.Backquote);
			int frames = 0;
			if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug") != shown)
				WaitAnswering(() => ++frames == 15, 30);
		}
		Assert.Equal(shown, Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"));
	}

	/// <summary>
	/// One of the type spawned by the Debug tab's Characters, Spawn and the kind (Hostile, Kingdom) on free ground a few
	/// tiles from the ruler (the Debug tab opened with its key, shut again after).
	/// </summary>
	static Character DebugSpawn(string kind, string type)
	{
		Deselect();
		var before = Characters();
		DebugTab(true);
		Tool("Debug", "Characters", "Spawn", kind, type);
		foreach (var t in Enumerable.Range(4, 8).SelectMany(d => FreeGround(Ruler, d)))
		{
			PointAt(t);
			Click(0);
			if (Characters().Except(before).Any())
				break;
		}
		Manager<ToolsManager>.Instance.DeactivateAll();
		DebugTab(false);
		return Characters().Except(before).Single();
	}

	/// <summary>
	/// A hostile one of the type (a Human raider, a Deer) spawned from the Debug tab near the ruler and killed there with the
	/// context function Debug: Kill (the Debug tab's Characters, Toggle Debug offers it; the corpse left once it has fallen),
	/// the game paused meanwhile so it stays where it came.
	/// </summary>
	static Character Killed(string type)
	{
		if (!Manager<CharacterManager>.Instance.debugEnabled)
		{
			DebugTab(true);
			Tool("Debug", "Characters", "Toggle Debug");
			Manager<ToolsManager>.Instance.DeactivateAll();
			DebugTab(false);
		}
		var raider = DebugSpawn("Hostile", type);
		if (Manager<TimeManager>.Instance.currentSpeed != 0)
			Press(Key.Space);
		RightClick(raider, "Debug: Kill");
		Assert.True(raider.dead);
		WaitAnswering(() => raider.corpseItem?.inActor != null, 600);
		foreach (var portrait in ManagerBehavior.Instance.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Where(p => p.character.enlisted))
		{
			portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick(); // those enlisted when he came (they take no work) stood down
			Press(Key.G);
			Deselect();
		}
		return raider;
	}

	[Fact]
	public void ADeadRaiderToldToBeLootedHasHisBelongingsTaken()
	{
		var raider = Killed("Human");
		var belongings = raider.inventory.items.ToList();
		Assert.NotEmpty(belongings);
		Select(raider); // his body, where the corpse lies
		CommandButton("Loot").LeftClick();
		Frames();
		Assert.NotNull(raider.lootCommand);
		Deselect();
		WaitAnswering(() => raider.inventory.items.Count == 0, 3000);
		Assert.All(belongings, item => Assert.False(item.inInventory?.actor == raider));
	}

	[Fact]
	public void AKilledDeerToldToBeButcheredIsCutIntoVenison()
	{
		var deer = Killed("Deer");
		int venison = Total("Venison");
		Select(deer); // its body, where the corpse lies
		Press(Key.V); // Selected Secondary: Butcher, pressed once
		Assert.NotNull(deer.butcherCommand);
		Deselect();
		WaitAnswering(() => Total("Venison") > venison, 3000);
	}

	/// <summary>
	/// A new game at the fastest speed, its tiles free again: by the time the bury and milk tests came, a rival's raid
	/// may be under way in the shared game (in a probed class run it had downed the band and killed the goats).
	/// </summary>
	void NewGame()
	{
		Start();
		Press(Key.F4);
		world.taken.Clear();
	}

	[Fact]
	public void ACorpseToldToBeBuriedIsCarriedIntoAGraveTheCharactersDug()
	{
		NewGame();
		var tiles = Enumerable.Range(3, 10).SelectMany(r => FreeGround(Ruler, r)).Where(t => world.taken.Add(t)).Take(2).ToArray();
		Spawn("Wood", 1, tiles[1]);
		Tool("Build", "Burial", "Grave");
		PointAt(tiles[0]);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var grave = (GravePropActor)PropAt(tiles[0], "Grave");
		WaitAnswering(() => grave.buildComplete, 3000);

		var raider = Killed("Human");
		Select(raider); // his body, where the corpse lies
		CommandButton("Bury").LeftClick();
		Frames();
		Assert.NotNull(raider.buryCommand);
		Deselect();
		WaitAnswering(() => grave.corpse == raider.corpseItem, 3000, 1f / 6f); // by the nurse, once free
	}

	/// <summary>The Milk command's issue button: the one in the selection window's row named Milk (the row of how much milk there is has none).</summary>
	static UIIconButtonBehavior MilkButton() =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().Where(l => l.GetText() == "Milk")
			.SelectMany(l => l.transform.parent.GetComponentsInChildren<UIIconButtonBehavior>()).FirstOrDefault();

	[Fact]
	public void AWildGoatGivenTheTameOrderIsTamedIntoThePlayersOwn()
	{
		Deselect();
		var goat = DebugSpawn("Hostile", "Goat"); // an animal comes wild
		Assert.Null(goat.faction);
		Select(goat);
		CommandButton("Tame").LeftClick();
		Frames();
		Assert.NotNull(goat.tameCommand);
		Deselect();
		WaitAnswering(() => goat.faction == Manager<FactionManager>.Instance.playerFaction, 4000, 1f / 6f); // roll by roll, about a thousand of these frames
	}

	[Fact]
	public void AGoatOfThePlayersToldToBeMilkedGivesMilk()
	{
		NewGame();
		var goat = DebugSpawn("Kingdom", "Goat"); // one of the player's own
		Assert.Same(Manager<FactionManager>.Instance.playerFaction, goat.faction);
		int milk = Total("Milk");
		WaitAnswering(() => goat.stats.GetStatValue("Milk") >= 5, 3000, 1f / 6f); // five built up (ten a day)
		for (int tries = 0; tries < 5 && MilkButton() == null; tries++)
		{
			Select(goat);
			GameScene.RunUntil(() => MilkButton() != null, 15); // its window, shown
		}
		Assert.True(MilkButton() != null, "no Milk button; selected: " + string.Join(", ", Manager<SelectionManager>.Instance.selected.Select(b => b.actor?.GetName())));
		MilkButton().LeftClick();
		Frames();
		Assert.NotNull(goat.milkCommand);
		Deselect();
		WaitAnswering(() => Total("Milk") > milk, 3000, 1f / 6f);
	}
}

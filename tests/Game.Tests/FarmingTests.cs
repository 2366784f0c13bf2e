using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Work orders, farming, crafting and processing, jobs and schedules played as a user does: orders given from the
/// selection's buttons and hotkeys, props built from the Build tab, windows' buttons clicked; the characters do the
/// work themselves.
/// </summary>
[Collection("Game")]
public class FarmingTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public FarmingTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>
	/// Free ground tiles (Play.FreeGround) at this distance or a little farther from the ruler that no test took, the camera
	/// brought over the ruler first (a test before may have left it elsewhere); each is marked taken.
	/// </summary>
	IEnumerable<TilePos> FreeTiles(int distance)
	{
		Manager<CameraManager>.Instance.FocusOn(Ruler.pos);
		SettleCamera();
		foreach (var t in Enumerable.Range(distance, 10).SelectMany(r => FreeGround(Ruler, r)).Where(t => !world.taken.Contains(t)))
		{
			world.taken.Add(t);
			yield return t;
		}
	}

	/// <summary>Whether the tile is free ground (Play.IsFreeGround) for the ruler that no test took.</summary>
	bool Free(TilePos t) => !world.taken.Contains(t) && IsFreeGround(Ruler, t);

	/// <summary>How many whole items of the name there are anywhere (on the ground, carried, in props).</summary>
	internal static int Total(string item) => Manager<ItemManager>.Instance.items.Where(i => i.type.definition.GetName() == item && !i.partial).Sum(Count);

	/// <summary>Places the prop from the Build tab's Workshops on the first tile, with its wood dropped on the second, and waits until the characters have built it.</summary>
	T Build<T>(string type) where T : PropActor
	{
		var tiles = FreeTiles(3).Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		Tool("Build", "Workshops", type);
		PointAt(tiles[0]);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var prop = (T)PropAt(tiles[0], type);
		Wait(() => prop.buildComplete, 3000);
		return prop;
	}

	/// <summary>A marquee of the left mouse button drawn around the actor, the camera brought over it first (a marquee takes only what is near the camera's focus).</summary>
	internal static void BoxSelect(Actor actor)
	{
		Manager<CameraManager>.Instance.FocusOn(actor.pos);
		SettleCamera();
		Vector3 at = CameraController.Instance.camera.WorldToScreenPoint(actor.pos);
		var control = Input.mouseButtons[0];
		Input.mousePosition = at - new Vector3(15, 15, 0);
		control.isPressed = control.wasPressedThisFrame = true;
		Frames();
		control.wasPressedThisFrame = false;
		Input.mousePosition = at + new Vector3(15, 15, 0);
		Frames();
		control.isPressed = false;
		control.wasReleasedThisFrame = true;
		Frames();
		control.wasReleasedThisFrame = false;
		Frames(); // where the marquee holds more than one kind, a popup asks which: the actor's, or the first
		var options = ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>().Where(b => b.obj is List<ActorBehavior>).ToArray();
		(options.FirstOrDefault(b => ((List<ActorBehavior>)b.obj).Any(o => o.actor == actor)) ?? options.FirstOrDefault())?.LeftClick();
		Frames();
	}

	/// <summary>Escape, when something is selected: it drops the selection (with nothing selected it opens the menu).</summary>
	internal static void Deselect()
	{
		if (Manager<SelectionManager>.Instance.selected.Count > 0)
			Press(Key.Escape);
	}

	/// <summary>Play.Wait, answering the conversations the story brings meanwhile (each holds time still until answered) with their first answer, and pressing the fastest speed again when raiders pause the game (as Play.Run).</summary>
	internal static void WaitAnswering(Func<bool> done, int frames, float deltaTime)
	{
		Wait(() =>
		{
			if (Manager<TimeManager>.Instance.currentSpeed == 0)
				Press(Key.F4);
			Manager<UIManager>.Instance.sceneStack.OfType<UIScriptableConversationScene>().FirstOrDefault()?.GetComponentsInChildren<UIButtonBehavior>()
				.FirstOrDefault(b => !b.IsHidden() && !string.IsNullOrEmpty(b.GetText()))?.LeftClick();
			return done();
		}, frames, deltaTime);
	}

	/// <summary>A new game at the fastest speed, its tiles free again.</summary>
	void NewGame()
	{
		Start();
		Press(Key.F4);
		world.taken.Clear();
	}

	/// <summary>A marquee around the actor until it is what is selected (a character standing over it is picked first).</summary>
	internal static void Select(Actor actor)
	{
		for (int i = 0; i < 10 && !Manager<SelectionManager>.Instance.selected.Contains(actor.behavior); i++)
		{
			Deselect();
			Frames(30);
			BoxSelect(actor);
		}
	}

	internal static List<Character> Characters()
	{
		var all = new List<Character>();
		Manager<CharacterManager>.Instance.VisitCharacters(c => all.Add(c), true, true);
		return all;
	}

	/// <summary>The nearest evergreen on a shown layer that the ruler can walk up to.</summary>
	internal static Foliage Tree() =>
		Manager<FoliageManager>.Instance.ClosestFoliageByPred(Ruler.pos, f => f.type.name == "Evergreen Tree" && !Manager<PropManager>.Instance.LayerHidden(f.tilePos)
			&& new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Any(d => Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, new TilePos(f.tilePos.x + d.Item1, f.tilePos.y, f.tilePos.z + d.Item2))), 100f);

	[Fact]
	public void ATreeGivenTheCutOrderIsCutDownAndGivesWood()
	{
		NewGame(); // a game of its own: a window or conversation left by the tests before can lie over the tree
		var tree = Tree();
		int wood = Total("Wood");
		SettleCamera(); // it still glides to the ruler: a click while it moves lands beside the tree
		PointAt(tree);
		Click(0); // a left click on it
		Assert.Contains(tree.behavior, Manager<SelectionManager>.Instance.selected);
		Press(Key.C); // Selected Primary: Cut
		Assert.NotNull(tree.cutCommand);
		Deselect();

		Wait(() => tree.destroyed, 3000);
		Wait(() => Total("Wood") > wood, 600); // its logs, once they drop
	}

	/// <summary>
	/// The nearest 2 x 2 square of free tiles (see FreeTiles) at one height, by its corners, with the camera panned over
	/// it and turned until its tiles show (Shows), last with the levels above it cut away (layered view stays on then);
	/// its tiles are taken.
	/// </summary>
	(TilePos, TilePos) FreeSquare()
	{
		TilePos at = Ruler.tilePos;
		var cameras = Manager<CameraManager>.Instance;
		for (int distance = 3; distance < 20; distance++)
			for (int dx = -distance; dx <= distance; dx++)
				for (int dz = -distance; dz <= distance; dz++)
				{
					var t = new TilePos(at.x + dx, Manager<TerrainManager>.Instance.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
					var square = new[] { t, new TilePos(t.x + 1, t.y, t.z), new TilePos(t.x, t.y, t.z + 1), new TilePos(t.x + 1, t.y, t.z + 1) };
					if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != distance || !square.All(Free))
						continue;
					cameras.FocusOn(new Vector3(t.x + 1f, t.y, t.z + 1f));
					for (int turn = 0; turn < 5; turn++)
					{
						if (turn == 4)
							ShowLevel(t.y);
						else if (turn > 0)
							cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f));
						SettleCamera();
						if (square.All(Shows))
						{
							world.taken.UnionWith(square);
							return (square[0], square[3]);
						}
					}
					if (Manager<PropManager>.Instance.layered)
						Press(Key.Tab);
				}
		throw new InvalidOperationException("no free square near the ruler");
	}

	/// <summary>
	/// Clicks one of the zone's tiles where its outline is the nearest thing the mouse points at (neither ground in front
	/// nor someone standing on it), until the zone is selected; where none shows, the camera is panned over the tiles and
	/// turned, as a player would.
	/// </summary>
	void ClickZone(Zone zone, TilePos[] tiles)
	{
		var cameras = Manager<CameraManager>.Instance;
		for (int pan = 0; pan < 8 && !Manager<SelectionManager>.Instance.selected.Contains(zone.behavior); pan++)
		{
			if (pan > 0)
			{
				cameras.FocusOn(tiles[0]);
				if (pan > 1)
					cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f));
				SettleCamera();
			}
			foreach (var tile in tiles)
			{
				PointAt(tile);
				var nearest = Nearest(h => true);
				if (nearest.transform == null || nearest.transform.GetComponentInParent<ZoneBehavior>() != zone.behavior)
					continue;
				Click(0);
				if (Manager<SelectionManager>.Instance.selected.Contains(zone.behavior))
					break;
				Deselect();
			}
		}
		Assert.Contains(zone.behavior, Manager<SelectionManager>.Instance.selected);
	}

	[Fact]
	public void AFarmDraggedWithACropChosenIsTilledPlantedGrownAndHarvested()
	{
		NewGame(); // a game of its own: windows and conversations the tests before leave can lie where the clicks go
		var (from, to) = FreeSquare();
		int corn = Total("Corn");
		Tool("Work", "Farm", "Add");
		Drag(from, to);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var farm = (FarmZone)Manager<ZoneManager>.Instance.GetZone(from, Manager<ZoneManager>.Instance.GetType("Farms"));
		Assert.NotNull(farm);
		Deselect();
		var square = new[] { from, new TilePos(to.x, from.y, from.z), new TilePos(from.x, from.y, to.z), to };
		ClickZone(farm, square);
		Buttons("None").First().LeftClick(); // its crop, none yet
		Frames();
		Buttons("Corn").First().LeftClick();
		Frames();
		Assert.Equal("Corn", farm.foliageType.farmName);
		Deselect();
		if (Manager<PropManager>.Instance.layered)
			Press(Key.Tab); // every level shown again

		var substance = Manager<FarmingManager>.Instance.tilledSoil;
		WaitAnswering(() => Manager<TerrainManager>.Instance.TileSubstance(new TilePos(from.x, from.y - 1, from.z)) == substance, 3000, 1f / 30f);
		WaitAnswering(() => square.Any(t => Manager<FoliageManager>.Instance.FoliageAt(t)?.type == farm.foliageType), 3000, 1f / 3f); // its seeds fetched first
		WaitAnswering(() => Total("Corn") > corn, 6000, 1f / 3f); // ripe within hours, picked into Corn
	}

	[Fact]
	public void AWorkbenchBuiltByTheCharactersMakesTwoBowlsForAQuantityOfTwo()
	{
		var bench = Build<WorkbenchPropActor>("Workbench");
		Spawn("Wood", 2, FreeTiles(3).First());
		int bowls = Total("Wooden Bowl");
		Select(bench);
		Frames(2); // its window
		Buttons("Add Task").First().LeftClick();
		Frames();
		Buttons("Wooden Bowl").First().LeftClick(); // UIWorkbenchAddJobWindowContents.ClickedRecipe: queued, its details shown
		Frames();
		var job = (CraftItemCommand)bench.commands.Single();
		var rule = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIQuantityWorkbenchJobRuleWindowContents>();
		rule.GetComponentsInChildren<UIIconButtonBehavior>()[1].LeftClick(); // the quantity's plus: 1 → 2
		Frames();
		Assert.Equal(2, ((QuantityProductionRule)job.rule).remaining);
		Buttons("Close").Last().LeftClick();
		Deselect();

		Wait(() => Total("Wooden Bowl") >= bowls + 2, 4000);
		Frames(300);
		Assert.Equal(bowls + 2, Total("Wooden Bowl"));
	}


	/// <summary>A deer put on the tile with the Debug tab's spawn tool (Debug → Characters → Spawn → Hostile: an animal comes wild).</summary>
	static Character SpawnDeer(TilePos tile)
	{
		int deer = Characters().Count(c => c.type.name == "Deer");
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
			Press(Key.Backquote);
		Tool("Debug", "Characters", "Spawn", "Hostile", "Deer");
		PointAt(tile);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Press(Key.Backquote);
		Assert.Equal(deer + 1, Characters().Count(c => c.type.name == "Deer"));
		return Characters().Last(c => c.type.name == "Deer");
	}

	/// <summary>
	/// Where the ground hides the actor from every turn (deep in a valley under a hillside), layered view is brought down to
	/// its level and the mouse put over it from one of the camera's turns, as a player looks into the valley; true if it shows.
	/// </summary>
	static bool TryPointAtBelow(Actor actor)
	{
		ShowLevel(actor.tilePos.y);
		var cameras = Manager<CameraManager>.Instance;
		cameras.FocusOn(actor.pos);
		for (int turn = 0; turn < 4; turn++, cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f)))
		{
			SettleCamera();
			PointAt(actor.pos + Vector3.up * 0.4f);
			if (Nearest(h => h.transform.GetComponentInParent<ActorBehavior>() != null || h.transform.GetComponentInParent<TerrainBehavior>() != null)
				.transform?.GetComponentInParent<ActorBehavior>()?.actor == actor)
				return true;
		}
		return false;
	}

	[Fact]
	public void ADeerIsHuntedButcheredAndItsHideTannedIntoLeatherAtATannery()
	{
		NewGame(); // a game of its own: windows and conversations the tests before leave can lie where the clicks go
		var deer = SpawnDeer(FreeTiles(5).First());
		int venison = Total("Venison"), hides = Total("Hide");
		// The hunt job wants a bow and arrows (none yet): the ruler, selected, is ordered to hunt it directly.
		Deselect();
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == Ruler).GetComponentInChildren<UIButtonBehavior>().LeftClick();
		for (int i = 0; i < 10 && !(Ruler.commands.command is HuntCharacterCommand); i++) // a right-click on the deer (it may step aside), then its Hunt
		{
			if (!TryPointAt(deer) && !TryPointAtBelow(deer)) // hidden behind someone or the ground wherever the camera turns: a moment later it has moved
			{
				Frames(30);
				continue;
			}
			Click(1);
			Frames(2);
			ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>().FirstOrDefault(b => !b.IsHidden() && (b.GetText() ?? "").StartsWith("Hunt"))?.LeftClick();
			Frames();
		}
		Assert.IsType<HuntCharacterCommand>(Ruler.commands.command);
		Deselect();
		if (Manager<PropManager>.Instance.layered)
			Press(Key.Tab); // every level shown again
		Wait(() => deer.dead, 3000);

		Wait(() => deer.corpseItem?.inActor != null); // once it has fallen
		Assert.NotNull(deer.butcherCommand); // the hunt orders its corpse butchered: no press of Butcher (V), which would cancel it
		Deselect();
		Wait(() => Total("Venison") > venison && Total("Hide") > hides, 3000); // its meat, then its hide

		var tannery = Build<TanneryPropActor>("Tannery");
		int leather = Total("Leather");
		Select(tannery);
		Frames(2); // its window
		Buttons("Add Task").First().LeftClick(); // UIProcessingPropWindowContents: a Tan Hides task, its details shown
		Frames();
		Assert.IsType<TanHidesCommand>(tannery.QueuedCommand(0));
		Buttons("Close").Last().LeftClick();
		Deselect();
		Wait(() => tannery.SlotFull(0), 1000); // the hide fetched and stretched
		WaitAnswering(() => Total("Leather") > leather && !tannery.SlotFull(0), 3000, 1f); // a day a hide, then taken off its frame
	}

	[Fact]
	public void AWineryTheCharactersBuildFermentsBerriesIntoWine()
	{
		var settings = Manager<SettingsManager>.Instance;
		float raidChance = settings.GetGameFloatValue("Oct.Settings.Game.RaidChance");
		settings.SetGameFloatValue("Oct.Settings.Game.RaidChance", 0f); // raiders turn away (Party, below 0.1): the rival's raid around the third day downed or killed the band during the four days
		try
		{
			MakeWine();
		}
		finally
		{
			settings.SetGameFloatValue("Oct.Settings.Game.RaidChance", raidChance);
		}
	}

	/// <summary>A winery built, berries put down, a Make Wine task added from its window; the characters fill it, and after four days draw the wine off.</summary>
	void MakeWine()
	{
		var winery = Build<WineryPropActor>("Winery");
		Spawn("Octoberberries", 5, FreeTiles(3).First());
		Spawn("Travel Meals", 30, FreeTiles(3).First()); // food for the four days: the founders' 18 meals last about three, and starving characters lie resting, none left to draw the wine off
		int wine = Total("Wine");
		Select(winery);
		Frames(2); // its window
		Buttons("Add Task").First().LeftClick(); // UIProcessingPropWindowContents: a Make Wine task
		Frames();
		Assert.IsType<MakeWineCommand>(winery.QueuedCommand(0));
		Buttons("Close").Last().LeftClick();
		Deselect();
		Wait(() => winery.recipe != null, 1000); // the berries fetched and put in
		WaitAnswering(() => winery.recipe == null, 6000, 1f); // four days, then drawn off
		Assert.True(Total("Wine") > wine);
		Assert.Equal(0, winery.inventory.items.Where(i => i.type.definition.GetName() == "Octoberberries").Sum(Count)); // the batch's berries used up
	}

	/// <summary>
	/// Tilled soil is a third terrain substance made only by tilling: map generation paints the others over the ground's
	/// top, and once painted it everywhere. No generated top tile is tilled soil outside a farm, and the ground is not
	/// all one substance.
	/// </summary>
	[Fact]
	public void TheGeneratedGroundHasNoTilledSoilOutsideFarms()
	{
		var terrain = Manager<TerrainManager>.Instance;
		var soil = Manager<FarmingManager>.Instance.tilledSoil;
		var farms = Manager<ZoneManager>.Instance.GetType("Farms");
		var seen = new HashSet<TerrainSubstance>();
		for (int x = -TerrainManager.Radius; x < TerrainManager.Radius; x += 2)
			for (int z = -TerrainManager.Radius; z < TerrainManager.Radius; z += 2)
			{
				var top = new TilePos(x, terrain.GetHeight(x, z), z);
				var substance = terrain.TileSubstance(top);
				seen.Add(substance);
				if (substance == soil)
					Assert.NotNull(Manager<ZoneManager>.Instance.GetZone(new TilePos(x, top.y + 1, z), farms));
			}
		Assert.True(seen.Count > 1);
	}
}

/// <summary>The job matrix, in a game of its own: clearing everyone's jobs would stop the work the other tests wait on.</summary>
[Collection("Game")]
public class FarmingJobMatrixTests
{
	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>The ruler's priority button of the job in the open job matrix.</summary>
	static UIButtonBehavior JobButton(string job)
	{
		var matrix = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIJobMatrixWindowContents>();
		var row = matrix.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == Ruler.GetShortName()).transform.parent;
		return row.GetComponentsInChildren<UIButtonBehavior>().First(b => b.obj is Job j && j.name == job);
	}

	[Fact]
	public void AJobPriorityChangedInTheJobMatrixChangesWhatWorkACharacterTakes()
	{
		Start();
		Press(Key.F4);
		var tree = FarmingTests.Tree();
		Tool("Jobs");
		var matrix = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIJobMatrixWindowContents>();
		if (Manager<CommandManager>.Instance.autoAssignJobs)
			matrix.GetComponentInChildren<UIToggleBehavior>().LeftClick(); // auto-assign off
		Buttons("Clear All").Single().LeftClick(); // nobody takes any work
		Buttons("Close").Last().LeftClick();
		Frames();
		FarmingTests.Select(tree);
		Press(Key.C);
		Press(Key.Escape);
		var cut = tree.cutCommand;
		Frames(200);
		Assert.Null(cut.executor);

		Tool("Jobs");
		JobButton("Logging").RightClick(); // the ruler's Logging, from none to the first
		Frames();
		Assert.Equal(0, Ruler.commands.JobIndex(Manager<CommandManager>.Instance.GetJob("Logging")));
		Buttons("Close").Last().LeftClick();
		Frames();
		Wait(() => cut.executor?.character == Ruler, 1000);
		Wait(() => tree.destroyed, 3000);
	}
}

/// <summary>The schedule, in a game of its own: a ruler sent to sleep would slow the work the other tests wait on.</summary>
[Collection("Game")]
public class FarmingScheduleTests
{
	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	[Fact]
	public void AScheduleSetToSleepForTheCurrentHourSendsTheCharacterToSleep()
	{
		Start();
		Press(Key.F4);
		Assert.IsNotType<RestVerb>(Ruler.bodyVerbs.verb);
		Tool("Schedule");
		var schedule = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIScheduleWindowContents>();
		schedule.GetComponentInChildren<UIToggleBehavior>().LeftClick(); // Autonomous off: the player paints the hours
		Frames();
		Assert.False(Manager<CharacterManager>.Instance.autonomousSchedule);
		Buttons("Sleep").Single().LeftClick();
		int hour = Manager<TimeManager>.Instance.hour;
		foreach (int h in new[] { hour, (hour + 1) % 24 }) // the next hour too, should the hour turn meanwhile
			schedule.GetComponentsInChildren<UIColorButtonBehavior>().Single(c => c.obj == Ruler && c.index == h)
				.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
		Assert.Equal("sleep", Ruler.GetScheduleAt(hour));
		Buttons("Close").Last().LeftClick();
		Frames();

		Wait(() => Ruler.bodyVerbs.verb is RestVerb, 1500);
	}
}

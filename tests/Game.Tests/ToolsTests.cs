using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>One started game for the Debug tab's tools, tips and key bindings (their jobs don't disturb each other).</summary>
public class ToolsGame { public readonly ManagerBehavior game = Start(); }

/// <summary>
/// The Debug tab's Time, Weather, Fire, Flow and Effects entries, a tip with its objectives, and rebinding a key, as a
/// player does them.
/// </summary>
[Collection("Game")]
public class ToolsTests : IClassFixture<ToolsGame>
{
	readonly ManagerBehavior game;
	public ToolsTests(ToolsGame fixture) => game = fixture.game;

	/// <summary>Opens the Debug tab (its key toggles it).</summary>
	internal static void OpenDebug()
	{
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug")) Press(Key.Backquote);
	}

	/// <summary>Steps back out of the active tool entries, as Escape does.</summary>
	internal static void CloseTools()
	{
		for (int i = 0; i < 5 && Manager<ToolsManager>.Instance.root.activeChild != null; i++) Press(Key.Escape);
	}

	/// <summary>Escape until the pause menu is up (tools, windows and the selection go first), then clicks its entry.</summary>
	internal static void PauseMenu(string entry)
	{
		for (int i = 0; i < 6 && Manager<UIManager>.Instance.GetScene<UIMenuScene>() == null; i++) { Press(Key.Escape); Frames(5); }
		Click(entry);
	}

	/// <summary>Escape until no menu scene is left.</summary>
	internal static void CloseMenus()
	{
		for (int i = 0; i < 6 && Manager<UIManager>.Instance.sceneStack.Count > 0; i++) { Press(Key.Escape); Frames(10); }
	}

	/// <summary>The control in the shown settings row of this name, the settings list scrolled down by the mouse wheel to it.</summary>
	internal static T Control<T>(string setting) where T : Component
	{
		UILabelBehavior Row() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().FirstOrDefault(l => l.GetText() == setting);
		var list = ManagerBehavior.Instance.canvas.GetComponentInChildren<UISettingsWindowContents>()?.GetComponentInChildren<UIVerticalScrollList>();
		if (list != null && Row() == null)
		{
			list.OnPointerEnter(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
			for (int index = -1; Row() == null && index != list.scrollIndex;)
			{
				index = list.scrollIndex;
				Input.mouseScrollDelta = new Vector2(0, -1);
				Frames();
				Input.mouseScrollDelta = Vector2.zero;
			}
			list.OnPointerExit(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
		}
		return Row().transform.parent.GetComponentInChildren<T>();
	}

	// The status window's clock.
	string Clock() => game.canvas.GetComponentInChildren<UIStatusWindowContents>().GetComponentsInChildren<UILabelBehavior>()
		.Select(l => l.GetText()).Single(t => t != null && System.Text.RegularExpressions.Regex.IsMatch(t, "^[0-9]+:[0-9][0-9]$"));

	static int Days() => Manager<TimeManager>.Instance.year * TimeManager.DaysPerYear + Manager<TimeManager>.Instance.day;

	static KeyBindingSettingDefinition Binding(string id) => Manager<SettingsManager>.Instance.GetSetting<KeyBindingSettingDefinition>("Oct.Settings.Global.Controls." + id);

	[Fact]
	public void DebugTimeSetsTheClockAndSkipsOneDay()
	{
		OpenDebug();
		Tool("Debug", "Time", "SetTime", "12");
		Frames(2);
		Assert.Equal("12:00", Clock());
		int days = Days();
		Tool("Debug", "Time", "Skip Day");
		Frames(2);
		Assert.Equal((days + 1, "12:00"), (Days(), Clock()));
		// Seasons: the chosen season turns into the one after it.
		var seasons = Manager<TimeManager>.Instance.seasons;
		Tool("Debug", "Time", "Seasons", seasons[1].name);
		Assert.Same(seasons[2], Manager<TimeManager>.Instance.NextSeason());
		CloseTools();
	}

	[Fact]
	public void DebugSpawnsACharacterAndItemsByClickAndOpensTheCharacterTypeEditor()
	{
		var ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
		var characters = Manager<CharacterManager>.Instance.behaviors;
		var items = Manager<ItemManager>.Instance.items;
		OpenDebug();
		SettleCamera();
		var tiles = GrassAround(ruler, 2, 3);
		int count = characters.Count;
		Tool("Debug", "Characters", "Spawn", "Kingdom", "Human");
		PointAt(tiles[0]);
		Click(0);
		Wait(() => characters.Count == count + 1);
		Assert.Equal("Oct.Characters.Types.Human", characters.Last().character.type.id);
		Tool("Debug", ItemPath("Wood"));
		PointAt(tiles[1]);
		Click(0);
		Wait(() => items.Any(i => i.type == Manager<ItemManager>.Instance.GetItemType("Wood") && i.tilePos.x == tiles[1].x && i.tilePos.z == tiles[1].z));
		Tool("Debug", "Characters", "Character Type Editor");
		Assert.NotNull(game.canvas.GetComponentInChildren<UICharacterTypeEditorWindowContents>());
		Buttons("Close")[0].LeftClick();
		Frames();
		Assert.Null(game.canvas.GetComponentInChildren<UICharacterTypeEditorWindowContents>());
		CloseTools();
	}

	[Fact]
	public void SetTimeToAnEarlierHourGoesToThatHourTomorrow()
	{
		OpenDebug();
		Tool("Debug", "Time", "SetTime", "20");
		Frames(2);
		int days = Days();
		Tool("Debug", "Time", "SetTime", "05");
		Frames(2);
		Assert.Equal((days + 1, "5:00"), (Days(), Clock()));
		CloseTools();
	}

	[Fact]
	public void DebugWeatherEntriesChangeTheWeather()
	{
		var weather = Manager<WeatherManager>.Instance;
		OpenDebug();
		(float temperature, float precipitation, string[] events) Weather(string entry)
		{
			Tool("Debug", "Weather", entry);
			Frames(3);
			return (weather.temperature, weather.precipitation, weather.events.Select(e => e.GetType().Name).OrderBy(n => n).ToArray());
		}
		var normal = Weather("Normal");
		Assert.Empty(normal.events);
		var hot = Weather("Hot");
		Assert.Equal(normal.temperature + 20f, hot.temperature, 0.5f);
		Assert.Contains(game.canvas.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == Mathf.RoundToInt(weather.temperature) + "°");
		var cold = Weather("Cold");
		Assert.Equal(normal.temperature - 20f, cold.temperature, 0.5f);
		Assert.Equal(new[] { "ModifyTemperatureWeatherEvent" }, cold.events);
		// Wet: precipitation above the day's threshold starts rain, or snow in the cold.
		var wet = Weather("Wet");
		Assert.Equal(normal.precipitation + 1f, wet.precipitation, 0.01f);
		Assert.Contains(weather.temperature > 5f ? "RainWeatherEvent" : "SnowWeatherEvent", wet.events);
		var dry = Weather("Dry");
		Assert.Equal(normal.precipitation - 1f, dry.precipitation, 0.01f);
		Assert.Equal(new[] { "ModifyPrecipitationWeatherEvent", "ModifyTemperatureWeatherEvent" }, dry.events);
		var back = Weather("Normal");
		Assert.Equal(normal.temperature, back.temperature, 0.5f); // the time of day's own changes aside
		Assert.Equal(normal.precipitation, back.precipitation, 0.01f);
		Assert.Empty(back.events);
		CloseTools();
	}

	[Fact]
	public void DebugFlowListsAnEntryForEachGateOfTheDataThatOpensIt()
	{
		var flow = Manager<FlowManager>.Instance;
		OpenDebug();
		Tool("Debug", "Flow");
		string[] Shown() => Manager<ToolsManager>.Instance.uiTabToolEntries.GetComponentsInChildren<UIIconButtonBehavior>()
			.Where(b => !b.IsHidden() && b.obj is TabToolEntry e && e.parent?.caption == "Flow").Select(b => ((TabToolEntry)b.obj).caption).ToArray();
		Wait(() => Shown().Length > 0);
		Assert.Equal(new[] { "Open Control", "Open Orders", "Open Time Speed" }, Shown());
		Tool("Debug", "Flow", "Open Orders");
		CloseTools();
		// With the Guided Experience a tutorial's gate is closed until opened: the one the entry opened is open, another not.
		PauseMenu("Options");
		Click("Game");
		Wait(() => Buttons("Back").Length == 1);
		Control<UIClickableLabelBehavior>("Guided Experience").LeftClick();
		Assert.Equal((true, false), (flow.IsGateOpen("Oct.Flow.Orders"), flow.IsGateOpen("Oct.Flow.Control")));
		Control<UIClickableLabelBehavior>("Guided Experience").LeftClick(); // off again, before time runs on
		Assert.False(Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience"));
		Buttons("Back")[0].LeftClick();
		CloseMenus();
	}

	[Fact]
	public void EffectEditorEditsAnEffectAndCopiesItsText()
	{
		OpenDebug();
		Tool("Debug", "Effects", "Editor");
		UIEffectEditorWindowContents editor = null;
		Wait(() => (editor = game.canvas.GetComponentInChildren<UIEffectEditorWindowContents>()) != null);
		// Edit: the list of effects, then the embers; rename it, add an emitter, copy it.
		Control<UIButtonBehavior>("Edit").LeftClick();
		Frames();
		Buttons("Oct.Effects.Embers")[0].LeftClick();
		Frames();
		Assert.Equal("Oct.Effects.Embers", Control<UIButtonBehavior>("Edit").GetText());
		editor.effectNameInput.OnEndEdit("Glowing Embers"); // typed, then Enter
		Buttons("Add Emitter")[0].LeftClick();
		GUIUtility.systemCopyBuffer = "";
		Buttons("Copy OctDat")[0].LeftClick();
		string text = GUIUtility.systemCopyBuffer;
		Assert.Contains("\tid Oct.Effects.Embers\n\ttype EffectType\n", text);
		Assert.Contains("\tname = Glowing Embers\n", text);
		Assert.Contains("\t\t\tid Oct.Effects.Embers.Sparks\n", text);
		Assert.Equal(2, text.Split("type ImageEffectEmitterType").Length - 1);
		Assert.Equal(2, Manager<EffectsManager>.Instance.GetEffectTypeById("Oct.Effects.Embers").emitters.Count);
		CloseTools();
		Assert.Null(game.canvas.GetComponentInChildren<UIEffectEditorWindowContents>());
	}

	[Fact]
	public void RebindingAKeyInUseTakesItFromTheOtherAction()
	{
		CloseTools();
		PauseMenu("Options");
		Click("Controls");
		Wait(() => Buttons("Back").Length == 1);
		Control<UIButtonBehavior>("Toggle Layers").LeftClick(); // Tab
		Frames();
		Press(Key.Z); // Rotate Left's
		Assert.Equal((Key.Z, Key.None), (Binding("Layers.Layered").GetKeyValue(), Binding("Building.RotatePropLeft").GetKeyValue()));
		Assert.Equal("[Z]", Control<UIButtonBehavior>("Toggle Layers").GetText());
		Assert.Equal("UNBOUND", Control<UIButtonBehavior>("Rotate Left").GetText());
		Buttons("Back")[0].LeftClick();
		CloseMenus();
	}

	[Fact]
	public void KeyGroupsTakeAKeyOnlyFromBindingsOfAConflictingGroup()
	{
		// Controlling lists Interface as its conflict; either side binding the other's key takes it.
		Binding("Controlling.Jump").SetKeyValue(Key.Digit9);
		Assert.Equal(Key.None, Binding("Tools.Tool9").GetKeyValue());
		Binding("Tools.Tool9").SetKeyValue(Key.Digit9);
		Assert.Equal(Key.None, Binding("Controlling.Jump").GetKeyValue());
		// Capture and Controlling don't conflict, nor Orders with any: the key stays on both.
		Binding("Capture.Orbit").SetKeyValue(Key.I);
		Binding("Orders.Queue").SetKeyValue(Key.RightShift);
		Assert.Equal((Key.I, Key.I), (Binding("Capture.Orbit").GetKeyValue(), Binding("Controlling.Interact").GetKeyValue()));
		Assert.Equal((Key.RightShift, Key.RightShift), (Binding("Orders.Queue").GetKeyValue(), Binding("Selected.AddAlt").GetKeyValue()));
		Binding("Controlling.Jump").SetKeyValue(Key.Enter);
		Binding("Capture.Orbit").SetKeyValue(Key.O);
		Binding("Orders.Queue").SetKeyValue(Key.LeftShift);
	}

	[Fact]
	public void TheFirstTipShowsItsObjectivesAndCompletesWhenItsActionsArePerformed()
	{
		var tips = Manager<TipsManager>.Instance;
		Wait(() => tips.currentTip?.definition.id == "Oct.Tips.Navigation", 300);
		var tip = tips.currentTip;
		Wait(() => tip.objectives.All(o => o.objective.visibility == Objective.Visibility.Visible), 300);
		var shown = game.canvas.GetComponentsInChildren<UILabelBehavior>().Select(l => l.GetText()).ToList();
		Assert.Contains("Looking Around", shown);
		Assert.Contains("Move the camera [W] [A] [S] [D]", shown);
		Assert.Contains("Turn the camera [Q] [E]", shown);
		Assert.Contains("Zoom in and out", shown);

		Hold(Key.W, 5);
		Frames(2);
		Assert.Equal((true, false), (tip.objectives[0].complete, tip.objectives[1].complete));
		Assert.False(tips.IsComplete("Oct.Tips.Navigation"));
		// The zoom is optional: turning the camera completes the tip, which goes.
		Hold(Key.E, 5);
		Frames(2);
		Assert.True(tips.IsComplete("Oct.Tips.Navigation"));
		Assert.True(tip.destroyed);
		Assert.Null(tips.currentTip);
	}

	// Tiles on grass around the character, in rings this far away, that the mouse can point at and the character can
	// reach: every third one of a ring, so that fires set on them don't throw their embers into each other.
	internal static List<TilePos> GrassAround(Character who, params int[] distances)
	{
		var terrain = Manager<TerrainManager>.Instance;
		return distances.SelectMany(distance => Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance)
			.Select(d => new TilePos(who.tilePos.x + d.dx, terrain.GetHeight(who.tilePos.x + d.dx, who.tilePos.z + d.dz) + 1, who.tilePos.z + d.dz))
			.Where(t =>
			{
				PointAt(t);
				TilePos under = TilePos.Invalid;
				Vector3 exact = Vector3.zero;
				return Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t
					&& terrain.TileSubstance(t + TilePos.StepYNeg)?.name == "Grass" && Manager<PathingManager>.Instance.IsWalkableAndReachable(who, t);
			})
			.Where((t, i) => i % 3 == 0)).ToList();
	}

	internal static List<TilePos> Burning(TilePos around, int radius)
	{
		var fires = Manager<FireManager>.Instance;
		var burning = new List<TilePos>();
		for (int x = -radius; x <= radius; x++)
			for (int z = -radius; z <= radius; z++)
				for (int y = -6; y <= 6; y++)
					if (fires.OnFire(new TilePos(around.x + x, around.y + y, around.z + z))) burning.Add(new TilePos(around.x + x, around.y + y, around.z + z));
		return burning;
	}

	[Fact]
	public void DebugFireSpawnsAFireThatSpreadsOverTheGrassAndTheRulerPutsItOut()
	{
		var ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
		var fires = Manager<FireManager>.Instance;
		OpenDebug();
		Tool("Debug", "Weather", "Dry"); // no rain nor snow to put the fires out
		Tool("Debug", "Fire", "Spawn");
		SettleCamera();
		// Fires on four tiles of grass at a time; at the fastest speed they grow and throw embers that set more grass
		// alight (a fire may go out first: then four more).
		var terrain = Manager<TerrainManager>.Instance;
		var grass = GrassAround(ruler, 3, 4, 5, 6);
		var around = ruler.tilePos; // the ruler walks off while the fires burn
		bool spread = false;
		TilePos fought = TilePos.Invalid;
		// A burning tile the mouse can point at, to fight it (a fire may go out first: then four more).
		TilePos Target() => Burning(around, 12).FirstOrDefault(t =>
		{
			PointAt(t);
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			return Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && fires.NearbyFire(under, out fought);
		}, TilePos.Invalid);
		Press(Key.F4);
		Assert.Equal(4, Manager<TimeManager>.Instance.currentSpeed);
		// Grass still wet from rain puts a small fire out at once: the fires go on grass that has dried.
		bool Dry(TilePos t) => terrain.TileWetness(t + TilePos.StepYNeg) == 0f;
		GameScene.RunUntil(() => grass.Count(Dry) >= Math.Min(12, grass.Count), 900);
		grass = grass.Where(Dry).ToList();
		for (int round = 0; round < 3 && !spread && grass.Count >= 4 * round + 4; round++)
		{
			foreach (var tile in grass.Skip(4 * round).Take(4)) { PointAt(tile); Click(0); }
			var lit = Burning(around, 12);
			// A fire on ground the mouse missed, or that went out at once, lights nothing: then four more.
			spread = lit.Count > 0 && GameScene.RunUntil(() => Burning(around, 12).Except(lit).Any(), 600) < 600;
			spread = spread && Target() != TilePos.Invalid;
		}
		Press(Key.F2);
		Assert.True(spread);
		Tool("Debug", "Weather", "Normal");
		CloseTools();

		// The ruler, selected, is ordered by a right click on a burning tile to fight the fire there.
		var portrait = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == ruler);
		if (!Manager<SelectionManager>.Instance.selected.Contains(ruler.behavior)) portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		SettleCamera();
		Assert.NotEqual(TilePos.Invalid, Target()); // still burning there, or another fire the mouse points at
		Click(1);
		Buttons("Fight Fire At")[0].LeftClick();
		Assert.Equal(fought, Assert.IsType<FightFireCommand>(ruler.commands.command).tile);
		Wait(() => ruler.bodyVerbs.verb is FightFireVerb, 600);
		Wait(() => !fires.OnFire(fought), 900);
		Wait(() => !(ruler.commands.command is FightFireCommand command && command.tile == fought), 300); // done there (fires left near it may follow)
	}
}

/// <summary>The Debug tab's Fire → World, in a game of its own (the whole map burns).</summary>
[Collection("Game")]
public class ToolsFireWorldTests
{
	[Fact]
	public void DebugFireWorldSetsTheLandAlightFarFromTheRuler()
	{
		Start();
		var around = Manager<KingdomManager>.Instance.playerKingdom.ruler.character.tilePos;
		ToolsTests.OpenDebug();
		Tool("Debug", "Fire", "World"); // an ember dropped on every column of the map
		Frames(30);
		// Tiles burning more than 32 tiles from the ruler: a fire set near him would not have reached them yet.
		int far = ToolsTests.Burning(around, 64).Count(t => Math.Max(Math.Abs(t.x - around.x), Math.Abs(t.z - around.z)) > 32);
		Assert.True(far > 1000, far + " tiles burn far from the ruler");
	}
}

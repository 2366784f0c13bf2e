using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;
using static Play;
using GameState = ManagerBehavior.GameState;

/// <summary>
/// Save, load, delete, autosave and settings, each started as the host starts the game (-skipmenu -skipintro, a fresh
/// persistentDataPath) and driven through the menus and keys a player uses.
/// </summary>
[Collection("Game")]
public class SaveLoadTests : IDisposable
{
	string dir;

	public void Dispose() { if (dir != null) Directory.Delete(dir, true); }

	ManagerBehavior Start()
	{
		var mb = Play.Start();
		dir = Application.persistentDataPath;
		return mb;
	}

	string[] Saves() => Directory.GetFiles(dir, "*.octsav*").Select(Path.GetFileName).OrderBy(f => f).ToArray();

	/// <summary>Builds a stool (Construction.octdat) by the player's ruler as the Build tool commits one, complete at once as with the Debug tool's Place Complete.</summary>
	static PropActor PlaceStool()
	{
		var props = Manager<PropManager>.Instance;
		var type = props.GetPropType("Stool");
		PropManager.PlaceCompletedStructures = true;
		props.Build(type);
		var tile = Manager<KingdomManager>.Instance.playerKingdom.ruler.character.tilePos;
		var stool = (PropActor)Activator.CreateInstance(type.actorType, type, -1, (Vector3)tile, 0, Manager<FactionManager>.Instance.playerFaction);
		stool.Place();
		props.None();
		return stool;
	}

	/// <summary>Loads the one save from the pause menu's Load Game, discarding the game played, and runs to Playing.</summary>
	static void LoadTheOnlySave(ManagerBehavior mb)
	{
		Press(Key.Escape);
		Click("Load Game");
		Wait(() => Buttons("Load").Length == 1);
		Buttons("Load")[0].LeftClick();
		Buttons("Yes")[0].LeftClick(); // Discard Progress?
		Wait(() => mb.state == GameState.Loading);
		Wait(() => mb.state == GameState.Playing, 300);
	}

	[Fact]
	public void SaveGameFromThePauseMenuWritesTheSave()
	{
		var mb = Start();
		Press(Key.Escape);
		Click("Save Game");
		string name = Manager<KingdomManager>.Instance.playerKingdom.GetName() + ".Save 1.octsav.gz";
		Assert.Equal(new[] { name }, Saves());
		Assert.Equal(name, mb.filename);
		Assert.Contains(mb.canvas.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == "Game Saved!");
	}

	[Fact]
	public void LoadGameRestoresTheSavedWorld()
	{
		var mb = Start();
		var stool = PlaceStool();
		var kingdoms = Manager<KingdomManager>.Instance;
		var settings = Manager<SettingsManager>.Instance;
		settings.SetGameFloatValue("Oct.Settings.Game.RaidChance", 0.8f);
		string kingdom = kingdoms.playerKingdom.GetName(), ruler = kingdoms.playerKingdom.ruler.GetName();
		var members = kingdoms.playerKingdom.members.Select(p => p.GetName()).ToArray();
		var seconds = Manager<TimeManager>.Instance.seconds;
		int pawns = kingdoms.pawns.Count;
		Assert.True(members.Length >= 2);
		Assert.True(mb.SaveGame(out string file));
		settings.SetGameFloatValue("Oct.Settings.Game.RaidChance", 0.2f);

		LoadTheOnlySave(mb);

		Assert.Equal(file, mb.filename);
		Assert.Equal(kingdom, kingdoms.playerKingdom.GetName());
		Assert.Equal(ruler, kingdoms.playerKingdom.ruler.GetName());
		Assert.Equal(members, kingdoms.playerKingdom.members.Select(p => p.GetName()).ToArray());
		Assert.Equal(pawns, kingdoms.pawns.Count);
		Assert.Equal((double)seconds, (double)Manager<TimeManager>.Instance.seconds, 0.5);
		PropActor loaded = null;
		Manager<PropManager>.Instance.VisitPropsAt(p => loaded = p, stool.tilePos);
		Assert.Equal("Stool", loaded?.type.name);
		Assert.NotSame(stool, loaded);
		// Generated item types (each crateable prop's crate) are re-linked on load, none made twice.
		var items = Manager<ItemManager>.Instance;
		Assert.All(items.generatedTypes, t => Assert.Contains(t, items.types));
		Assert.Same(items.generatedTypes.Single(t => t.name == "Stool Crate"), loaded.type.crateType);
		Assert.Equal(0.8f, settings.GetGameFloatValue("Oct.Settings.Game.RaidChance"));
	}

	/// <summary>
	/// A workbench built and envoys welcomed and sent away keep references to data objects of their own (the bench's storage
	/// facet type, the answers' effects): saved from the pause menu, loaded back, autosaved.
	/// </summary>
	[Fact]
	public void ASaveAfterAWorkbenchAndEnvoysAnsweredLoadsBack()
	{
		var mb = Start();
		Press(Key.F4);
		var tiles = DiplomacyPlay.FreeTiles(new HashSet<TilePos>(), 3).Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		var bench = DiplomacyPlay.Build("Workshops", "Workbench", tiles[0])[0];
		DiplomacyPlay.Pass(() => bench.buildComplete, 3000);
		var kingdoms = Manager<KingdomManager>.Instance;
		var answered = new List<int>(); // the envoys' kingdoms
		foreach (string answer in new[] { "Welcome them", "Send them away" })
		{
			EnvoyQuest envoy = null;
			DiplomacyPlay.Run(() =>
			{
				StoryQuestTests.AnswerAsked();
				return (envoy = kingdoms.parties.Select(p => p.quest).OfType<EnvoyQuest>().FirstOrDefault(q => q.discovered && q.outcome == null
					&& q.to.kingdom == DiplomacyPlay.Player && !(q is OfferPeaceQuest))) != null; // (the rival's envoys of peace, after a raid, ask otherwise)
			}, 6000);
			DiplomacyPlay.Note(n => n is DiplomaticActionPopupNotification d && d.quest == envoy).LeftClick();
			Frames(2);
			DiplomacyPlay.Choose(answer);
			Assert.NotNull(envoy.outcome);
			answered.Add(kingdoms.kingdoms.IndexOf(envoy.from.kingdom));
		}
		float Opinion(int kingdom) => kingdoms.kingdoms[kingdom].ruler.GetOpinionValue(DiplomacyPlay.Player.ruler); // their ruler's of the ruler
		var opinions = answered.Select(Opinion).ToArray();

		Press(Key.Escape);
		Click("Save Game");
		Assert.Contains(mb.canvas.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == "Game Saved!");
		string file = mb.filename;
		Buttons("Dismiss")[0].LeftClick();
		Click("Load Game");
		Wait(() => Buttons("Load").Length > 0); // the newest first (the timer's autosaves, in a long wait, before it)
		Buttons("Load")[0].LeftClick();
		Wait(() => mb.state == GameState.Loading);
		Wait(() => mb.state == GameState.Playing, 300);

		Assert.Equal(file, mb.filename);
		var loaded = PropAt(tiles[0], "Workbench");
		Assert.True(loaded.buildComplete);
		Assert.NotSame(bench, loaded);
		for (int i = 0; i < answered.Count; i++)
			Assert.Equal(opinions[i], Opinion(answered[i]), 3);
		var saves = Saves();
		Press(Key.F5);
		Wait(() => mb.state == GameState.Playing);
		Assert.EndsWith("(Auto).octsav.gz", Assert.Single(Saves().Except(saves)));
	}

	/// <summary>A mod gives the first tip's first objective a highlight: the tip shown when the game is saved shows it again after a load.</summary>
	[Fact]
	public void ATipObjectiveKeepsItsHighlightAfterALoad()
	{
		string data = WithMod("1_Tips", "Tools.octdat",
			"{\n\tid Oct.Tips.Navigation.Objective1\n\thighlights =\n\t[\n\t\tOct.Tools.Jobs\n\t]\n}\n");
		var mb = Play.Start(data);
		dir = data;
		var tips = Manager<TipsManager>.Instance;
		Wait(() => tips.currentTip?.definition.id == "Oct.Tips.Navigation", 300);
		Assert.Equal(new[] { "Oct.Tools.Jobs" }, tips.currentTip.objectives[0].objective.highlights);
		Assert.True(mb.SaveGame(out string file));

		LoadTheOnlySave(mb);

		Assert.Equal("Oct.Tips.Navigation", tips.currentTip?.definition.id);
		Assert.Equal(new[] { "Oct.Tools.Jobs" }, tips.currentTip.objectives[0].objective.highlights);
	}

	[Fact]
	public void DeleteFromTheLoadWindowRemovesTheSave_AndASaveOfAnotherVersionIsMarked()
	{
		var mb = Start();
		Assert.True(mb.SaveGame(out string file));
		// The same save as written by another version of the game.
		string version = Manager<OctSaveManager>.Instance.systemVersions[0];
		byte[] data;
		using (var gz = new GZipStream(File.OpenRead(Path.Combine(dir, file)), CompressionMode.Decompress))
		using (var ms = new MemoryStream()) { gz.CopyTo(ms); data = ms.ToArray(); }
		data = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(data).Replace(version, version.Substring(1) + "0"));
		using (var gz = new GZipStream(File.Create(Path.Combine(dir, "Old.Save 1.octsav.gz")), CompressionLevel.Fastest))
			gz.Write(data);
		File.SetLastWriteTime(Path.Combine(dir, "Old.Save 1.octsav.gz"), DateTime.Now.AddDays(-1));

		Press(Key.Escape);
		Click("Load Game");
		Wait(() => Buttons("Delete").Length == 2);
		Assert.Equal(new[] { true, false }, Buttons("Load").Select(b => b.IsUsable()));
		Assert.Single(mb.canvas.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == "Incompatible");

		Buttons("Delete")[1].LeftClick();
		Buttons("Yes")[0].LeftClick();
		Assert.Equal(new[] { file }, Saves());
		Assert.Single(Buttons("Delete"));
	}

	[Fact]
	public void AutosavesRunOnTheTimerAndTheKey_KeepingTheNewest()
	{
		var mb = Start();
		Manager<SettingsManager>.Instance.SetGlobalFloatValue("Oct.Settings.Global.AutoSaves.Keep", 2);
		// Autosave Every defaults to 10 minutes.
		Wait(() => mb.state == GameState.AutoSaving, 70, 10f);
		Wait(() => mb.state == GameState.Playing);
		string kingdom = Manager<KingdomManager>.Instance.playerKingdom.GetName();
		Assert.Equal(new[] { kingdom + ".Save 1 (Auto).octsav.gz" }, Saves());
		for (int i = 0; i < 2; i++)
		{
			Press(Key.F5);
			Assert.Equal(GameState.AutoSaving, mb.state);
			Wait(() => mb.state == GameState.Playing);
		}
		Assert.Equal(new[] { kingdom + ".Save 2 (Auto).octsav.gz", kingdom + ".Save 3 (Auto).octsav.gz" }, Saves());
	}

	/// <summary>The control in the shown settings row of this name.</summary>
	static T Control<T>(string setting) where T : Component =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().First(l => l.GetText() == setting).transform.parent.GetComponentInChildren<T>();

	static bool DepthOfField() => ManagerBehavior.Instance.postVolume.sharedProfile.GetSetting<DepthOfField>().active;

	[Fact]
	public void OptionsChangeSettings_GlobalOnesGoToPlayerPrefsAndOutlastARestart()
	{
		var mb = Start();
		var settings = Manager<SettingsManager>.Instance;
		const string dof = "Oct.Settings.Global.Graphics.DepthOfField", raid = "Oct.Settings.Game.RaidChance";
		Press(Key.Escape);
		Click("Options");
		foreach (var category in settings.gameSettingsCategories.Concat(settings.globalSettingsCategories))
			Wait(() => GameScene.FindClickable(category.name) != null);
		Click("Graphics");
		Wait(() => Buttons("Back").Length == 1);
		Control<UIClickableLabelBehavior>("Depth of Field").LeftClick();
		Assert.Equal((0, false), (PlayerPrefs.GetInt(dof), DepthOfField()));
		Control<UIClickableLabelBehavior>("Depth of Field").LeftClick(); // back to its default: the key goes
		Assert.Equal((false, true), (PlayerPrefs.HasKey(dof), DepthOfField()));
		Control<UIClickableLabelBehavior>("Depth of Field").LeftClick();
		Buttons("Back")[0].LeftClick();
		Click("Game");
		Wait(() => Buttons("Back").Length == 1);
		Control<Slider>("Raid Chance").value = 0.8f; // dragged
		Assert.Equal(0.8f, settings.GetGameFloatValue(raid), 3);
		Assert.False(PlayerPrefs.HasKey(raid));

		GameScene.Build(dir); // restart: a new game
		Assert.False(DepthOfField());
		Assert.False(Manager<SettingsManager>.Instance.GetGlobalBoolValue(dof));
		Assert.Equal(0.5f, Manager<SettingsManager>.Instance.GetGameFloatValue(raid));
	}
}

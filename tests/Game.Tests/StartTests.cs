using System.IO;
using Xunit;

/// <summary>The game's singletons are static: every test that starts the game runs in this one collection, one at a time.</summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection { }

[Collection("Game")]
public class StartTests
{
	/// <summary>Starts the game as the host does, with saves and PlayerPrefs in a fresh folder (or in data, as the host's --data).</summary>
	public static ManagerBehavior Start(bool skipMenu, string data = null)
	{
		ManagerBehavior.SkipMainMenu = skipMenu;
		KingdomManager.SkipIntro = true;
		data ??= Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
		Directory.CreateDirectory(data);
		return GameScene.Build(data);
	}

	internal static void AssertNewWorld(ManagerBehavior game)
	{
		Assert.Equal(ManagerBehavior.GameState.Playing, game.state);
		var kingdoms = Manager<KingdomManager>.Instance;
		Assert.NotNull(kingdoms.playerKingdom);
		Assert.True(kingdoms.playerKingdom.members.Count >= 2);
		Assert.Equal(11, kingdoms.places.Count);
		Assert.True(Manager<PathingManager>.Instance.lastReachableCount >= 256);
	}

	[Fact]
	public void MainMenuNewGameReachesPlaying()
	{
		var game = Start(skipMenu: false);
		GameScene.RunUntil(() => GameScene.FindClickable("New Game") != null, 2000);
		foreach (string entry in new[] { "New Game", "Load Game", "Options", "Credits", "Exit" })
			Assert.NotNull(GameScene.FindClickable(entry));

		GameScene.FindClickable("New Game").LeftClick();
		GameScene.RunUntil(() => !game.isMainMenu && game.state == ManagerBehavior.GameState.Playing, 3000);
		AssertNewWorld(game);
	}

	[Fact]
	public void ModFoldersNamedWithoutANumberStillStart()
	{
		// Two mod folders as a player names them, one with no number before its underscore.
		var data = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(data, "Mods", "Better_Farms"));
		Directory.CreateDirectory(Path.Combine(data, "Mods", "2_Extra_Names"));
		var game = Start(skipMenu: true, data);
		GameScene.RunUntil(() => game.state == ManagerBehavior.GameState.Playing, 2000);
		AssertNewWorld(game);
	}

	[Fact]
	public void SkipMenuReachesPlaying()
	{
		var game = Start(skipMenu: true);
		GameScene.RunUntil(() => game.state == ManagerBehavior.GameState.Playing, 2000);
		AssertNewWorld(game);
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Prisoners and care played as a user does: a raider the Debug tab spawns is downed and captured through the
/// right-click popup; his bonds and the care of a downed fellow are faction commands the workers take up themselves.
/// </summary>
[Collection("Game")]
public class CombatCareTests : IClassFixture<FastWorld>
{
	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	static List<Character> Characters()
	{
		var all = new List<Character>();
		Manager<CharacterManager>.Instance.VisitCharacters(c => all.Add(c));
		return all;
	}

	/// <summary>Right-clicks the actor and clicks the popup entry with this caption (alone or before the target's name).</summary>
	static void RightClick(Actor actor, string caption)
	{
		UIButtonBehavior Entry() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>()
			.FirstOrDefault(b => !b.IsHidden() && (b.GetText() == caption || b.GetText().StartsWith(caption + " ")));
		for (int clicks = 0; clicks < 6 && Entry() == null; clicks++)
		{
			PointAt(actor);
			Click(1);
			GameScene.RunUntil(() => Entry() != null, 15);
		}
		Assert.True(Entry() != null, caption + " not among " + string.Join(", ", ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>().Where(b => !b.IsHidden()).Select(b => b.GetText()))
			+ "; selected " + string.Join(", ", Manager<SelectionManager>.Instance.selected.Select(s => s.actor.GetName())));
		Entry().LeftClick();
		Frames();
	}

	/// <summary>Selects the character by a click on its portrait.</summary>
	static void SelectByPortrait(Character character)
	{
		var portrait = ManagerBehavior.Instance.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == character);
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		Assert.Contains(character.behavior, Manager<SelectionManager>.Instance.selected);
	}

	/// <summary>
	/// A deep cut (as a blow may leave: pain 15) and a blow of nearly all its health (pain 93 from the loss of blood)
	/// down the character, over any tolerance (at most 100).
	/// </summary>
	static void Down(Character character)
	{
		character.AddInjury("Deep Cut");
		character.Damage(Ruler, character.stats.GetStatValue("Health") * 0.95f);
		Run(Key.F4, () => character.downed, 300);
	}

	/// <summary>A hostile raider spawned by the Debug tab near the ruler, downed and captured by the ruler (right-click, Capture).</summary>
	static Character CapturedRaider()
	{
		var before = Characters();
		var raider = CombatTests.DebugSpawnAt(new[] { 6, 7, 8 }, () => Characters().Except(before).Any(c => c.pawn != null), "Hostile", "Human").Single(c => c.pawn != null);
		Down(raider);
		SelectByPortrait(Ruler);
		RightClick(raider, "Capture");
		Run(Key.F4, () => raider.pawn.title.type == PawnTitleType.Prisoner, 3000);
		return raider;
	}

	/// <summary>A fellow of the ruler's who holds none of these jobs, downed.</summary>
	static Character DownedFellow(params string[] notJobs)
	{
		var fellow = Characters().First(c => c != Ruler && c.faction == Ruler.faction && c.pawn != null && !c.downed
			&& !c.commands.jobs.Any(j => notJobs.Contains(j.name)));
		Down(fellow);
		return fellow;
	}

	[Fact]
	public void ACapturedRaiderIsRestrainedByAWorkerAndFreedAgain()
	{
		var raider = CapturedRaider();
		Assert.True(raider.GetRestrained()); // bound when taken
		// The ruler still selected, the popup's Unrestrain and Restrain are commands for whoever of his people takes them up.
		foreach (bool restrain in new[] { false, true })
		{
			RightClick(raider, restrain ? "Restrain" : "Unrestrain");
			var command = raider.restrainCommand;
			Assert.Equal(restrain, command.restrain);
			Character worker = null;
			Run(Key.F4, () => (worker ??= command.executor?.character) != null && command.complete, 3000);
			Assert.Equal(restrain, raider.GetRestrained());
		}

		RightClick(raider, "Free");
		Run(Key.F4, () => raider.pawn.title.type != PawnTitleType.Prisoner, 3000);
	}

	[Fact]
	public void ADownedFellowIsTreatedAndFedByTheNurse()
	{
		Spawn("Travel Meals", 2, FreeGround(Ruler, 2).First(t => Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, t)));
		var fellow = DownedFellow("Nursing");
		var treat = fellow.factionTreatWoundsCommand;
		Assert.NotNull(treat);
		Character nurse = null;
		Run(Key.F4, () => (nurse ??= treat.executor?.character) != null && fellow.TreatableInjuryCount() == 0, 4000);
		Assert.NotSame(fellow, nurse);

		fellow.stats.SetStat("Food", -50); // a long while down
		Run(Key.F4, () => fellow.factionFeedCommand != null, 300);
		var feed = fellow.factionFeedCommand;
		nurse = null;
		Run(Key.F4, () => (nurse ??= feed.executor?.character) != null && fellow.stats.GetStatValue("Food") > -25, 4000);
		Assert.NotSame(fellow, nurse);
	}

	/// <summary>The mouse over this point points at tile t.</summary>
	static bool PointsAtTile(Vector3 at, TilePos t)
	{
		PointAt(at);
		TilePos under = TilePos.Invalid;
		Vector3 exact = Vector3.zero;
		return Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t;
	}

	/// <summary>
	/// A free tile on flat ground near the ruler whose four neighbours are free too and reachable, the mouse pointing
	/// at it and its corners: room for a one-tile cell (as ConstructionTests' house).
	/// </summary>
	static TilePos CellSite()
	{
		var terrain = Manager<TerrainManager>.Instance;
		for (int d = 3; d < 20; d++)
			foreach (var t in FreeGround(Ruler, d))
			{
				var ring = new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) }.Select(d => new TilePos(t.x + d.Item1, t.y, t.z + d.Item2)).ToArray();
				if (ring.All(n => n == t || terrain.GetHeight(n.x, n.z) + 1 == t.y && terrain.TileType(n + TilePos.StepYNeg) == TerrainTileType.Full
					&& Manager<PropManager>.Instance.PropAt(n, PropState.All) == null
					&& Manager<FoliageManager>.Instance.FoliageAt(n) == null && Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, n))
					&& PointsAtTile(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f), t)
					&& new[] { (0, 0), (1, 0), (0, 1), (1, 1) }.All(c =>
					{
						PointAt(new Vector3(t.x + c.Item1, t.y, t.z + c.Item2));
						CornerPos under = CornerPos.Invalid;
						return Manager<SelectionManager>.Instance.SelectGroundCorner(ref under) && (Vector3)under == new Vector3(t.x + c.Item1, t.y, t.z + c.Item2);
					}))
					return t;
			}
		throw new Exception("no flat ground near the ruler");
	}

	/// <summary>The props on the one-tile cell at t: its floor, walls, door and roof.</summary>
	static List<PropActor> Site(TilePos t)
	{
		var props = new List<PropActor>();
		foreach (var at in new[] { t, t + new TilePos(1, 0, 0), t + new TilePos(0, 0, 1), t + new TilePos(0, 1, 0) })
			Manager<PropManager>.Instance.VisitPropsAt(props.Add, at, PropState.All);
		return props.Distinct().ToList();
	}

	[Fact]
	public void APrisonerIsCarriedIntoTheCellByAWorker()
	{
		// A one-tile room put up complete (Debug tab, Props, Place Blueprints: now Place Complete), marked a cell from
		// its selection.
		var t = CellSite();
		Press(Key.Backquote);
		Tool("Debug", "Props", "Place Blueprints");
		Press(Key.Escape);
		Press(Key.Backquote);
		Assert.True(PropManager.PlaceCompletedStructures);
		Vector3 Corner(int dx, int dz) => new Vector3(t.x + dx, t.y, t.z + dz);
		Tool("Build", "Floors", "Wooden Floor");
		PointAt(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f));
		Frames(2);
		Click(0);
		Tool("Build", "Walls", "Wooden Wall");
		for (int tries = 0; tries < 3 && Site(t).Count(p => p.type.name == "Wooden Wall") < 4; tries++) // again where a drag took nothing
		{
			Drag(Corner(0, 0), Corner(1, 0));
			Drag(Corner(0, 1), Corner(1, 1));
			Drag(Corner(0, 0), Corner(0, 1));
			Drag(Corner(1, 0), Corner(1, 1));
		}
		Tool("Build", "Doors", "Cell Door");
		foreach (float at in new[] { 0.6f, 0.4f, 0.8f, 0.2f }) // the south wall; again where something in front took the click
		{
			PointAt(new Vector3(t.x + 0.5f, t.y + at, t.z));
			Frames(2);
			Click(0);
			Frames(2);
			if (Site(t).Any(p => p.type.name == "Cell Door"))
				break;
		}
		Tool("Build", "Roofs", "Thatch Roof");
		foreach (float at in new[] { 0.5f, 0.3f, 0.7f, 0.2f, 0.8f }) // over the room, held up by its walls; again where a wall took the click
		{
			PointAt(new Vector3(t.x + at, t.y + 1, t.z + at));
			Frames(2);
			Click(0);
			Frames(2);
			if (Site(t).Any(p => p.type.name == "Thatch Roof"))
				break;
		}
		Manager<ToolsManager>.Instance.DeactivateAll();
		Press(Key.Backquote);
		Tool("Debug", "Props", "Place Complete");
		Press(Key.Escape);
		Press(Key.Backquote);
		RoomActor room = null;
		GameScene.RunUntil(() => (room = Manager<RoomManager>.Instance.GetRoomAt(t)) != null && room.indoors, 600); // walled, roofed, the door shut
		Assert.True(room != null && room.indoors, "room " + room?.tileIndex.Count + " props " + string.Join(", ", Site(t).Select(p => p.type.name + " " + p.tilePos)));
		for (int clicks = 0; clicks < 6 && !Manager<SelectionManager>.Instance.selected.Contains(room.behavior); clicks++)
		{
			PointAt(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f)); // again and again on the tile: the next thing on it
			Click(0);
			Frames(20);
		}
		Assert.True(Manager<SelectionManager>.Instance.selected.Contains(room.behavior), "selected " + string.Join(", ", Manager<SelectionManager>.Instance.selected.Select(s => s.actor.GetName())));
		DiplomacyPlay.Toggle("Cell").LeftClick();
		Frames();
		Assert.True(room.cell);
		Press(Key.Escape);

		var raider = CapturedRaider();
		var escape = raider.instincts.GetInstinctOfType<EscapeInstinct>();
		Run(Key.F4, () => escape.imprisonCommand != null, 3000);
		var command = escape.imprisonCommand;
		Character worker = null;
		Run(Key.F4, () => (worker ??= command.executor?.character) != null && command.complete, 3000);
		Assert.NotSame(raider, worker);
		Assert.Same(room, raider.GetCell());
	}
}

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
		// The meals go on the nearest free ground the ruler reaches (the ring two tiles out had none on one map).
		Spawn("Travel Meals", 2, Enumerable.Range(2, 19).SelectMany(d => FreeGround(Ruler, d)).First());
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

	/// <summary>The props on the one-tile cell at t: its floor, walls and door (each kept on the tile whose south or west edge it is), roof.</summary>
	static List<PropActor> Site(TilePos t)
	{
		var props = new List<PropActor>();
		foreach (var at in new[] { t, t + new TilePos(1, 0, 0), t + new TilePos(0, 0, 1), t + new TilePos(0, 1, 0) })
			Manager<PropManager>.Instance.VisitPropsAt(props.Add, at, PropState.All);
		return props.Distinct().ToList();
	}

	/// <summary>What took nothing while the cell was built (for the message where it is not indoors).</summary>
	static readonly List<string> notes = new List<string>();

	/// <summary>
	/// The mouse over this point is on the screen and over no window that keeps clicks from the world; a conversation
	/// of the story's in the way is answered (its first answer), as a player does before he goes on building.
	/// </summary>
	static bool Reaches(Vector3 at)
	{
		PointAt(at);
		Frames();
		var mouse = Input.mousePosition;
		bool onScreen = mouse.x >= 0 && mouse.y >= 0 && mouse.x < Screen.width && mouse.y < Screen.height && mouse.z > 0;
		bool blocked = Manager<SelectionManager>.Instance.MouseOverBlockingUI();
		if (blocked)
		{
			notes.Add(at + " under a window");
			Manager<UIManager>.Instance.sceneStack.OfType<UIScriptableConversationScene>().FirstOrDefault()?.GetComponentsInChildren<UIButtonBehavior>()
				.FirstOrDefault(b => !b.IsHidden() && !string.IsNullOrEmpty(b.GetText()))?.LeftClick();
		}
		return onScreen && !blocked;
	}

	/// <summary>
	/// Whether ok() holds as the camera stands, or else once it is panned over the point and turned each of the four
	/// ways, as a player turns the view where the spot is off the screen or a window hides it.
	/// </summary>
	static bool Aim(Vector3 over, Func<bool> ok)
	{
		var cameras = Manager<CameraManager>.Instance;
		for (int turn = 0; turn < 6; turn++)
		{
			if (turn > 0)
			{
				cameras.FocusOn(over);
				if (turn > 1)
					cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f));
				Frames(2); // the camera starts to ease a frame later
				SettleCamera();
			}
			if (ok())
				return true;
		}
		return false;
	}

	/// <summary>
	/// Aims (the mouse left where aimed() holds) and acts, again while the piece is not placed; notes a piece that
	/// took nothing.
	/// </summary>
	static void Put(string piece, Vector3 over, Func<bool> aimed, Action act, Func<bool> placed)
	{
		for (int tries = 0; tries < 3 && !placed(); tries++)
		{
			if (!Aim(over, aimed))
				notes.Add(piece + " not shown from any turn");
			act();
			Frames(2);
		}
		if (!placed())
			notes.Add(piece + " took nothing");
	}

	/// <summary>The wall, door or doorway placed on this edge, or null (the tool's preview of one is none).</summary>
	static PropActor WallOn(WallPos wall) => Manager<PropManager>.Instance.WallAt(wall, WallTypes.All, PropState.PlacedStartedOrCompleted);

	/// <summary>The prop of this type placed on the tile, or null (the tool's preview of one is none).</summary>
	static PropActor Placed(TilePos tile, string type) =>
		Manager<PropManager>.Instance.PropTypeAt(tile, Manager<PropManager>.Instance.GetPropType(type), PropState.PlacedStartedOrCompleted);

	/// <summary>
	/// A one-tile room at t built with the Build tab (the Debug tab's Place Complete on): the floor clicked, each wall
	/// dragged corner to corner, the cell door clicked on the south wall, the roof clicked over the room. Each piece
	/// is checked where the game keeps it, not by its preview under the mouse (which once passed for a roof).
	/// </summary>
	static void BuildCell(TilePos t)
	{
		notes.Clear();
		var middle = new Vector3(t.x + 0.5f, t.y, t.z + 0.5f);
		var select = Manager<SelectionManager>.Instance;
		Tool("Build", "Floors", "Wooden Floor");
		Put("floor", middle, () =>
		{
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			return Reaches(middle) && select.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t;
		}, () => Click(0), () => Placed(t, "Wooden Floor") != null);

		Tool("Build", "Walls", "Wooden Wall");
		foreach (var side in new[] { WallPos.WallSlot.NegZ, WallPos.WallSlot.PosZ, WallPos.WallSlot.NegX, WallPos.WallSlot.PosX })
		{
			var wall = new WallPos(t, side);
			Vector3 from = (Vector3)wall.corner1, to = (Vector3)wall.corner2;
			Put("wall " + side, middle, () =>
			{
				CornerPos under = CornerPos.Invalid, end = CornerPos.Invalid;
				return Reaches(from) && select.SelectGroundCorner(ref under) && (Vector3)under == from
					&& Reaches(to) && select.SelectCorner(ref end, t.y) && (Vector3)end == to; // the level of a drag
			}, () => Drag(from, to), () => WallOn(wall) != null);
		}

		Tool("Build", "Doors", "Cell Door");
		var south = new WallPos(t, WallPos.WallSlot.NegZ);
		var door = new Vector3(t.x + 0.5f, t.y + 0.5f, t.z);
		Put("door", middle, () =>
		{
			var under = WallPos.Invalid;
			return Reaches(door) && select.SelectWall(ref under, false, true) && under.wallTilePos == south.wallTilePos && under.wallYaw == south.wallYaw;
		}, () => Click(0), () => WallOn(south)?.type.name == "Cell Door");

		Tool("Build", "Roofs", "Thatch Roof");
		var above = t + new TilePos(0, 1, 0);
		var roof = (TilePropType)Manager<PropManager>.Instance.GetPropType("Thatch Roof");
		Put("roof", middle, () =>
		{
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			return Reaches(middle + Vector3.up) && select.SelectGroundTile(Input.mousePosition, ref under, ref exact, roof.CanOverhang) && under == above; // held up by the walls
		}, () => Click(0), () => Placed(above, "Thatch Roof") != null);
		Manager<ToolsManager>.Instance.DeactivateAll();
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
		BuildCell(t);
		Press(Key.Backquote);
		Tool("Debug", "Props", "Place Complete");
		Press(Key.Escape);
		Press(Key.Backquote);
		RoomActor room = null;
		GameScene.RunUntil(() => (room = Manager<RoomManager>.Instance.GetRoomAt(t)) != null && room.indoors, 1500); // walled, roofed, the door shut
		Assert.True(room != null && room.indoors, "room " + room?.tileIndex.Count + " props " + string.Join(", ", Site(t).Select(p => p.type.name + " " + p.tilePos))
			+ "; " + string.Join("; ", notes));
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

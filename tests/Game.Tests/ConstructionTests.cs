using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Construction played as a user does (Place Complete off): the Build tab and a click on the ground place a prop, and
/// the characters fetch its materials and build it themselves.
/// </summary>
[Collection("Game")]
public class ConstructionTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public ConstructionTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>Free ground tiles at this distance from the ruler (Play.FreeGround) no test took; each is marked taken unless asked not to.</summary>
	IEnumerable<TilePos> FreeTiles(int distance, bool take = true)
	{
		foreach (var t in FreeGround(Ruler, distance).Where(t => !world.taken.Contains(t)))
		{
			if (take)
				world.taken.Add(t);
			yield return t;
		}
	}

	/// <summary>How many of the item there are anywhere (on the ground, carried, in props).</summary>
	static int Total(string item) => Manager<ItemManager>.Instance.items.Where(i => i.type.definition.GetName() == item).Sum(Count);

	[Fact]
	public void AStoolPlacedFromTheBuildTabIsBuiltByTheCharactersFromWoodTheyFetch()
	{
		var tiles = FreeTiles(3).Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		int wood = Total("Wood");

		Tool("Build", "Furniture", "Stool");
		PointAt(tiles[0]);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var stool = PropAt(tiles[0], "Stool");
		Assert.False(stool.buildComplete);
		Assert.IsType<ConstructPropCommand>(stool.constructionCommand);

		Wait(() => stool.buildComplete, 3000);
		Assert.Equal(wood - 2, Total("Wood")); // its cost, used up
	}

	/// <summary>
	/// A free tile on flat ground whose four neighbours are free too, the ruler can reach them all and the mouse can
	/// point at it and its corners: room for a one-tile house. All five are marked taken.
	/// </summary>
	static bool PointsAtTile(Vector3 at, TilePos t, bool dig = false)
	{
		PointAt(at);
		TilePos under = TilePos.Invalid;
		Vector3 exact = Vector3.zero;
		var mouse = Input.mousePosition; // on the screen, as a player points
		return mouse.x > 0 && mouse.y > 0 && mouse.x < Screen.width && mouse.y < Screen.height
			&& Manager<SelectionManager>.Instance.SelectGroundTile(mouse, ref under, ref exact, null, dig, dig) && under == t; // dig: as the Dig tool picks, slopes too
	}

	/// <summary>The camera over the tile, as a player scrolls there to build on it.</summary>
	static bool Focused(TilePos t)
	{
		Manager<CameraManager>.Instance.FocusOn(t);
		SettleCamera();
		return true;
	}

	TilePos HouseSite()
	{
		var terrain = Manager<TerrainManager>.Instance;
		for (int d = 2; d < 20; d++)
			foreach (var t in FreeTiles(d, false))
			{
				var ring = new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) }.Select(d => new TilePos(t.x + d.Item1, t.y, t.z + d.Item2)).ToArray();
				if (ring.All(n => n == t || terrain.GetHeight(n.x, n.z) + 1 == t.y && terrain.TileType(n + TilePos.StepYNeg) == TerrainTileType.Full
					&& !world.taken.Contains(n) && Manager<PropManager>.Instance.PropAt(n, PropState.All) == null
					&& Manager<FoliageManager>.Instance.FoliageAt(n) == null && Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, n))
					&& Focused(t) && PointsAtTile(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f), t)
					&& new[] { (0, 0), (1, 0), (0, 1), (1, 1) }.All(c =>
					{
						PointAt(new Vector3(t.x + c.Item1, t.y, t.z + c.Item2));
						CornerPos under = CornerPos.Invalid;
						return Manager<SelectionManager>.Instance.SelectGroundCorner(ref under) && (Vector3)under == new Vector3(t.x + c.Item1, t.y, t.z + c.Item2);
					}))
				{
					world.taken.UnionWith(ring);
					return t;
				}
			}
		throw new Exception("no flat ground near the ruler");
	}

	[Fact]
	public void WallsADoorAFloorAndARoofDraggedAndClickedOnAreBuiltIntoARoomOfAHouse()
	{
		var t = HouseSite();
		Spawn("Wood", 14, FreeTiles(3).First());
		Vector3 Corner(int dx, int dz) => new Vector3(t.x + dx, t.y, t.z + dz);

		Tool("Build", "Floors", "Wooden Floor"); // first: a floor may overhang onto walls, a level up
		PointAt(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f));
		Frames(2);
		Click(0);
		Tool("Build", "Walls", "Wooden Wall");
		// the south, north, west and east sides, the farthest from the camera first: the top of a nearer wall, where a
		// wall may be stacked, can lie on the line of sight to a farther side's corner and be picked instead
		var camera = CameraController.Instance.camera.transform.position;
		foreach (var (from, to) in new[] { (Corner(0, 0), Corner(1, 0)), (Corner(0, 1), Corner(1, 1)), (Corner(0, 0), Corner(0, 1)), (Corner(1, 0), Corner(1, 1)) }
			.OrderByDescending(side => (side.Item1 + side.Item2 - 2 * camera).sqrMagnitude))
			Drag(from, to);
		Tool("Build", "Doors", "Wooden Door");
		PointAt(new Vector3(t.x + 0.5f, t.y + 0.6f, t.z)); // the south wall, below the place of one stacked on it
		Frames(2);
		Click(0);
		Tool("Build", "Roofs", "Thatch Roof");
		PointAt(new Vector3(t.x, t.y, t.z) + new Vector3(0.5f, 1, 0.5f)); // over the room, held up by its walls
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();

		List<PropActor> Site()
		{
			var props = new List<PropActor>();
			foreach (var at in new[] { t, t + new TilePos(1, 0, 0), t + new TilePos(0, 0, 1), t + new TilePos(0, 1, 0) })
				Manager<PropManager>.Instance.VisitPropsAt(props.Add, at, PropState.All);
			return props.Distinct().ToList();
		}
		Wait(() => Site().All(p => p.buildComplete) && Manager<RoomManager>.Instance.GetRoomAt(t)?.building != null, 9000);

		// the door took the place of the south wall; the room and its house stand
		Assert.Equal(new[] { "Thatch Roof", "Wooden Door", "Wooden Floor", "Wooden Wall", "Wooden Wall", "Wooden Wall" }, Site().Select(p => p.type.name).OrderBy(n => n));
		var room = Manager<RoomManager>.Instance.GetRoomAt(t);
		Assert.Equal("Room", room.type?.name);
		Assert.Equal("House", room.building.type?.name);
	}

	[Fact]
	public void ATileDugFromTheWorkTabIsEmptiedByTheCharactersIntoTheDirtItsOrderShows()
	{
		var terrain = Manager<TerrainManager>.Instance;
		Manager<CameraManager>.Instance.FocusOn(Ruler.pos); // a test before may have left the camera elsewhere
		SettleCamera();
		var t = Enumerable.Range(2, 10).SelectMany(d => FreeTiles(d, false)).First(c => terrain.TileType(c + TilePos.StepYNeg) == TerrainTileType.Full
			&& new[] { "Dirt", "Grass" }.Contains(terrain.TileSubstance(c + TilePos.StepYNeg).name) // the ground's top, not a rare bare rock
			&& new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.All(d => terrain.GetHeight(c.x + d.Item1, c.z + d.Item2) + 1 == c.y) // flat: no slope nearer the mouse
			&& PointsAtTile(new Vector3(c.x + 0.5f, c.y, c.z + 0.5f), c, true));
		world.taken.Add(t);
		var below = t + TilePos.StepYNeg;
		int dirt = Total("Dirt");

		Tool("Work", "Dig");
		var marked = new Vector3(below.x + 0.5f, below.y + 0.5f, below.z + 0.5f);
		for (int tries = 0; tries < 5 && (tries == 0 || !Manager<PropManager>.Instance.previewBehaviors.Any(b => b.transform.position == marked)); tries++)
		{
			SettleCamera(); // it eases up and down to the ground under its focus, which the founders walking there change
			PointAt(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f));
			Frames(2);
		}
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		var order = Assert.IsType<DigTerrainCommand>(terrain.GetDigCommand(below));

		// the order selected shows the dirt it will give
		FarmingOrdersTests.Select(ManagerBehavior.Instance.GetComponentsInChildren<CommandBehavior>().Select(b => b.actor).OfType<DigTerrainCommandActor>().Single(a => a.digCommand == order));
		UILabelBehavior Yield() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().FirstOrDefault(l => l.GetText() == "Dirt" && l.gameObject.activeInHierarchy);
		Wait(() => Yield() != null);
		Assert.True(int.Parse(Yield().transform.parent.GetComponentsInChildren<UILabelBehavior>().Last().GetText()) > 0);
		FarmingTests.Deselect();

		FarmingOrdersTests.WaitAnswering(() => terrain.TileType(below) == TerrainTileType.Empty, 3000);
		Assert.True(Total("Dirt") > dirt);
	}

	[Fact]
	public void TheLayerKeysChangeTheShownLevel()
	{
		var props = Manager<PropManager>.Instance;
		Assert.False(props.layered);
		Press(Key.Tab); // Layers.Layered: show the levels up to one
		Assert.True(props.layered);
		int layer = props.layer;

		var ctrl = Keyboard.current[Key.LeftCtrl]; // Layers.Navigate: held, the mouse wheel goes up and down the levels
		ctrl.isPressed = ctrl.wasPressedThisFrame = true;
		Input.mouseScrollDelta = new Vector2(0, -1);
		Frames();
		ctrl.wasPressedThisFrame = false;
		Input.mouseScrollDelta = Vector2.zero;
		ctrl.isPressed = false;
		Frames();
		Assert.Equal(layer + 1, props.layer);
		Assert.True(props.LayerHidden(new TilePos(Ruler.tilePos.x, layer + 3, Ruler.tilePos.z)));

		Press(Key.Tab); // back to every level shown, for the other tests
		Assert.False(props.layered);
		Assert.False(props.LayerHidden(new TilePos(Ruler.tilePos.x, layer + 3, Ruler.tilePos.z)));
	}
}

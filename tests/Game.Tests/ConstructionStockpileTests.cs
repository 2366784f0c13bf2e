using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Stockpiles played as a user does: Stockpiles → Add and a drag over free ground make one, a click on one of its tiles
/// shows its storage settings, whose toggles choose what the characters haul into it from the ground.
/// </summary>
[Collection("Game")]
public class ConstructionStockpileTests
{
	/// <summary>Tiles a test has taken in its game.</summary>
	readonly HashSet<TilePos> taken = new HashSet<TilePos>();

	/// <summary>
	/// A new game at the fastest speed: the founders' supplies lie on the ground, and no stockpile another test made
	/// takes them.
	/// </summary>
	void NewGame()
	{
		Start();
		Press(Key.F4);
		taken.Clear();
	}

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	bool Free(TilePos t) => !taken.Contains(t) && IsFreeGround(Ruler, t);

	/// <summary>
	/// The nearest 3 x 3 square of free tiles at one height no test took (on hilly ground 2 x 2), its tiles row by row,
	/// with the camera panned over it so that each of them shows; they are taken.
	/// </summary>
	TilePos[] FreeSquare() => FreeSquare(3) ?? FreeSquare(2) ?? throw new InvalidOperationException("no free square near the ruler");

	TilePos[] FreeSquare(int size)
	{
		TilePos at = Ruler.tilePos;
		for (int distance = 2; distance < 12; distance++)
			for (int dx = -distance; dx <= distance; dx++)
				for (int dz = -distance; dz <= distance; dz++)
				{
					var t = new TilePos(at.x + dx, Manager<TerrainManager>.Instance.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
					var square = Enumerable.Range(0, size * size).Select(i => new TilePos(t.x + i % size, t.y, t.z + i / size)).ToArray();
					if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != distance || !square.All(Free))
						continue;
					var cameras = Manager<CameraManager>.Instance;
					cameras.FocusOn(new Vector3(t.x + size / 2f, t.y, t.z + size / 2f));
					for (int turn = 0; turn < 5; turn++) // turned, where the ground hides it (a deep valley); last, the levels above it cut away
					{
						if (turn == 4)
							ShowLevel(t.y);
						else if (turn > 0)
							cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f));
						SettleCamera();
						if (square.All(Shows))
						{
							taken.UnionWith(square);
							return square;
						}
					}
					if (Manager<PropManager>.Instance.layered)
						Press(Key.Tab); // every level shown again
				}
		return null;
	}

	/// <summary>A free tile near the ruler no test took; it is taken.</summary>
	TilePos FreeTile()
	{
		var t = Enumerable.Range(2, 10).SelectMany(d => FreeGround(Ruler, d)).First(t => !taken.Contains(t));
		taken.Add(t);
		return t;
	}

	static void Deselect()
	{
		if (Manager<SelectionManager>.Instance.selected.Count > 0)
			Press(Key.Escape);
	}

	/// <summary>Drags Stockpiles → Add over the square and clicks one of its tiles until the stockpile is selected; its settings window shows.</summary>
	static StockpileActor MakeAndSelect(TilePos[] square)
	{
		Tool("Stockpiles", "Add");
		Drag(square[0], square.Last());
		Manager<ToolsManager>.Instance.DeactivateAll();
		var stockpile = Manager<StockpileManager>.Instance.GetStockpileAt(square[0]);
		Assert.NotNull(stockpile);
		Assert.All(square, t => Assert.Same(stockpile, Manager<StockpileManager>.Instance.GetStockpileAt(t)));
		Deselect();
		foreach (var tile in square.Concat(square)) // a click on it selects it, unless someone stands in the way
		{
			PointAt(new Vector3(tile.x + 0.5f, tile.y, tile.z + 0.5f));
			Click(0);
			Frames(2);
			if (Manager<SelectionManager>.Instance.selected.Contains(stockpile.behavior))
				break;
			Deselect();
			Frames(10);
		}
		Assert.Contains(stockpile.behavior, Manager<SelectionManager>.Instance.selected);
		Assert.NotNull(ManagerBehavior.Instance.canvas.GetComponentInChildren<UIStorageSettingsWindowContents>());
		return stockpile;
	}

	/// <summary>The items of this name stored in the stockpile.</summary>
	static int StoredIn(StockpileActor stockpile, string item) => Manager<ItemManager>.Instance.actors
		.Where(a => a.item.type.definition.GetName() == item && a.storageState == ItemActor.StorageState.Stored && a.storageSlot.storage == stockpile).Sum(a => Count(a.item));

	/// <summary>Whether every item of this name on the ground is stored in the stockpile.</summary>
	static bool AllStoredIn(StockpileActor stockpile, string item) => StoredIn(stockpile, item) == Loose(item);

	[Fact]
	public void AStockpileDraggedOverFreeGroundAndAllowedAllIsFilledByTheCharactersWithItemsOnTheGround()
	{
		NewGame();
		Spawn("Wood", 3, FreeTile());
		var stockpile = MakeAndSelect(FreeSquare());
		Buttons("Allow All").Single().LeftClick();
		Frames();
		Assert.True(stockpile.settings.IsAllowed(Manager<ItemManager>.Instance.GetItemType("Wood")));
		Deselect();

		Wait(() => AllStoredIn(stockpile, "Wood") && AllStoredIn(stockpile, "Cotton"), 6000); // the wood dropped and the founders' cotton
	}

	[Fact]
	public void ACategorySwitchedOffInTheStockpilesSettingsIsNoLongerStoredThere()
	{
		NewGame();
		var stockpile = MakeAndSelect(FreeSquare());
		Buttons("Allow All").Single().LeftClick();
		Frames();
		var settings = ManagerBehavior.Instance.canvas.GetComponentInChildren<UIStorageSettingsWindowContents>();
		settings.GetComponentsInChildren<UIToggleBehavior>().Single(t => !t.IsHidden() && (t.obj as ItemCategory)?.name == "Materials").LeftClick();
		Frames();
		Assert.False(stockpile.settings.IsAllowed(Manager<ItemManager>.Instance.GetItemType("Cotton")));
		Assert.True(stockpile.settings.IsAllowed(Manager<ItemManager>.Instance.GetItemType("Corn Seeds")));
		Deselect();

		Wait(() => StoredIn(stockpile, "Corn Seeds") > 0 && AllStoredIn(stockpile, "Corn Seeds"), 6000); // the founders' seeds, lying beside their cotton
		Frames(300);
		Assert.True(Loose("Cotton") > 0);
		Assert.Equal(0, StoredIn(stockpile, "Cotton"));
	}

	[Fact]
	public void SettingsPastedOnAStockpileTurnOutWhatTheyNoLongerAllow()
	{
		NewGame();
		UIIconButtonBehavior Button(string caption) =>
			ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIIconButtonBehavior>().Single(b => !b.IsHidden() && b.GetText() == caption);
		MakeAndSelect(FreeSquare()); // a new stockpile allows nothing
		Button("Copy Settings").LeftClick();
		Frames();
		var stockpile = MakeAndSelect(FreeSquare());
		Buttons("Allow All").Single().LeftClick();
		Frames();
		Wait(() => StoredIn(stockpile, "Cotton") > 0, 6000);

		Button("Paste Settings").LeftClick();
		Frames();
		Assert.False(stockpile.settings.IsAllowed(Manager<ItemManager>.Instance.GetItemType("Cotton")));
		Assert.Equal(0, StoredIn(stockpile, "Cotton"));
	}

	[Fact]
	public void StockpilesRemoveDraggedOverAStockpileTakesItAwayAndLeavesItsItemsLoose()
	{
		NewGame();
		var square = FreeSquare();
		var stockpile = MakeAndSelect(square);
		Buttons("Allow All").Single().LeftClick();
		Frames();
		Deselect();
		Wait(() => StoredIn(stockpile, "Cotton") > 0, 6000);
		var stored = Manager<ItemManager>.Instance.actors.Where(a => a.storageSlot.storage == stockpile).ToList();

		Tool("Stockpiles", "Remove");
		Drag(square[0], square.Last());
		Manager<ToolsManager>.Instance.DeactivateAll();
		Assert.True(stockpile.destroyed);
		Assert.All(square, t => Assert.Null(Manager<StockpileManager>.Instance.GetStockpileAt(t)));
		Assert.All(stored, a => Assert.True(a.storageSlot.IsNone()));
	}
}

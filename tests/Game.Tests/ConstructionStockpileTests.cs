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
public class ConstructionStockpileTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public ConstructionStockpileTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	bool Free(TilePos t) => !world.taken.Contains(t) && IsFreeGround(Ruler, t);

	/// <summary>The nearest 2 x 2 square of free tiles at one height no test took, as its four tiles; they are taken.</summary>
	TilePos[] FreeSquare()
	{
		TilePos at = Ruler.tilePos;
		for (int distance = 3; distance < 12; distance++)
			for (int dx = -distance; dx <= distance; dx++)
				for (int dz = -distance; dz <= distance; dz++)
				{
					var t = new TilePos(at.x + dx, Manager<TerrainManager>.Instance.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
					var square = new[] { t, new TilePos(t.x + 1, t.y, t.z), new TilePos(t.x, t.y, t.z + 1), new TilePos(t.x + 1, t.y, t.z + 1) };
					if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == distance && square.All(Free))
					{
						world.taken.UnionWith(square);
						return square;
					}
				}
		throw new InvalidOperationException("no free square near the ruler");
	}

	/// <summary>A free tile near the ruler no test took; it is taken.</summary>
	TilePos FreeTile()
	{
		var t = Enumerable.Range(2, 10).SelectMany(d => FreeGround(Ruler, d)).First(t => !world.taken.Contains(t));
		world.taken.Add(t);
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
		Drag(square[0], square[3]);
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

	[Fact]
	public void AStockpileDraggedOverFreeGroundAndAllowedAllIsFilledByTheCharactersWithItemsOnTheGround()
	{
		Spawn("Wood", 3, FreeTile());
		var stockpile = MakeAndSelect(FreeSquare());
		Buttons("Allow All").Single().LeftClick();
		Frames();
		Assert.True(stockpile.settings.IsAllowed(Manager<ItemManager>.Instance.GetItemType("Wood")));
		Deselect();

		Wait(() => StoredIn(stockpile, "Wood") >= 3, 3000);
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>One new game for the class, run at the fastest time speed (F4) as a player waiting on the work would.</summary>
public class ConstructionWorld
{
	/// <summary>Tiles a test has taken for its props, so tests sharing the world stay apart.</summary>
	public readonly HashSet<TilePos> taken = new HashSet<TilePos>();

	public ConstructionWorld()
	{
		Start();
		Press(Key.F4);
	}
}

/// <summary>
/// Construction played as a user does (Place Complete off): the Build tab and a click on the ground place a prop, and
/// the characters fetch its materials and build it themselves.
/// </summary>
[Collection("Game")]
public class ConstructionTests : IClassFixture<ConstructionWorld>
{
	readonly ConstructionWorld world;

	public ConstructionTests(ConstructionWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>
	/// Free ground tiles at this distance (in tiles, the square ring) from the ruler that the mouse can point at, the
	/// ruler can reach and a prop may be built on, nearest the ruler's row first; each is marked taken.
	/// </summary>
	IEnumerable<TilePos> FreeTiles(int distance)
	{
		var terrain = Manager<TerrainManager>.Instance;
		TilePos at = Ruler.tilePos;
		foreach (var (dx, dz) in Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance))
		{
			var t = new TilePos(at.x + dx, terrain.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
			if (world.taken.Contains(t) || Manager<PropManager>.Instance.PropAt(t, PropState.All) != null || !Manager<PropManager>.Instance.CanBuildAt(t)
				|| Manager<FoliageManager>.Instance.FoliageAt(t) != null || !Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, t))
				continue;
			PointAt(t);
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			if (!Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) || under != t)
				continue;
			world.taken.Add(t);
			yield return t;
		}
	}

	static int Count(Item i) => (i as StackedItem)?.instances.Count ?? 1;

	/// <summary>How many of the item lie on the ground.</summary>
	static int Loose(string item) => Manager<ItemManager>.Instance.actors.Where(a => a.item.type.definition.GetName() == item).Sum(a => Count(a.item));

	/// <summary>How many of the item there are anywhere (on the ground, carried, in props).</summary>
	static int Total(string item) => Manager<ItemManager>.Instance.items.Where(i => i.type.definition.GetName() == item).Sum(Count);

	/// <summary>Drops this many or more of the item on the tile with the Debug tab's item tool (Debug → Items → the item), a click at a time.</summary>
	static void Spawn(string item, int count, TilePos tile)
	{
		int goal = Loose(item) + count;
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
			Press(Key.Backquote);
		Tool("Debug", "Items", item);
		PointAt(tile);
		while (Loose(item) < goal)
			Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Press(Key.Backquote);
	}

	/// <summary>The prop of this type on the tile in any state, or null.</summary>
	static PropActor PropAt(TilePos tile, string type)
	{
		PropActor found = null;
		Manager<PropManager>.Instance.VisitPropsAt(p => { if (p.type.name == type) found = p; }, tile, PropState.All);
		return found;
	}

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
}

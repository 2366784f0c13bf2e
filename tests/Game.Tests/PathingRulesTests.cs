/*
 * Checks the pathing manager's reachability pass and its island queries against a new game's
 * world. The PathingWorld fixture starts one game for the whole class and waits until it is
 * playing. Every test's constructor then runs complete passes so that it starts from fresh
 * results. The tests read the results of the last finished pass through lastReachableCount,
 * lastReachabilityIslands and GetPathingIsland, and compare them with what the party's positions
 * and a freshly dug pit should give.
 */
using System.Linq;
using Xunit;

/// <summary>Starts one new game for the class; each test runs a fresh reachability pass first.</summary>
public class PathingWorld
{
	public PathingWorld()
	{
		var game = StartTests.Start(skipMenu: true);
		// RunUntil can stop at its limit with the condition still false, so the assert below is
		// what fails the fixture if the game never reaches Playing.
		GameScene.RunUntil(() => game.state == ManagerBehavior.GameState.Playing, 300);
		Assert.Equal(ManagerBehavior.GameState.Playing, game.state);
	}
}

/// <summary>The reachability pass (PathingManager.PerformReachabilityQuery) and the island queries the new-game and load jobs rest on.</summary>
[Collection("Game")]
public class PathingRulesTests : IClassFixture<PathingWorld>
{
	static PathingManager Pm => Manager<PathingManager>.Instance;
	/// <summary>
	/// A snapshot array of the party, taken anew on each read.
	/// </summary>
	static Pawn[] Party => Manager<KingdomManager>.Instance.playerKingdom.members.ToArray();

	/// <summary>Finishes any pass under way, then runs one whole pass.</summary>
	public PathingRulesTests()
	{
		// The first call may only finish a pass that was already under way with older data, so the
		// second call is the one whose results the tests read.
		Pm.PerformReachabilityQuery(int.MaxValue);
		Pm.PerformReachabilityQuery(int.MaxValue);
	}

	[Fact]
	public void IslandsPartitionTheReachableTilesWithinBounds()
	{
		var islands = Pm.lastReachabilityIslands;
		// A floor of 256 tiles rules out a nearly empty pass that would still satisfy the checks
		// below.
		Assert.True(Pm.lastReachableCount >= 256);
		// Together with the per-tile check below, this shows that every reachable tile lies in
		// exactly one island, the island whose index GetPathingIsland returns for it.
		Assert.Equal(Pm.lastReachableCount, islands.Sum(i => i.tiles.Count));
		for (int i = 0; i < islands.Count; i++)
		{
			Assert.InRange(islands[i].tiles.Count, 1, PathingManager.IslandSize);
			foreach (TilePos t in islands[i].tiles)
			{
				Assert.True(t.IsInBounds() && ((TileIndex)t).IsInBounds(), $"{t} out of bounds");
				Assert.Equal(i, Pm.GetPathingIsland(t));
			}
		}
		// Tiles on the map's edge at MaxX and at MinZ are expected to belong to no island and give
		// -1.
		Assert.Equal(-1, Pm.GetPathingIsland(new TilePos(TilePos.MaxX, 0, 0)));
		Assert.Equal(-1, Pm.GetPathingIsland(new TilePos(0, 0, TilePos.MinZ)));
	}

	[Fact]
	public void PartyStandsInIslandsThatReachEachOther()
	{
		foreach (Pawn a in Party)
		{
			TilePos spot = TilePos.Invalid;
			Assert.NotEqual(-1, Pm.GetPathingIsland(a.character.tilePos));
			Assert.True(Pm.ClosestNavSpot(a.character, a.character.tilePos, ref spot, BlockingQuery.Movement));
			Assert.True(Pm.IsWalkableAndReachable(a.character, spot));
			foreach (Pawn b in Party)
				Assert.True(Pm.IsWalkableAndReachable(a.character, b.character.tilePos), $"{b.character.tilePos} from {a.character.tilePos}");
		}
	}

	[Fact]
	public void PassSplitIntoSmallBudgetsMatchesOneWholePass()
	{
		// These values are taken from the finished pass before any budgeted calls, so that the new
		// pass can be compared with them.
		int count = Pm.lastReachableCount, islands = Pm.lastReachabilityIslands.Count, query = Pm.lastReachabilityQuery;
		int[] party = Party.Select(p => Pm.GetPathingIsland(p.character.tilePos)).ToArray();
		int calls = 0;
		// The loop ends when lastReachabilityQuery changes, which marks a finished pass. The
		// 100000 limit only stops a pass that never finishes.
		for (; Pm.lastReachabilityQuery == query && calls < 100000; calls++)
		{
			Pm.PerformReachabilityQuery(64);
			if (Pm.lastReachabilityQuery != query)
				break;
			// The finished pass stays readable while the next one is under way.
			Assert.Equal(count, Pm.lastReachableCount);
			Assert.Equal(party, Party.Select(p => Pm.GetPathingIsland(p.character.tilePos)).ToArray());
		}
		// More than 100 calls shows the pass was really split up by the budget of 64 and not
		// finished in a single call.
		Assert.True(calls > 100, $"{calls} calls");
		// Exactly one further pass has finished, and its counts and party islands match the whole
		// pass.
		Assert.Equal(query + 1, Pm.lastReachabilityQuery);
		Assert.Equal(count, Pm.lastReachableCount);
		Assert.Equal(islands, Pm.lastReachabilityIslands.Count);
		Assert.Equal(party, Party.Select(p => Pm.GetPathingIsland(p.character.tilePos)).ToArray());
	}

	[Fact]
	public void DiggingAPitCutsItsFloorOffAfterTheNextPass()
	{
		var terrain = Manager<TerrainManager>.Instance;
		Character ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
		// Picks the first surface tile 6 to 25 steps away diagonally that the ruler can reach and
		// that is more than 4 tiles from every party member, so the pit does not open under
		// anyone.
		TilePos top = Enumerable.Range(6, 20).Select(d => Surface(ruler.tilePos + new TilePos(d, 0, d)))
			.First(t => Pm.IsWalkableAndReachable(ruler, t) && Party.All(p => (p.character.tilePos - t).magnitude > 4));
		TilePos floor = top;
		// Three steps down from top dig out three tiles. If the ground height there was h, then
		// top is at h+1 and floor ends at h-2.
		for (int i = 0; i < 3; i++)
		{
			floor += TilePos.StepYNeg;
			terrain.Dig(floor, TerrainTileType.Empty, null, 1e6f);
		}
		// After digging h, h-1 and h-2, the height is h-3, which is floor.y - 1.
		Assert.Equal(floor.y - 1, terrain.GetHeight(floor.x, floor.z));
		// The floor tile was solid during the last pass, so it has no island until a new pass
		// runs.
		Assert.Equal(-1, Pm.GetPathingIsland(floor));

		Pm.PerformReachabilityQuery(int.MaxValue);
		// top now hangs four tiles above the new ground and so has no island. The floor does get
		// one, but the ruler cannot reach it across the three-tile walls.
		Assert.Equal(-1, Pm.GetPathingIsland(top));
		Assert.NotEqual(-1, Pm.GetPathingIsland(floor));
		Assert.False(Pm.IsWalkableAndReachable(ruler, floor));
		TilePos spot = TilePos.Invalid;
		Assert.True(Pm.ClosestNavSpot(ruler, floor, ref spot, BlockingQuery.Movement, cellLimit: 1000)); // flat ground 3 up lies past the 100 cells nearest the floor
		Assert.NotEqual(floor, spot);
		Assert.True(Pm.IsWalkableAndReachable(ruler, spot));
	}

	/// <summary>
	/// The tile one above the terrain height at that column, which is where a character would
	/// stand.
	/// </summary>
	static TilePos Surface(TilePos t) => new TilePos(t.x, Manager<TerrainManager>.Instance.GetHeight(t.x, t.z) + 1, t.z);
}

using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>Fighting fires: the Fire Fighting job's characters put out the fires of a zone the Work tab's Fight Fire drags.</summary>
[Collection("Game")]
public class FireFightingTests : IClassFixture<FastWorld>
{
	[Fact]
	public void WorkFightFireDraggedOverAFireAwayFromHomeMakesAZoneWhoseFiresTheFireFightersPutOut()
	{
		var ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
		var fires = Manager<FireManager>.Instance;
		var terrain = Manager<TerrainManager>.Instance;
		var commands = Manager<CommandManager>.Instance;
		ToolsTests.OpenDebug();
		Tool("Debug", "Weather", "Dry"); // no rain nor snow to put the fires out
		Tool("Debug", "Fire", "Spawn");
		SettleCamera();
		// Four fires on grass that has dried, left to spread, away from home (nothing built yet): nobody is sent to them.
		var grass = ToolsTests.GrassAround(ruler, 3, 4, 5, 6);
		var around = ruler.tilePos;
		Run(Key.F4, () => grass.Count(t => terrain.TileWetness(t + TilePos.StepYNeg) == 0f) >= 4, 900);
		grass = grass.Where(t => terrain.TileWetness(t + TilePos.StepYNeg) == 0f).ToList();
		// A fire on ground the mouse missed, or that went out at once, lights nothing: then four more.
		for (int round = 0; round < 3 && ToolsTests.Burning(around, 12).Count <= 4; round++)
		{
			foreach (var tile in grass.Skip(4 * round).Take(4)) { PointAt(tile); Click(0); }
			GameScene.RunUntil(() => ToolsTests.Burning(around, 12).Count > 4, 300);
		}
		ToolsTests.CloseTools();
		Assert.DoesNotContain(commands.commands, c => c is FightFireCommand);

		// Work → Fight Fire dragged over one (the camera brought over it first, its ground and the square's corners shown):
		// a Fire Fighting Zone, whose fires the fire fighters take as work.
		TilePos Ground(int x, int z) => new TilePos(x, terrain.GetHeight(x, z) + 1, z);
		var burning = ToolsTests.Burning(around, 12).Where(t => !Manager<ZoneManager>.Instance.home.tiles.Contains(terrain.FloorBelow(t))).First(t =>
		{
			Manager<CameraManager>.Instance.FocusOn(t);
			SettleCamera();
			return new[] { Ground(t.x, t.z), Ground(t.x - 2, t.z - 2), Ground(t.x + 2, t.z + 2) }.All(Shows);
		});
		Tool("Work", "Fight Fire");
		Drag(Ground(burning.x - 2, burning.z - 2), Ground(burning.x + 2, burning.z + 2));
		Manager<ToolsManager>.Instance.DeactivateAll();
		var zone = Assert.IsType<FightFireCommandZone>(Manager<ZoneManager>.Instance.GetZone(terrain.FloorBelow(burning), Manager<ZoneManager>.Instance.GetType("Fire Fighting Zones")));
		bool InZone(TilePos t) => zone.tiles.Contains(terrain.FloorBelow(t));
		// Fought out: a fire of the zone that goes out while a character with the Fire Fighting job fights it for the
		// kingdom (not sent to it), until none of the zone burns.
		var characters = Manager<FactionManager>.Instance.playerFaction.characters;
		var fought = new HashSet<TilePos>();
		int putOut = 0;
		Run(Key.F4, () =>
		{
			putOut += fought.Count(t => !fires.OnFire(t));
			fought = characters.Where(c => c.commands.jobs.Contains(commands.fireFightingJob) && c.bodyVerbs.verb is FightFireVerb)
				.Select(c => c.commands.command).OfType<FightFireCommand>().Where(f => f.faction != null && InZone(f.tile)).Select(f => f.tile).ToHashSet();
			return putOut > 0 && !ToolsTests.Burning(around, 12).Any(InZone);
		}, 3000);
	}
}

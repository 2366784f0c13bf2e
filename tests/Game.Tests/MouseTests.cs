using System.Linq;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>The player's mouse over the ground: ordering the selected character by a right click on a tile.</summary>
[Collection("Game")]
public class MouseTests
{
	[Fact]
	public void RightClickOnTheGroundSendsTheSelectedRulerThere()
	{
		var game = Start();
		var ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler.character;
		// The ruler's portrait: a click selects him, a second one brings the camera over him.
		var portrait = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == ruler);
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		Assert.Equal(new ActorBehavior[] { ruler.behavior }, Manager<SelectionManager>.Instance.selected);
		SettleCamera();

		// A ground tile six tiles away that the ruler can reach and the mouse can be put over (the tile the game finds under it).
		var terrain = Manager<TerrainManager>.Instance;
		var target = Enumerable.Range(-6, 13).SelectMany(dx => Enumerable.Range(-6, 13), (dx, dz) => (dx, dz))
			.Where(d => System.Math.Max(System.Math.Abs(d.dx), System.Math.Abs(d.dz)) == 6)
			.Select(d => (x: ruler.tilePos.x + d.dx, z: ruler.tilePos.z + d.dz))
			.Select(t => new TilePos(t.x, terrain.GetHeight(t.x, t.z) + 1, t.z))
			.First(t =>
			{
				PointAt(t);
				TilePos under = TilePos.Invalid;
				Vector3 exact = Vector3.zero;
				return Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t
					&& Manager<PathingManager>.Instance.IsWalkableAndReachable(ruler, t);
			});
		PointAt(target);
		Click(1);
		Assert.IsType<GotoCommand>(ruler.commands.command);
		Wait(() => ruler.tilePos == target, 900);
	}
}

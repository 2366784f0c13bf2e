using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Work orders on the wild, the dead and the tame, and a workbench's order rules, played as a user does: the order
/// given from the selection's buttons or a right-click's popup, the characters doing the work themselves.
/// </summary>
[Collection("Game")]
public class FarmingOrdersTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public FarmingOrdersTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>How many whole items of the name there are anywhere (on the ground, carried, in props).</summary>
	static int Total(string item) => Manager<ItemManager>.Instance.items.Where(i => i.type.definition.GetName() == item && !i.partial).Sum(Count);

	/// <summary>Escape, when something is selected: it drops the selection (with nothing selected it opens the menu).</summary>
	static void Deselect()
	{
		if (Manager<SelectionManager>.Instance.selected.Count > 0)
			Press(Key.Escape);
	}

	/// <summary>A marquee around the actor until it is what is selected (a character standing over it is picked first).</summary>
	static void Select(Actor actor)
	{
		for (int i = 0; i < 10 && !Manager<SelectionManager>.Instance.selected.Contains(actor.behavior); i++)
		{
			Deselect();
			Frames(30);
			FarmingTests.BoxSelect(actor);
		}
		Assert.Contains(actor.behavior, Manager<SelectionManager>.Instance.selected);
	}

	/// <summary>The selection window's shown command button with this caption.</summary>
	static UIIconButtonBehavior CommandButton(string caption) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIIconButtonBehavior>().FirstOrDefault(b => !b.IsHidden() && b.GetText() == caption);

	/// <summary>Play.Run at the fastest speed, answering the conversations the story brings meanwhile (each holds time still) with their first answer.</summary>
	static void WaitAnswering(Func<bool> done, int frames) =>
		Run(Key.F4, () =>
		{
			Manager<UIManager>.Instance.sceneStack.OfType<UIScriptableConversationScene>().FirstOrDefault()?.GetComponentsInChildren<UIButtonBehavior>()
				.FirstOrDefault(b => !b.IsHidden() && !string.IsNullOrEmpty(b.GetText()))?.LeftClick();
			return done();
		}, frames);

	/// <summary>Whether the ruler can walk up beside the tile.</summary>
	static bool NextToReachable(TilePos t) =>
		new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Any(d => Manager<PathingManager>.Instance.IsWalkableAndReachable(Ruler, new TilePos(t.x + d.Item1, t.y, t.z + d.Item2)));

	[Fact]
	public void ABerryBushGivenTheForageOrderIsPickedIntoBerries()
	{
		var bush = Manager<FoliageManager>.Instance.ClosestFoliageByPred(Ruler.pos, f => f.type.name == "Berry Bush" && f.fruit.stage?.itemType != null
			&& !Manager<PropManager>.Instance.LayerHidden(f.tilePos) && NextToReachable(f.tilePos), 200f);
		Assert.NotNull(bush);
		int berries = Total("Octoberberries");
		Select(bush);
		CommandButton("Forage").LeftClick();
		Frames();
		Assert.IsType<ForageFruitCommand>(bush.fruit.pickCommand);
		Deselect();
		WaitAnswering(() => Total("Octoberberries") > berries, 3000);
	}
}

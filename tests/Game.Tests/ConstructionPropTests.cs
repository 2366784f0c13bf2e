using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// A built prop handled as a user does (Place Complete off): selected with a click on it, then moved, repaired,
/// dismantled and rebuilt through its buttons in the selection panel, the characters doing the work; and stairs built.
/// </summary>
[Collection("Game")]
public class ConstructionPropTests : IClassFixture<FastWorld>
{
	readonly FastWorld world;

	public ConstructionPropTests(FastWorld world) => this.world = world;

	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>Free ground tiles at this distance from the ruler (Play.FreeGround) no test took; each is marked taken.</summary>
	IEnumerable<TilePos> FreeTiles(int distance)
	{
		foreach (var t in FreeGround(Ruler, distance).Where(t => !world.taken.Contains(t)))
		{
			world.taken.Add(t);
			yield return t;
		}
	}

	/// <summary>A stool placed from the Build tab on a free tile and built by the characters from wood dropped beside it.</summary>
	PropActor BuiltStool()
	{
		var tiles = FreeTiles(3).Take(2).ToArray();
		Spawn("Wood", 2, tiles[1]);
		Tool("Build", "Furniture", "Stool");
		var stool = ClickUntilPlaced(tiles[0], "Stool");
		Manager<ToolsManager>.Instance.DeactivateAll();
		Run(Key.F4, () => stool.buildComplete, 3000);
		return stool;
	}

	/// <summary>
	/// Clicks the prop where it shows and no character stands in front of it (the click would select the character),
	/// again after a while until it is the one selected.
	/// </summary>
	static void Select(Actor prop)
	{
		var selected = Manager<SelectionManager>.Instance.selected;
		for (int tries = 0; tries < 20 && !(selected.Count == 1 && selected[0].actor == prop); tries++)
		{
			if (TryPointAt(prop))
				Click(0);
			Frames(10);
		}
		Assert.True(selected.Count == 1 && selected[0].actor == prop, prop.GetName() + " not selected");
	}

	/// <summary>Clicks the issue button of the selection panel's command row with this name (e.g. "Repair").</summary>
	static void Issue(string command)
	{
		var label = ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>()
			.Single(l => l.GetText() == command && l.gameObject.activeInHierarchy && l.transform.parent.GetComponentInChildren<UIIconButtonBehavior>() != null);
		var button = label.transform.parent.GetComponentInChildren<UIIconButtonBehavior>();
		Assert.True(button.IsUsable(), command + " can't be issued");
		button.LeftClick();
		Frames();
	}

	/// <summary>
	/// Clicks the tile with the Build tab's type chosen until a prop of it is placed there (a click the moment a
	/// character walks in front of the tile misses, and a player clicks again); the prop placed.
	/// </summary>
	static PropActor ClickUntilPlaced(TilePos tile, string type)
	{
		for (int tries = 0; tries < 5 && Placed(tile, type) == null; tries++)
		{
			PointAt(tile);
			Frames(2);
			Click(0);
		}
		Assert.True(Placed(tile, type) != null, type + " not placed at " + tile);
		return Placed(tile, type);
	}

	/// <summary>The prop of this type placed on the tile (not the tool's ghost under the mouse), or null.</summary>
	static PropActor Placed(TilePos tile, string type)
	{
		PropActor found = null;
		Manager<PropManager>.Instance.VisitPropsAt(p => { if (p.type.name == type) found = p; }, tile, PropState.PlacedStartedOrCompleted);
		return found;
	}

	/// <summary>Whether the chosen build tool's ghost shows on the tile with the mouse over it.</summary>
	static bool GhostOn(TilePos tile)
	{
		PointAt(tile);
		Frames(2);
		return Manager<PropManager>.Instance.previewActors.Any(a => a.tilePos == tile);
	}

	[Fact]
	public void ABuiltStoolIsMovedByTheCharactersCratedCarriedAndPlacedAtTheSpotClicked()
	{
		var stool = BuiltStool();
		var to = FreeTiles(4).First();
		Select(stool);
		Buttons("Move").Single().LeftClick(); // PropManager.Place: the stool's ghost follows the mouse
		PointAt(to);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Assert.IsType<MovePropCommand>(stool.constructionCommand);

		Run(Key.F4, () => stool.inCrate != null, 3000); // crated where it stood
		Run(Key.F4, () => stool.inCrate == null && stool.tilePos == to, 3000);
		Assert.True(stool.buildComplete);
		Assert.Same(stool, PropAt(to, "Stool"));
	}

	[Fact]
	public void ADamagedStoolIsRepairedByTheCharactersWithWoodTheyFetch()
	{
		var stool = BuiltStool();
		Spawn("Wood", 2, FreeTiles(3).First());
		stool.Damage(null, stool.GetMaxHealth() * 0.5f); // as a blow in a fight: half its health, above where repair is issued by itself
		Assert.Null(stool.constructionCommand);
		Select(stool);
		Issue("Repair");
		Assert.IsType<RepairPropCommand>(stool.constructionCommand);

		Run(Key.F4, () => stool.constructionCommand == null, 3000);
		Assert.True(Mathf.RoundToInt(stool.health) >= Mathf.RoundToInt(stool.GetMaxHealth() * 0.75f));
	}

	[Fact]
	public void ADismantledStoolIsTakenApartByTheCharacters()
	{
		var stool = BuiltStool();
		Select(stool);
		Issue("Dismantle");
		Assert.IsType<DismantlePropCommand>(stool.constructionCommand);

		Run(Key.F4, () => stool.destroyed, 3000);
		Assert.Null(PropAt(stool.tilePos, "Stool"));
	}

	[Fact]
	public void ARebuiltStoolIsTakenApartAndBuiltAgainByTheCharacters()
	{
		var stool = BuiltStool();
		Spawn("Wood", 2, FreeTiles(3).First());
		Select(stool);
		Issue("Rebuild");
		Assert.IsType<RebuildPropCommand>(stool.constructionCommand);

		Run(Key.F4, () => !stool.buildComplete, 3000); // taken apart first
		Run(Key.F4, () => stool.buildComplete && stool.constructionCommand == null, 3000);
		Assert.False(stool.destroyed);
	}

	[Fact]
	public void ADismantleAtFullSkillGivesBackItsShareOfTheBuildItemsOnce()
	{
		var stool = BuiltStool();
		int wood = Loose("Wood");
		var progress = new List<float>();
		while (stool.buildStarted && progress.Count < 10) // DismantlePropVerb's steps, a fifth of its health each, until it breaks to its blueprint
		{
			progress.Add(stool.dismantleProgress);
			stool.Dismantle(Ruler, 0.2f, 1f);
		}
		Assert.False(stool.buildStarted);
		Assert.Equal(progress.OrderBy(p => p), progress); // never back
		Assert.Equal(wood + 1, Loose("Wood")); // three quarters of its two, floored
	}

	[Fact]
	public void StairsBuiltFromTheBuildTabBesideAFloorLeadALevelUp()
	{
		var tiles = Enumerable.Range(2, 10).SelectMany(d => FreeGround(Ruler, d)).ToList();
		Spawn("Wood", 4, FreeTiles(3).First());

		// The stairs' foot, a floor on the ground beside it where the floor's ghost shows under the mouse: the floor tool
		// also takes the tile above a slope in front of the one pointed at (a floor may overhang a slope).
		Tool("Build", "Floors", "Wooden Floor");
		var t = tiles.First(c => tiles.Contains(c + TilePos.StepZPos) && !world.taken.Contains(c) && !world.taken.Contains(c + TilePos.StepZPos) && GhostOn(c + TilePos.StepZPos));
		world.taken.UnionWith(new[] { t, t + TilePos.StepZPos });
		ClickUntilPlaced(t + TilePos.StepZPos, "Wooden Floor");
		Tool("Build", "Stairs", "Wooden Stairs"); // as turned at first: climbing from the floor's side toward -z
		var stairs = ClickUntilPlaced(t, "Wooden Stairs");
		Manager<ToolsManager>.Instance.DeactivateAll();
		Assert.Equal(0, stairs.rot.iyaw);

		Run(Key.F4, () => stairs.buildComplete && PropAt(t + TilePos.StepZPos, "Wooden Floor").buildComplete, 3000);
		Assert.Equal(PathingManager.RampFromDelta(TilePos.StepZNeg + TilePos.StepYPos), Manager<PathingManager>.Instance.GetRamp(t));
		Assert.Equal(t.y + 1.1f, stairs.FloorHeight(new Vector3(t.x + 0.5f, t.y, t.z)), 3); // its top, a level up
	}

	[Fact]
	public void ACratedStoolIsUncratedByTheCharactersWhereItsCrateIsPlaced()
	{
		var stool = BuiltStool();
		var to = FreeTiles(4).First();
		Select(stool);
		Issue("Crate");
		Assert.IsType<CratePropCommand>(stool.constructionCommand);
		Run(Key.F4, () => stool.inCrate?.inActor != null, 3000); // packed into a crate dropped where it stood

		Select(stool.inCrate.inActor);
		Buttons("Uncrate").Single().LeftClick(); // PropCrateInstancedItem.Place: the stool's ghost follows the mouse
		PointAt(to);
		Frames(2);
		Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Assert.IsType<UncratePropCommand>(stool.newPlacement.constructionCommand);

		Run(Key.F4, () => stool.inCrate == null && stool.tilePos == to, 3000);
		Assert.True(stool.buildComplete);
	}
}

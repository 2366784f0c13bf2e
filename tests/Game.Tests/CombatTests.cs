using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;

/// <summary>
/// Combat, prisoners and care, taking control, breaches and the catapult, played as a user does: the Debug tab spawns
/// the foes, the tactics and control keys and the mouse give the orders, and the characters do the rest.
/// </summary>
[Collection("Game")]
public class CombatTests
{
	static Character Ruler => Manager<KingdomManager>.Instance.playerKingdom.ruler.character;

	/// <summary>
	/// Ground tiles on the square ring at this distance from the character that the mouse can point at and the
	/// character can reach.
	/// </summary>
	static IEnumerable<TilePos> Tiles(Character from, int distance)
	{
		var terrain = Manager<TerrainManager>.Instance;
		TilePos at = from.tilePos;
		foreach (var (dx, dz) in Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance))
		{
			var t = new TilePos(at.x + dx, terrain.GetHeight(at.x + dx, at.z + dz) + 1, at.z + dz);
			PointAt(t);
			TilePos under = TilePos.Invalid;
			Vector3 exact = Vector3.zero;
			if (Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t
				&& Manager<PathingManager>.Instance.IsWalkableAndReachable(from, t))
				yield return t;
		}
	}

	/// <summary>Selects the character by a click on its portrait.</summary>
	static void SelectByPortrait(ManagerBehavior game, Character character)
	{
		var portrait = game.canvas.GetComponentsInChildren<PortraitUIWindowContents>().Single(p => p.character == character);
		portrait.GetComponentInChildren<UIButtonBehavior>().LeftClick();
		Assert.Contains(character.behavior, Manager<SelectionManager>.Instance.selected);
	}

	static List<Character> Characters()
	{
		var all = new List<Character>();
		Manager<CharacterManager>.Instance.VisitCharacters(c => all.Add(c));
		return all;
	}

	/// <summary>
	/// Opens the Debug tab (`), picks the entry under Characters, Spawn, and clicks the ground on the first tile at this
	/// distance from the ruler where something new appears; returns the characters that came.
	/// </summary>
	static List<Character> DebugSpawn(int distance, params string[] entry)
	{
		var before = Characters();
		Press(Key.Backquote);
		Tool("Debug", new[] { "Characters", "Spawn" }.Concat(entry).ToArray());
		List<Character> came = new List<Character>();
		foreach (var t in Tiles(Ruler, distance))
		{
			PointAt(t);
			Click(0);
			came = Characters().Except(before).ToList();
			if (came.Count > 0)
				break;
		}
		Press(Key.Escape);
		Press(Key.Escape);
		Press(Key.Backquote);
		return came;
	}

	[Fact]
	public void AHostileRaiderAndTheEnlistedFightUntilOneSideIsDown()
	{
		var game = Start();
		var raider = DebugSpawn(6, "Hostile", "Human").Single();
		Assert.IsType<RaidQuest>(raider.pawn.party.quest);
		SelectByPortrait(game, Ruler);
		Press(Key.G);
		Assert.True(Ruler.enlisted);
		Press(Key.F3);
		var battles = Manager<FactionManager>.Instance.activeBattles;
		Wait(() => battles.Count > 0, 1500);
		Wait(() => raider.downed || raider.dead || Ruler.downed || Ruler.dead, 6000);
	}
}

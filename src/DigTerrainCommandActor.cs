/*
 * Stands in the world for a dig command on one tile. The command's goal decides which preview
 * prefab is shown and is passed into every pathing query sent to TerrainManager: Hollow means
 * digging in, Empty means digging down. The selection panel shows the goal as "In" or "Down".
 * Picking a new value opens a popup, applies the choice to every selected dig actor and asks
 * CommandManager to refresh each one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DigTerrainCommandActor : CommandActor
{
	/// <summary>
	/// Gives the base command as a DigTerrainCommand. The `as` cast yields null for any other
	/// command type.
	/// </summary>
	public DigTerrainCommand digCommand
	{
		get
		{
			return command as DigTerrainCommand;
		}
	}

	/// <summary>
	/// Each option carries its TerrainTileType as the payload object, which TypeChosen casts back.
	/// </summary>
	private void ChooseType()
	{
		UISelectionPopupWindowContents uISelectionPopupWindowContents = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
		uISelectionPopupWindowContents.AddOption("In", TerrainTileType.Hollow, null);
		uISelectionPopupWindowContents.AddOption("Down", TerrainTileType.Empty, null);
		uISelectionPopupWindowContents.AddCallback(TypeChosen);
	}

	private void TypeChosen(string selection, object obj)
	{
		// The choice is applied to the whole selection, not only to this actor. Selected actors
		// that are not dig actors are skipped.
		for (int num = Manager<SelectionManager>.Instance.selected.Count - 1; num >= 0; num--)
		{
			DigTerrainCommandActor digTerrainCommandActor;
			if ((digTerrainCommandActor = Manager<SelectionManager>.Instance.selected[num].actor as DigTerrainCommandActor) != null)
			{
				digTerrainCommandActor.digCommand.SetGoal((TerrainTileType)obj);
				Manager<CommandManager>.Instance.RefreshCommandBehavior(digTerrainCommandActor);
			}
		}
	}

	public DigTerrainCommandActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public DigTerrainCommandActor(Command command, Vector3 pos)
		: base(command, pos)
	{
	}

	public override GameObject GetPrefab()
	{
		// A Hollow goal shows the hollow cell, unless layered view is on and the viewed layer
		// equals this tile's y. In that case, and for the Empty goal, the full cell is shown.
		if (digCommand.goal == TerrainTileType.Hollow && (!Manager<PropManager>.Instance.layered || Manager<PropManager>.Instance.layer != tilePos.y))
		{
			return Manager<TerrainManager>.Instance.GetMiningPrefab("HollowCell");
		}
		return Manager<TerrainManager>.Instance.GetMiningPrefab("FullCell");
	}

	public override bool CanPathTo(Actor actor, string interaction = null)
	{
		// Like the other pathing overrides here, this passes whether the goal is Empty as the
		// first flag and a constant true as the second, so reachability depends on the dig
		// direction.
		return Manager<TerrainManager>.Instance.CanPathTo(tilePos, actor, digCommand.goal == TerrainTileType.Empty, true);
	}

	public override Vector3 GetPathingTargetRefPos()
	{
		Actor actor = null;
		BlockingQuery query = BlockingQuery.Pathing;
		// The reference position is the tile resolved to a nav position with no actor, using the
		// Pathing query.
		return (Vector3)Manager<PathingManager>.Instance.ResolveNavPos(tilePos, actor, query);
	}

	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
	{
		Manager<TerrainManager>.Instance.GetPathingTargetPositions(tilePos, actor, positions, digCommand.goal == TerrainTileType.Empty, true);
	}

	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		return Manager<TerrainManager>.Instance.GetPathingTargetPos(tilePos, actor, from, out interactPos, digCommand.goal == TerrainTileType.Empty, true, firstValid);
	}

	public override float GetPathingTargetDistance(Actor actor, string interaction = null)
	{
		return Manager<TerrainManager>.Instance.GetPathingTargetDistance(tilePos, actor, digCommand.goal == TerrainTileType.Empty, true);
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		// Any goal other than Hollow is shown as "Down".
		visitor.VisitSharedChoiceProperty("Type", (digCommand.goal == TerrainTileType.Hollow) ? "In" : "Down", ChooseType, true, true);
	}
}

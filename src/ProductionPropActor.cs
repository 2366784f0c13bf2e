/*
 * Keeps a production prop's tile marked as blocked in PathingManager through loading, placement
 * and removal, and tells PathingManager to recheck the cell when building starts or the prop
 * breaks. It also holds the list of production commands queued on it. A queued command leaves the
 * list either through its onDestroy callback or through the per-tick sweep of destroyed entries.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Base class for props that produce command-like things
/// 
/// Placed, broken, loaded events manage adding/removing from pathing manager
/// </summary>
public class ProductionPropActor : FurniturePropActor
{
	public ProductionPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
	}

	public ProductionPropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	public override void Loaded()
	{
		base.Loaded();

		if(InWorld())
		{
			// Only a prop that is in the world is blocked again on load; placement blocks its tile
			// unconditionally.
			Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
		}
	}

	protected override void Placed()
	{
		base.Placed();
		Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
	}

	protected override void BuildStarted()
	{
		base.BuildStarted();
		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
	}

	protected override void RemoveFromWorld()
	{
		// Previews skip the unblock; real props clear their block before the base removal runs.
		if(!preview)
		{
			Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
		}

		base.RemoveFromWorld();
	}

	protected override void Broken(Actor by)
	{
		base.Broken(by);
		Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
	}

	#region commands

	public List<ProductionCommand> commands = new List<ProductionCommand>();

	public void QueueCommand(ProductionCommand command)
	{
		// Subscribing here lets a destroyed command take itself out of the list without waiting
		// for the next Tick.
		command.onDestroy += ProductionCommandCommandDestroyed;
		commands.Add(command);
	}

	void ProductionCommandCommandDestroyed(Command command)
	{
		commands.Remove(command as ProductionCommand);
	}
	#endregion

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Walks from the end so RemoveAt never shifts an unvisited entry into the index just
		// checked.
		for(int i = commands.Count - 1; i >= 0; i--)
		{
			if(commands[i].destroyed)
			{
				commands.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// The base returns 0 for every command; derived types override it to give their own figure.
	/// </summary>
	public virtual int InProgress(ProductionCommand command)
	{
		return 0;
	}
}


/*
 * Groups resting projectiles on one tile and keeps a player-faction collect command while any
 * remain. Adding an actor creates the command if none exists; removing the last actor cancels it
 * and destroys the tile unless a hit was registered less than 15 seconds ago.
 */
using System.Collections.Generic;

public class ProjectileTile
{

	public bool destroyed { get; private set; }

	public TilePos tilePos { get; private set; }
	public List<ProjectileActor> actors { get; private set; } = new List<ProjectileActor>();

	public TimeStamp safeAt { get; private set; }

	public CollectProjectilesCommand command { get; private set; }

	public void CreateCollectCommand()
	{
		command = new CollectProjectilesCommand(Manager<FactionManager>.Instance.playerFaction, this);
		// The command clears this reference itself when it is destroyed.
		command.onDestroy += ClearCommand;
	}

	public void ClearCommand(Command command)
	{
		this.command = null;
	}

	public void AddActor(ProjectileActor actor)
	{
		actors.Add(actor);
		if (command == null)
		{
			CreateCollectCommand();
		}
	}

	public void RemoveActor(ProjectileActor actor)
	{
		actors.Remove(actor);

		if (actors.Count == 0)
		{
			if (command != null)
			{
				command.Cancel();
				command = null;
			}

			// A zero safeAt, or a hit more than 15 seconds ago, lets an empty tile be destroyed; a
			// recent hit keeps it registered.
			if (safeAt.IsZero() || Manager<TimeManager>.Instance.seconds > safeAt)
			{
				Destroy();
			}
		}
	}

	/// <summary>
	/// Returns the first actor added that is still present, or null when the tile is empty.
	/// </summary>
	public ProjectileActor GetActor()
	{
		if (actors.Count > 0)
		{
			return actors[0];
		}
		return null;
	}

	public void RegisterHit()
	{
		this.safeAt = Manager<TimeManager>.Instance.seconds + 15f;
	}

	public void Destroy()
	{
		if (command != null)
		{
			command.Cancel();
			command = null;
		}

		Manager<ProjectileManager>.Instance.RemoveTile(this);
		destroyed = true;
	}

	/// <summary>
	/// Load constructor; it sets no fields and does not register the tile with the manager.
	/// </summary>
	public ProjectileTile(OctSaveInitializer initializer)
	{

	}

	public ProjectileTile(TilePos tilePos)
	{
		this.tilePos = tilePos;
		Manager<ProjectileManager>.Instance.AddTile(this);
	}
}

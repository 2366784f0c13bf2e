/*
 * Base for game managers. Each one registers itself with ManagerBehavior when constructed and
 * removes itself on Destroy. It gets empty virtual hooks for ticks, calendar events, tile changes
 * and the game lifecycle, which subclasses override. BeginInitialization and Initialized set the
 * initializing and initialized flags and update the status text around the manager's own setup.
 */
using Unity.Profiling;
using UnityEngine;

public class BaseManager : IOctSaveLoaded, IOctSavePostLoad
{
	[OctSaveIgnoreField]
	public ProfilerMarker profiler;
	public int version;
	public TimeStamp lastTick { get; private set; }
	public void SetLastTick(TimeStamp lastTick) { this.lastTick = lastTick; }

	public bool initializing { get; private set; }
	public bool initialized { get; private set; }
	public bool destroyed { get; private set; }

	public BaseManager()
	{
		ManagerBehavior.Instance.AddManager(this);
		// The profiler marker takes its name from ToString, which is the type name unless a
		// subclass overrides it; the status text uses the same name.
		profiler = new ProfilerMarker(ToString());
	}

	public virtual void Loaded() { }
	public virtual void PostLoad() { }

	public virtual void Tick(float dt) { }

	public virtual void Destroy()
	{
		// The destroyed flag is set before the manager unregisters itself.
		destroyed = true;
		ManagerBehavior.Instance.RemoveManager(this);
	}

	public virtual void LevelChanged() { }
	public virtual void NewSeason() { }
	public virtual void NewYear() { }
	public virtual void NewDay() { }
	public virtual void NewHour() { }

	public virtual void StripStartupSave() { }

	public virtual void FloorShifted(TilePos tilePos) { }
	public virtual void RoomUpdated(TilePos tilePos) { }
	public virtual void HomeUpdated(TilePos tilePos) { }
	public virtual void TileBlocked(TilePos tilePos) { }
	public virtual void TerrainRemoved(TilePos tilePos) { }
	public virtual void ResearchChanged() { }
	public virtual void SelectionChanged() { }

	public virtual void GenerateMap() { }
	public virtual void StartPlaying() { }
	public virtual void ClearMap() { }

	public virtual void NewGame()
	{
		// A new game stamps lastTick with the current game time.
		SetLastTick(TimeManager.Instance.seconds);
	}

	public virtual void ResetGame()
	{
		// Resetting returns version to 0 and lastTick to TimeStamp.Zero.
		version = 0;
		lastTick = TimeStamp.Zero;
	}

	public virtual void GameLoaded(string filename, string path = null) { }
	public virtual void SaveGame(string suffix) { }

	public virtual void BeginInitialization()
	{
		initializing = true;
		ManagerBehavior.Instance.SetStatus("Initializing " + this + "...");
	}

	public virtual bool Initialize()
	{
		return true;
	}

	public virtual void Initialized()
	{
		initialized = true;
		ManagerBehavior.Instance.SetStatus();
	}
}

/*
 * Tracks and simulates fires. Each fire is stored as a Fire value under a FireHandle in `fires`.
 * Fires without a FireActor are also indexed in a 33×33 grid of FireCell (8 units per cell) and by
 * TilePos in `tiles`, and actor-anchored fires are grouped per actor in `actorFires`. SpawnFire,
 * UpdateFire and RemoveFire keep these indexes in step, and UpdateFire rejects stale copies by
 * comparing the `update` counter. Each Tick sims FireActor fires, sorts cells by priority, lets up
 * to 32 active cells sim and 32 dirty cells rebuild, and re-checks one random fight command per
 * list; Sim changes a fire's volume according to its anchor and throws embers through SimEmber.
 */
using UnityEngine;
using System.Collections.Generic;

// Token: 0x020009C2 RID: 2498
public class FireManager : Manager<FireManager>
{
	// Token: 0x0400417F RID: 16767
	public const float MaxScale = 0.75f;

	// Token: 0x04004180 RID: 16768
	public const float Spacing = 0.5f;

	// Token: 0x04004181 RID: 16769
	public const float SoftCap = 65000f;

	// Token: 0x04004182 RID: 16770
	public const int DebugEntries = 32;

	// Token: 0x04004183 RID: 16771
	public const int SimCount = 32;

	// Token: 0x04004184 RID: 16772
	public const int CleanCount = 32;

	// Token: 0x04004185 RID: 16773
	public const int CellDim = 8;

	// Token: 0x04004186 RID: 16774
	[OctSaveIgnoreField]
	private ZoneType fightFireZoneType;

	// Token: 0x04004187 RID: 16775
	private FireBehavior prefab;

	// Token: 0x04004188 RID: 16776
	public static int CellsPerDim = OctoberMath.CeilToInt(32.125f);

	// Token: 0x04004189 RID: 16777
	private int nextHandle;

	// Token: 0x0400418A RID: 16778
	[OctSaveIgnoreField]
	private FireCell[] cells;

	// Token: 0x0400418B RID: 16779
	private Dictionary<FireHandle, Fire> fires = new Dictionary<FireHandle, Fire>();

	// Token: 0x0400418C RID: 16780
	[OctSaveIgnoreField]
	private Dictionary<Actor, ActorFire> actorFires = new Dictionary<Actor, ActorFire>();

	// Token: 0x0400418D RID: 16781
	private List<FightFireCommand> fightCommands = new List<FightFireCommand>();

	// Token: 0x0400418E RID: 16782
	private List<FightActorFireCommand> actorFightCommands = new List<FightActorFireCommand>();

	// Token: 0x0400418F RID: 16783
	private List<FireActor> fireActors = new List<FireActor>();

	// Token: 0x04004190 RID: 16784
	[OctSaveIgnoreField]
	private List<FireBehavior> fireBehaviors = new List<FireBehavior>();

	// Token: 0x04004191 RID: 16785
	[OctSaveIgnoreField]
	private Dictionary<TilePos, FireTile> tiles = new Dictionary<TilePos, FireTile>();

	// Token: 0x04004192 RID: 16786
	[OctSaveIgnoreField]
	private bool debugEnabled;

	// Token: 0x04004193 RID: 16787
	[OctSaveIgnoreField]
	private UIWorldText[] debugText = new UIWorldText[32];

	// Token: 0x04004194 RID: 16788
	[OctSaveIgnoreField]
	private bool debugPause;

	// Token: 0x04004195 RID: 16789
	[OctSaveIgnoreField]
	private bool debugStep;

	// Token: 0x04004196 RID: 16790
	[OctSaveIgnoreField]
	private TabToolEntry debugStepTool;

	// Token: 0x04004197 RID: 16791
	[OctSaveIgnoreField]
	private List<FireCell> priorityCells = new List<FireCell>();

	// Token: 0x04004198 RID: 16792
	[OctSaveIgnoreField]
	private List<FireCell> dirtyCells = new List<FireCell>();

	// Token: 0x06003483 RID: 13443 RVA: 0x00043F90 File Offset: 0x00042190
	public void AddActorFire(Actor actor, FireHandle handle)
	{
		// ActorFire is a value type: default(ActorFire) has its fields set directly. Every change
		// must therefore be written back into actorFires.
		ActorFire actorFire;
		if (!this.actorFires.TryGetValue(actor, out actorFire))
		{
			// The handle list is created together with the record, so later Add and Remove calls
			// never see a null list.
			actorFire = default(ActorFire);
			actorFire.handles = new List<FireHandle>();
			this.actorFires[actor] = actorFire;
		}
		// Fight commands are only created or cancelled here for actors using dynamic fire. Other
		// actors still get their handle recorded below.
		if (actor.UseDynamicFire())
		{
			// ShouldFightFiresOn is true for player-faction characters, or when the floor below
			// the actor lies in the home zone or a fight-fire zone.
			if (this.ShouldFightFiresOn(actor))
			{
				if (actorFire.fightCommand == null)
				{
					actorFire.fightCommand = new FightActorFireCommand(Manager<FactionManager>.Instance.playerFaction, actor);
				}
			}
			else if (actorFire.fightCommand != null)
			{
				actorFire.fightCommand.Cancel();
				actorFire.fightCommand = null;
			}
		}
		// There is no duplicate check. UpdateFire only calls this when a fire's anchor changes,
		// and PostLoad calls it once per loaded fire, so each handle is added once.
		actorFire.handles.Add(handle);
		// Written back because the struct holds fightCommand by value.
		this.actorFires[actor] = actorFire;
	}

	// Token: 0x06003484 RID: 13444 RVA: 0x00044050 File Offset: 0x00042250
	public void RemoveActorFire(Actor actor, FireHandle handle)
	{
		ActorFire actorFire;
		// An unknown actor or handle does nothing. When the last handle goes, the command is
		// cancelled and the whole record is dropped, so OnFire and IsBurning turn false.
		if (this.actorFires.TryGetValue(actor, out actorFire))
		{
			actorFire.handles.Remove(handle);
			if (actorFire.handles.Count == 0)
			{
				if (actorFire.fightCommand != null)
				{
					actorFire.fightCommand.Cancel();
				}
				this.actorFires.Remove(actor);
			}
		}
	}

	// Token: 0x06003485 RID: 13445 RVA: 0x000440B5 File Offset: 0x000422B5
	public void AddFightCommand(FightFireCommand fightCommand)
	{
		// Only player-faction commands are kept. Commands from other factions are never re-checked
		// by Tick.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(fightCommand.faction))
		{
			this.fightCommands.Add(fightCommand);
		}
	}

	// Token: 0x06003486 RID: 13446 RVA: 0x000440D3 File Offset: 0x000422D3
	public void RemoveFightCommand(FightFireCommand fightCommand)
	{
		// List.Remove ignores commands that were never added, such as those filtered out by
		// AddFightCommand.
		this.fightCommands.Remove(fightCommand);
	}

	// Token: 0x06003487 RID: 13447 RVA: 0x000440E2 File Offset: 0x000422E2
	public void AddActorFightCommand(FightActorFireCommand fightCommand)
	{
		if (Manager<FactionManager>.Instance.IsPlayerFaction(fightCommand.faction))
		{
			this.actorFightCommands.Add(fightCommand);
		}
	}

	// Token: 0x06003488 RID: 13448 RVA: 0x00044100 File Offset: 0x00042300
	public void RemoveActorFightCommand(FightActorFireCommand fightCommand)
	{
		this.actorFightCommands.Remove(fightCommand);
	}

	// Token: 0x06003489 RID: 13449 RVA: 0x0004410F File Offset: 0x0004230F
	public void AddFireActor(FireActor actor)
	{
		// Registering also instantiates the visual prefab when the actor has none yet.
		this.fireActors.Add(actor);
		this.RefreshFireBehavior(actor);
	}

	// Token: 0x0600348A RID: 13450 RVA: 0x00044124 File Offset: 0x00042324
	public void RemoveFireActor(FireActor actor)
	{
		this.fireActors.Remove(actor);
	}

	// Token: 0x0600348B RID: 13451 RVA: 0x00044133 File Offset: 0x00042333
	public void AddFireBehavior(FireBehavior behavior)
	{
		this.fireBehaviors.Add(behavior);
	}

	// Token: 0x0600348C RID: 13452 RVA: 0x00044141 File Offset: 0x00042341
	public void RemoveFireBehavior(FireBehavior behavior)
	{
		this.fireBehaviors.Remove(behavior);
	}

	// Token: 0x0600348D RID: 13453 RVA: 0x00044150 File Offset: 0x00042350
	public void MarkDirty(FireCell cell)
	{
		// List.Add does not check for duplicates, and Clean removes only the first matching entry.
		this.dirtyCells.Add(cell);
	}

	// Token: 0x0600348E RID: 13454 RVA: 0x0004415F File Offset: 0x0004235F
	public void Clean(FireCell cell)
	{
		this.dirtyCells.Remove(cell);
	}

	// Token: 0x170004CC RID: 1228
	// (get) Token: 0x0600348F RID: 13455 RVA: 0x0004416E File Offset: 0x0004236E
	// (set) Token: 0x06003490 RID: 13456 RVA: 0x00044176 File Offset: 0x00042376
	[field: OctSaveIgnoreField]
	public TabToolEntry spawnTool { get; private set; }

	// Token: 0x170004CD RID: 1229
	// (get) Token: 0x06003491 RID: 13457 RVA: 0x0004417F File Offset: 0x0004237F
	// (set) Token: 0x06003492 RID: 13458 RVA: 0x00044187 File Offset: 0x00042387
	public Mesh mesh { get; private set; }

	// Token: 0x170004CE RID: 1230
	// (get) Token: 0x06003493 RID: 13459 RVA: 0x00044190 File Offset: 0x00042390
	// (set) Token: 0x06003494 RID: 13460 RVA: 0x00044198 File Offset: 0x00042398
	public Material material { get; private set; }

	// Token: 0x06003495 RID: 13461 RVA: 0x000441A1 File Offset: 0x000423A1
	public override void BeginInitialization()
	{
		// Builds the debug tool tree: "Fire" with Spawn, World, Refresh and Debug below it, and
		// Pause and Step below Debug.
		base.BeginInitialization();
		TabToolEntry fireTool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Fire", null);
		// Tick tests spawnTool.IsActive() to place a fire at the clicked point.
		this.spawnTool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, fireTool, null, "Spawn", null);
		// Activating World calls SetWorldOnFire, which drops embers over a 255×255 grid of points.
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, fireTool, null, "World", null).SetModal(false).AddActivatedCallback(new System.Action(this.SetWorldOnFire));
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, fireTool, null, "Refresh", null).SetModal(false).AddActivatedCallback(new System.Action(this.Refresh));
		// Activation creates 32 world labels and deactivation destroys them. Tick only writes
		// labels while debugEnabled is set.
		TabToolEntry debugTool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, fireTool, null, "Debug", null).AddActivatedCallback(new System.Action(this.DebugShow)).AddDeactivatedCallback(new System.Action(this.DebugHide));
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Pause", null).SetModal(false).AddActivatedCallback(new System.Action(this.DebugPause));
		// Stored so that DebugPause can make Step usable only while paused.
		this.debugStepTool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Step", null).SetModal(false).AddActivatedCallback(new System.Action(this.DebugStep));
		// Without a prefab, mesh and material stay unset.
		if (this.prefab != null)
		{
			this.material = this.prefab.GetComponentInChildren<MeshRenderer>().sharedMaterial;
			this.mesh = this.prefab.GetComponentInChildren<MeshFilter>().mesh;
		}
		// CellsPerDim is CeilToInt(32.125) = 33, so this allocates 1089 cells, indexed as x + z*33
		// like CellIndex.
		this.cells = new FireCell[FireManager.CellsPerDim * FireManager.CellsPerDim];
		for (int i = 0; i < FireManager.CellsPerDim; i++)
		{
			for (int j = 0; j < FireManager.CellsPerDim; j++)
			{
				// Cell (i, j) gets origin ((i-16)*8, 0, (j-16)*8). For example i=0 gives -128 and
				// i=32 gives 128.
				FireCell fireCell = new FireCell(new Vector3(((float)i - 0.5f * (float)(FireManager.CellsPerDim - 1)) * 8f, 0f, ((float)j - 0.5f * (float)(FireManager.CellsPerDim - 1)) * 8f));
				this.cells[i + j * FireManager.CellsPerDim] = fireCell;
			}
		}
	}

	// Token: 0x06003496 RID: 13462 RVA: 0x000441D8 File Offset: 0x000423D8
	public override void NewGame()
	{
		base.NewGame();
		// Needs the cells array from BeginInitialization. Running NewGame first would throw on a
		// null array.
		foreach (FireCell fireCell in this.cells)
		{
			fireCell.NewGame();
		}
	}

	// Token: 0x06003497 RID: 13463 RVA: 0x0004420C File Offset: 0x0004240C
	public override void ResetGame()
	{
		base.ResetGame();
		// Walks from the end so the loop stays valid if Destroy takes the actor out of fireActors.
		for (int i = this.fireActors.Count - 1; i >= 0; i--)
		{
			this.fireActors[i].Destroy();
		}
		// SpawnFire pre-increments this counter, so the first handle after a reset is 1.
		this.nextHandle = 0;
		this.fires.Clear();
		this.dirtyCells.Clear();
		this.actorFires.Clear();
		this.tiles.Clear();
		// Cells are reset rather than rebuilt, so the array from BeginInitialization is kept.
		foreach (FireCell fireCell in this.cells)
		{
			fireCell.Reset();
		}
	}

	// Token: 0x06003498 RID: 13464 RVA: 0x00044298 File Offset: 0x00042498
	public override void PostLoad()
	{
		base.PostLoad();
		// actorFires is empty at this point. Each loaded actor command seeds a record that has no
		// handles yet, so AddActorFire below finds the command and will not create a second one.
		foreach (FightActorFireCommand fightActorFireCommand in this.actorFightCommands)
		{
			ActorFire actorFire;
			if (!this.actorFires.TryGetValue(fightActorFireCommand.target, out actorFire))
			{
				actorFire = default(ActorFire);
				actorFire.handles = new List<FireHandle>();
				actorFire.fightCommand = fightActorFireCommand;
				this.actorFires[fightActorFireCommand.target] = actorFire;
			}
		}
		// Rebuilds tile fight commands after a load. Each rebuilt FireTile is written back to
		// tiles.
		foreach (FightFireCommand fightFireCommand in this.fightCommands)
		{
			FireTile fireTile;
			// The tile record starts with the loaded command. AddToTile below then sees
			// fightCommand set and does not make another.
			if (!this.tiles.TryGetValue(fightFireCommand.tile, out fireTile))
			{
				fireTile.handles = new List<FireHandle>();
				fireTile.fightCommand = fightFireCommand;
				this.tiles[fightFireCommand.tile] = fireTile;
			}
		}
		// Re-indexes every loaded fire. A fire without a FireActor goes into its cell and tile.
		// Any fire whose anchor has an actor is also recorded under that actor, so a fire on a
		// non-dynamic actor appears in all three.
		foreach (KeyValuePair<FireHandle, Fire> keyValuePair in this.fires)
		{
			if (keyValuePair.Value.actor == null)
			{
				this.AddToCell(keyValuePair.Key);
				this.AddToTile((TilePos)keyValuePair.Value.toPos, keyValuePair.Key);
			}
			if (keyValuePair.Value.anchor.actor != null)
			{
				this.AddActorFire(keyValuePair.Value.anchor.actor, keyValuePair.Key);
			}
		}
	}

	// Token: 0x06003499 RID: 13465 RVA: 0x00044434 File Offset: 0x00042634
	private bool InBounds(Vector3 pos)
	{
		// The cell column is floor(x/8) + 16, valid in 0..32. So x is in bounds for [-128, 136):
		// x=-128 gives 0, x=135.9 gives 32, and x=136 gives 33, which is out of bounds.
		int num = OctoberMath.FloorToInt(pos.x / 8f) + FireManager.CellsPerDim / 2;
		if (num < 0)
		{
			return false;
		}
		if (num >= FireManager.CellsPerDim)
		{
			return false;
		}
		// The same test is applied to z; y is never checked.
		num = OctoberMath.FloorToInt(pos.z / 8f) + FireManager.CellsPerDim / 2;
		return num >= 0 && num < FireManager.CellsPerDim;
	}

	// Token: 0x0600349A RID: 13466 RVA: 0x00044498 File Offset: 0x00042698
	private int CellIndex(Fire fire)
	{
		// Fires carried by a FireActor have no cell. Callers treat -1 as "not in the grid" and
		// must not index cells with it.
		if (fire.actor != null)
		{
			return -1;
		}
		// Clamping folds any out-of-range toPos into an edge cell. Example: toPos (-3, y, 10)
		// gives x = floor(-0.375)+16 = 15 and z = floor(1.25)+16 = 17, so the index is 15 + 17*33
		// = 576.
		int num = Mathf.Clamp(OctoberMath.FloorToInt(fire.toPos.x / 8f) + FireManager.CellsPerDim / 2, 0, FireManager.CellsPerDim - 1);
		int num2 = Mathf.Clamp(OctoberMath.FloorToInt(fire.toPos.z / 8f) + FireManager.CellsPerDim / 2, 0, FireManager.CellsPerDim - 1);
		return num + num2 * FireManager.CellsPerDim;
	}

	// Token: 0x0600349B RID: 13467 RVA: 0x0004451C File Offset: 0x0004271C
	private void AddToCell(FireHandle handle)
	{
		Fire fire;
		// Reads the stored fire, so the handle must already be in `fires`; SpawnFire adds it
		// first. Unknown handles and actor-carried fires are ignored.
		if (this.fires.TryGetValue(handle, out fire) && fire.actor == null)
		{
			this.cells[this.CellIndex(fire)].AddHandle(handle);
		}
	}

	// Token: 0x0600349C RID: 13468 RVA: 0x00044564 File Offset: 0x00042764
	private void RemoveFromCell(FireHandle handle)
	{
		Fire fire;
		if (this.fires.TryGetValue(handle, out fire) && fire.actor == null)
		{
			// Also reads `fires`, so RemoveFire calls this before taking the handle out of the
			// dictionary.
			this.cells[this.CellIndex(fire)].RemoveHandle(handle);
		}
	}

	// Token: 0x0600349D RID: 13469 RVA: 0x000445B0 File Offset: 0x000427B0
	public FireHandle SpawnFire(FireAnchor anchor, Vector3 from, Vector3 to, float volume = 0.25f)
	{
		// Only the destination is bounds-checked. An out-of-bounds target stores nothing and
		// returns FireHandle.Invalid.
		if (this.InBounds(to))
		{
			// Handles come from a running counter, so Dictionary.Add below never meets a duplicate
			// key within one game.
			FireHandle fireHandle = new FireHandle(++this.nextHandle);
			Fire fire = new Fire(anchor, to, volume);
			// On a dynamic-fire actor the fire is carried by a new FireActor. Its coordinates
			// become relative: toPos is zero and fromPos is the start offset. Example: from
			// (2,0,0) and to (5,0,0) give fromPos (-3,0,0).
			if (fire.anchor.type == FireAnchorType.Actor && fire.anchor.actor.UseDynamicFire())
			{
				fire.actor = new FireActor(fireHandle, fire.anchor.actor, Random.insideUnitSphere);
				if (fire.actor.behavior)
				{
					fire.actor.UpdateOffset();
					fire.actor.behavior.transform.localScale = Vector3.one * fire.volume;
				}
				fire.fromPos = from - to;
				fire.toPos = Vector3.zero;
				// A nonzero travel distance sets t to 0 so Sim animates the move. With no
				// distance, t keeps the value the Fire constructor gave it.
				if (fire.fromPos.magnitude > 0f)
				{
					fire.t = 0f;
				}
			}
			else if ((to - from).magnitude > 0f)
			{
				fire.fromPos = from;
				fire.t = 0f;
			}
			this.fires.Add(fireHandle, fire);
			// Only fires without a FireActor are placed in the cell grid and the tile index.
			if (fire.actor == null)
			{
				this.AddToCell(fireHandle);
				this.AddToTile((TilePos)fire.toPos, fireHandle);
			}
			// Fires on non-dynamic actors are also tracked per actor, which lets RainHit, Fight
			// and BurnRate find them.
			if (anchor.type == FireAnchorType.Actor)
			{
				this.AddActorFire(anchor.actor, fireHandle);
			}
			return fireHandle;
		}
		return FireHandle.Invalid;
	}

	// Token: 0x0600349E RID: 13470 RVA: 0x000446E4 File Offset: 0x000428E4
	public void RainHit(Actor actor)
	{
		ActorFire actorFire;
		if (this.actorFires.TryGetValue(actor, out actorFire))
		{
			// Goes backwards because RainHit(handle) can call RemoveFire, which removes the handle
			// from this same list through RemoveActorFire.
			for (int i = actorFire.handles.Count - 1; i >= 0; i--)
			{
				this.RainHit(actorFire.handles[i]);
			}
		}
	}

	// Token: 0x0600349F RID: 13471 RVA: 0x00044730 File Offset: 0x00042930
	public void RainHit(TilePos tile)
	{
		FireTile fireTile;
		if (this.tiles.TryGetValue(tile, out fireTile))
		{
			// Backwards for the same reason: removing a fire takes its handle out of this tile's
			// list through RemoveFromTile.
			for (int i = fireTile.handles.Count - 1; i >= 0; i--)
			{
				this.RainHit(fireTile.handles[i]);
			}
		}
	}

	// Token: 0x060034A0 RID: 13472 RVA: 0x0004477C File Offset: 0x0004297C
	public bool NearbyFire(TilePos tile, out TilePos fireTile)
	{
		// Only the tile itself and its neighbour one TilePos.StepYPos away are checked. On a miss,
		// fireTile is set to TilePos.Invalid.
		if (this.tiles.ContainsKey(tile))
		{
			fireTile = tile;
			return true;
		}
		tile = tile.ClampedAdd(TilePos.StepYPos);
		if (this.tiles.ContainsKey(tile))
		{
			fireTile = tile;
			return true;
		}
		fireTile = TilePos.Invalid;
		return false;
	}

	// Token: 0x060034A1 RID: 13473 RVA: 0x000447C0 File Offset: 0x000429C0
	public void Fight(Actor actor, float delta)
	{
		ActorFire actorFire;
		if (this.actorFires.TryGetValue(actor, out actorFire))
		{
			// delta is a volume budget spent across the actor's fires, newest first. Example:
			// budget 0.4 with fires 0.25 (older) and 0.3 (newer): the 0.3 fire goes out with 0.1
			// left, then the 0.25 fire drops to 0.15 and the budget is spent.
			for (int i = actorFire.handles.Count - 1; i >= 0; i--)
			{
				delta = this.Fight(actorFire.handles[i], delta);
				if (delta <= 0f)
				{
					return;
				}
			}
		}
	}

	// Token: 0x060034A2 RID: 13474 RVA: 0x00044808 File Offset: 0x00042A08
	public void Fight(TilePos tile, float delta)
	{
		FireTile fireTile;
		if (this.tiles.TryGetValue(tile, out fireTile))
		{
			// Same budget logic for the fires indexed at one tile.
			for (int i = fireTile.handles.Count - 1; i >= 0; i--)
			{
				delta = this.Fight(fireTile.handles[i], delta);
				if (delta <= 0f)
				{
					return;
				}
			}
		}
	}

	// Token: 0x060034A3 RID: 13475 RVA: 0x0004484C File Offset: 0x00042A4C
	public float Fight(FireHandle handle, float delta)
	{
		// Returns the unspent part of delta. An unknown handle returns delta unchanged. A fire
		// reduced to exactly 0 is removed and leaves 0.
		Fire fire;
		if (this.fires.TryGetValue(handle, out fire))
		{
			fire.volume -= delta;
			if (fire.volume < 0f)
			{
				delta = -fire.volume;
				fire.volume = 0f;
			}
			else
			{
				delta = 0f;
			}
			if (fire.volume > 0f)
			{
				// The copy came straight from `fires`, so its update counter matches and
				// UpdateFire accepts it.
				this.UpdateFire(handle, fire);
			}
			else
			{
				this.RemoveFire(handle);
			}
		}
		return delta;
	}

	// Token: 0x060034A4 RID: 13476 RVA: 0x000448D4 File Offset: 0x00042AD4
	public void RainHit(FireHandle handle)
	{
		Fire fire;
		if (this.fires.TryGetValue(handle, out fire))
		{
			// Each hit removes 0.25 volume, floored at 0. A fire at 0.25 or less goes out in one
			// hit.
			fire.volume = Mathf.Max(fire.volume - 0.25f, 0f);
			if (fire.volume > 0f)
			{
				this.UpdateFire(handle, fire);
				return;
			}
			this.RemoveFire(handle);
		}
	}

	// Token: 0x060034A5 RID: 13477 RVA: 0x00044933 File Offset: 0x00042B33
	public Fire GetFire(FireHandle handle)
	{
		Fire fire;
		// Unknown handles yield Fire.Invalid instead of throwing.
		if (this.fires.TryGetValue(handle, out fire))
		{
			return fire;
		}
		return Fire.Invalid;
	}

	// Token: 0x060034A6 RID: 13478 RVA: 0x00044951 File Offset: 0x00042B51
	public bool FireActive(FireHandle handle)
	{
		return this.fires.ContainsKey(handle);
	}

	// Token: 0x060034A7 RID: 13479 RVA: 0x00044960 File Offset: 0x00042B60
	public bool OnFire(Actor actor)
	{
		// This is true while any record exists, including one PostLoad seeded from a fight command
		// with no handles.
		return this.actorFires.ContainsKey(actor);
	}

	// Token: 0x060034A8 RID: 13480 RVA: 0x0004496E File Offset: 0x00042B6E
	public bool OnFire(TilePos tile)
	{
		return this.tiles.ContainsKey(tile);
	}

	// Token: 0x060034A9 RID: 13481 RVA: 0x0004497C File Offset: 0x00042B7C
	public FireHandle GetHandleAt(Vector3 pos, float radius = 0.5f)
	{
		// Scans every tile in the box pos ± radius. It returns the first indexed fire whose pos
		// lies within radius, or Invalid. Fires carried by a FireActor are not in `tiles`, so they
		// are never found here.
		TilePos tilePos = (TilePos)(pos - Vector3.one * radius);
		TilePos tilePos2 = (TilePos)(pos + Vector3.one * radius);
		for (int i = tilePos.x; i <= tilePos2.x; i++)
		{
			for (int j = tilePos.y; j <= tilePos2.y; j++)
			{
				for (int k = tilePos.z; k <= tilePos2.z; k++)
				{
					TilePos key = new TilePos(i, j, k);
					FireTile fireTile;
					if (this.tiles.TryGetValue(key, out fireTile))
					{
						foreach (FireHandle fireHandle in fireTile.handles)
						{
							// The indexer throws if a tile lists a handle missing from `fires`.
							// UpdateFire and RemoveFire keep the two collections in step to
							// prevent that.
							if ((this.fires[fireHandle].pos - pos).magnitude <= radius)
							{
								return fireHandle;
							}
						}
					}
				}
			}
		}
		return FireHandle.Invalid;
	}

	// Token: 0x060034AA RID: 13482 RVA: 0x00044A94 File Offset: 0x00042C94
	public void UpdateFire(FireHandle handle, Fire fire)
	{
		Fire fire2;
		// Unknown handles are ignored, so a fire removed earlier in the same frame is not
		// re-added.
		if (this.fires.TryGetValue(handle, out fire2))
		{
			// Rejects stale copies. Each accepted update increments `update`. If a copy read at
			// update 3 arrives after another call stored update 4, it is dropped and does not
			// overwrite newer state.
			if (fire2.update != fire.update)
			{
				return;
			}
			fire.update++;
			// A fire at zero volume is removed instead of stored.
			if (fire.volume <= 0f)
			{
				this.RemoveFire(handle);
				return;
			}
			bool flag = false;
			// flag records that the fire is on a dynamic-fire actor. The fight-command check at
			// the end runs only in that case.
			if (fire.anchor.type == FireAnchorType.Actor && fire.anchor.actor.UseDynamicFire())
			{
				flag = true;
				// The anchor moved to another actor. The actor's pos is added to turn relative
				// coordinates back into world coordinates before the old FireActor is destroyed.
				if (fire.actor != null && fire.actor.attachedTo != fire.anchor.actor)
				{
					fire.fromPos += fire.actor.pos;
					fire.toPos += fire.actor.pos;
					fire.actor.Destroy();
					fire.actor = null;
				}
				// A new FireActor takes over. fromPos becomes relative to it and toPos is zero, so
				// the fire sits at the actor's origin.
				if (fire.actor == null)
				{
					fire.actor = new FireActor(handle, fire.anchor.actor, Random.insideUnitSphere);
					fire.fromPos -= fire.actor.pos;
					fire.toPos = Vector3.zero;
				}
				if (fire.actor.behavior)
				{
					fire.actor.UpdateOffset();
					fire.actor.behavior.transform.localScale = Vector3.one * fire.volume;
				}
			}
			else if (fire.actor != null)
			{
				fire.fromPos += fire.actor.pos;
				fire.toPos += fire.actor.pos;
				fire.actor.Destroy();
				fire.actor = null;
			}
			// The old cell is taken from the previous copy before the new one is stored. Moving
			// between a FireActor and the grid gives -1 on one side, so only the matching remove
			// or add runs.
			int num = this.CellIndex(fire2);
			this.fires[handle] = fire;
			int num2 = this.CellIndex(fire);
			if (num2 != num)
			{
				if (fire2.actor == null)
				{
					this.cells[num].RemoveHandle(handle);
				}
				if (fire.actor == null)
				{
					this.cells[num2].AddHandle(handle);
				}
			}
			else if (num != -1)
			{
				// Within the same cell, a fire still travelling (t < 1) marks the cell animated.
				// Any change marks it dirty for a rebuild. Actor fires (-1) touch no cell.
				if (fire.t < 1f)
				{
					this.cells[num].MarkAnimated();
				}
				this.cells[num].MarkDirty();
			}
			// Tile keys follow the same rule: TilePos.Invalid for fires carried by a FireActor, so
			// the fire is only removed from or added to real tiles.
			TilePos tilePos = (fire2.actor == null) ? (TilePos)fire2.toPos : TilePos.Invalid;
			TilePos tilePos2 = (fire.actor == null) ? (TilePos)fire.toPos : TilePos.Invalid;
			if (tilePos != tilePos2)
			{
				if (tilePos != TilePos.Invalid)
				{
					this.RemoveFromTile(tilePos, handle);
				}
				if (tilePos2 != TilePos.Invalid)
				{
					this.AddToTile(tilePos2, handle);
				}
			}
			// When the anchor changes, the handle moves between actor records. AddActorFire may
			// also create or cancel a fight command.
			if (fire2.anchor != fire.anchor)
			{
				if (fire2.anchor.type == FireAnchorType.Actor)
				{
					this.RemoveActorFire(fire2.anchor.actor, handle);
				}
				if (fire.anchor.type == FireAnchorType.Actor)
				{
					this.AddActorFire(fire.anchor.actor, handle);
				}
			}
			ActorFire actorFire;
			// Re-evaluates the player's fight command for the anchor actor even when the anchor
			// itself did not change, because the actor may have moved into or out of a fight-fire
			// area.
			if (flag && this.actorFires.TryGetValue(fire.anchor.actor, out actorFire))
			{
				if (this.ShouldFightFiresOn(fire.anchor.actor))
				{
					if (actorFire.fightCommand == null)
					{
						actorFire.fightCommand = new FightActorFireCommand(Manager<FactionManager>.Instance.playerFaction, fire.anchor.actor);
						this.actorFires[fire.anchor.actor] = actorFire;
						return;
					}
				}
				else if (actorFire.fightCommand != null)
				{
					actorFire.fightCommand.Cancel();
					actorFire.fightCommand = null;
					this.actorFires[fire.anchor.actor] = actorFire;
				}
			}
		}
	}

	// Token: 0x060034AB RID: 13483 RVA: 0x00044E30 File Offset: 0x00043030
	public void RemoveFire(FireHandle handle)
	{
		// A carried fire destroys its FireActor. A static fire leaves its tile and cell.
		// RemoveFromCell reads `fires`, so it runs before the Remove at the end.
		Fire fire;
		if (this.fires.TryGetValue(handle, out fire))
		{
			if (fire.actor != null)
			{
				fire.actor.Destroy();
			}
			else
			{
				this.RemoveFromTile((TilePos)fire.toPos, handle);
				this.RemoveFromCell(handle);
			}
			if (fire.anchor.type == FireAnchorType.Actor)
			{
				this.RemoveActorFire(fire.anchor.actor, handle);
			}
			this.fires.Remove(handle);
		}
	}

	// Token: 0x060034AC RID: 13484 RVA: 0x00044EB8 File Offset: 0x000430B8
	private void RemoveFromTile(TilePos tile, FireHandle handle)
	{
		FireTile fireTile;
		// Removing the last handle cancels the tile's command and deletes the tile, so
		// OnFire(tile) turns false. Otherwise the struct is written back.
		if (this.tiles.TryGetValue(tile, out fireTile))
		{
			fireTile.handles.Remove(handle);
			if (fireTile.handles.Count == 0)
			{
				if (fireTile.fightCommand != null)
				{
					fireTile.fightCommand.Cancel();
				}
				this.tiles.Remove(tile);
				return;
			}
			this.tiles[tile] = fireTile;
		}
	}

	// Token: 0x060034AD RID: 13485 RVA: 0x00044F34 File Offset: 0x00043134
	private void AddToTile(TilePos tile, FireHandle handle)
	{
		FireTile fireTile;
		// On a miss the out value is default, so the list must be created here.
		if (!this.tiles.TryGetValue(tile, out fireTile))
		{
			fireTile.handles = new List<FireHandle>();
		}
		fireTile.handles.Add(handle);
		// A command is created only once per tile, and only if the tile qualifies at that moment.
		// It is never cancelled here; Tick and IgnoreFiresAbove handle that.
		if (fireTile.fightCommand == null && this.ShouldFightFiresAt(tile))
		{
			fireTile.fightCommand = new FightFireCommand(Manager<FactionManager>.Instance.playerFaction, tile);
		}
		this.tiles[tile] = fireTile;
	}

	// Token: 0x060034AE RID: 13486 RVA: 0x00044FA8 File Offset: 0x000431A8
	private void DebugShow()
	{
		// Labels start at the origin. Tick moves them to the top priority cells while debugEnabled
		// is set.
		this.debugEnabled = true;
		for (int i = 0; i < 32; i++)
		{
			this.debugText[i] = Manager<UIManager>.Instance.AddWorldText(Vector3.zero, Vector3.zero);
		}
	}

	// Token: 0x060034AF RID: 13487 RVA: 0x00044FE8 File Offset: 0x000431E8
	private void DebugHide()
	{
		for (int i = 0; i < 32; i++)
		{
			// Relies on DebugShow having filled all 32 slots.
			Object.Destroy(this.debugText[i].gameObject);
			this.debugText[i] = null;
		}
		this.debugEnabled = false;
	}

	// Token: 0x060034B0 RID: 13488 RVA: 0x00045025 File Offset: 0x00043225
	private void DebugPause()
	{
		// Toggling pause enables Step only while paused.
		this.debugPause = !this.debugPause;
		this.debugStepTool.SetUsable(this.debugPause);
	}

	// Token: 0x060034B1 RID: 13489 RVA: 0x00045046 File Offset: 0x00043246
	private void DebugStep()
	{
		// One-shot flag. Tick clears it after one priority pass.
		this.debugStep = true;
	}

	// Token: 0x060034B2 RID: 13490 RVA: 0x00045050 File Offset: 0x00043250
	private bool CanBurnTerrain(Vector3 pos, out TilePos tile)
	{
		// Only Grass tiles burn, and only while TileBurned is below 1. If pos has no substance,
		// the tile 0.75 below is checked instead, so `tile` reports whichever tile was tested. A
		// non-grass substance at pos returns false without looking below.
		tile = (TilePos)pos;
		TerrainSubstance terrainSubstance = Manager<TerrainManager>.Instance.TileSubstance(tile);
		if (terrainSubstance != null)
		{
			if (terrainSubstance.name == "Grass")
			{
				return Manager<TerrainManager>.Instance.TileBurned(tile) < 1f;
			}
		}
		else
		{
			tile = (TilePos)(pos + Vector3.down * 0.75f);
			terrainSubstance = Manager<TerrainManager>.Instance.TileSubstance(tile);
			if (terrainSubstance != null && terrainSubstance.name == "Grass")
			{
				return Manager<TerrainManager>.Instance.TileBurned(tile) < 1f;
			}
		}
		return false;
	}

	// Token: 0x060034B3 RID: 13491 RVA: 0x000450F0 File Offset: 0x000432F0
	public FireAnchor GetAnchor(Collider collider, FireAnchor existing, bool isTransfer = false)
	{
		ActorBehavior componentInParent;
		// Actor colliders take precedence over terrain and water. Anything unrecognised gives
		// FireAnchor.None.
		if ((componentInParent = collider.GetComponentInParent<ActorBehavior>()) != null)
		{
			if (componentInParent.actor == null)
			{
				return FireAnchor.None;
			}
			if (componentInParent.actor.destroyed)
			{
				return FireAnchor.None;
			}
			if (!componentInParent.actor.CanFireHit())
			{
				return FireAnchor.None;
			}
			// If the fire already sits on this actor, the anchor is kept without the transfer or
			// limit checks, so an actor at its limit keeps the fires it has.
			if (existing.actor == componentInParent.actor)
			{
				return existing;
			}
			if (isTransfer && !componentInParent.actor.CanTransferFireTo())
			{
				return FireAnchor.None;
			}
			if (componentInParent.actor.UseDynamicFire())
			{
				int num = componentInParent.actor.DynamicFireLimit();
				ActorFire actorFire;
				// A positive DynamicFireLimit caps fires per actor. Example: limit 3 with 3
				// recorded handles returns None. A limit of 0 or less means no cap.
				if (num > 0 && this.actorFires.TryGetValue(componentInParent.actor, out actorFire) && actorFire.handles.Count >= num)
				{
					return FireAnchor.None;
				}
				return new FireAnchor(componentInParent.actor);
			}
			return new FireAnchor(componentInParent.actor);
		}
		else
		{
			TerrainBehavior componentInParent2;
			if ((componentInParent2 = collider.GetComponentInParent<TerrainBehavior>()) != null)
			{
				// Cap terrain is never an anchor.
				if (!componentInParent2.isCap)
				{
					return FireAnchor.Terrain;
				}
			}
			else if (collider.GetComponentInParent<WaterBehavior>() != null)
			{
				return FireAnchor.Water;
			}
			return FireAnchor.None;
		}
	}

	// Token: 0x060034B4 RID: 13492 RVA: 0x00045208 File Offset: 0x00043408
	public void UpdateAnchor(ref Fire fire, Actor ignore = null, bool isTransfer = true)
	{
		FireAnchor fireAnchor = FireAnchor.None;
		float num = 0f;
		// Looks at up to 25 colliders (the workspace size) within volume*0.5 of the fire.
		int num2 = Physics.OverlapSphereNonAlloc(fire.pos, fire.volume * 0.5f, FireManager.overlapWorkspace);
		for (int i = 0; i < num2; i++)
		{
			Collider collider = FireManager.overlapWorkspace[i];
			FireAnchor anchor = this.GetAnchor(collider, fire.anchor, isTransfer);
			if (anchor.type == FireAnchorType.Actor)
			{
				if (anchor.actor != ignore)
				{
					// Scores are 1 for a burnable actor, 0.1 for another actor, 0.5 for burnable
					// terrain and 0.25 for other terrain. Strict > keeps the first collider among
					// equal scores. The `ignore` actor is skipped.
					float num3 = anchor.actor.CanBurn() ? 1f : 0.1f;
					if (num3 > num)
					{
						fireAnchor = anchor;
						num = num3;
					}
				}
			}
			else if (anchor.type == FireAnchorType.Terrain)
			{
				TilePos tilePos;
				// Terrain burnability is tested at the fire's position, not at the collider, so
				// every terrain hit scores the same.
				float num3 = this.CanBurnTerrain(fire.pos, out tilePos) ? 0.5f : 0.25f;
				if (num3 > num)
				{
					fireAnchor = anchor;
					num = num3;
				}
			}
			else if (anchor.type == FireAnchorType.Water)
			{
				// Water wins at once, overriding any earlier pick. If nothing matches, the anchor
				// becomes None, and Sim then puts the fire out.
				fireAnchor = anchor;
				break;
			}
		}
		fire.anchor = fireAnchor;
	}

	// Token: 0x060034B5 RID: 13493 RVA: 0x00045338 File Offset: 0x00043538
	public float BurnRate(Actor actor)
	{
		float num = 0f;
		ActorFire actorFire;
		if (this.actorFires.TryGetValue(actor, out actorFire))
		{
			foreach (FireHandle key in actorFire.handles)
			{
				num += this.fires[key].volume;
			}
		}
		return num;
	}

	// Token: 0x060034B6 RID: 13494 RVA: 0x000453B4 File Offset: 0x000435B4
	public bool IsBurning(Actor actor)
	{
		return this.actorFires.ContainsKey(actor);
	}

	// Token: 0x060034B7 RID: 13495 RVA: 0x000453C4 File Offset: 0x000435C4
	public void SetWorldOnFire()
	{
		for (int i = -127; i < 128; i++)
		{
			for (int j = -127; j < 128; j++)
			{
				Vector3 from = new Vector4((float)i + (Random.value - 0.25f), 16f, (float)j + (Random.value - 0.25f));
				this.SimEmber(FireAnchor.None, from, Vector3.down, 33f, Random.value * 0.5f, false);
			}
		}
	}

	// Token: 0x060034B8 RID: 13496 RVA: 0x00045437 File Offset: 0x00043637
	private bool CanBurn(FireAnchor anchor, Vector3 pos)
	{
		if (anchor.type == FireAnchorType.Actor)
		{
			return anchor.actor.CanBurn();
		}
		TilePos tilePos;
		return anchor.type == FireAnchorType.Terrain && this.CanBurnTerrain(pos, out tilePos);
	}

	// Token: 0x060034B9 RID: 13497 RVA: 0x00045468 File Offset: 0x00043668
	private void Eject(FireHandle handle, float delay = 0f)
	{
		Fire fire = this.fires[handle];
		bool flag = true;
		bool flag2 = false;
		Vector3 a = fire.pos;
		FireAnchor fromAnchor = FireAnchor.None;
		// Throw distance grows with volume. Example: volume 0.25 gives 0.5 + 0.75 = 1.25.
		float num = 0.5f + fire.volume * 3f;
		Vector3 a2 = Vector3.zero;
		// The direction points outward from the actor's position and is flipped upward below.
		if (fire.anchor.actor != null)
		{
			a2 = fire.pos - fire.anchor.actor.pos;
		}
		if (a2.magnitude < 0f)
		{
			a2 = Random.onUnitSphere;
		}
		if (a2.y < 0f)
		{
			a2.y = -a2.y;
		}
		FireAnchor anchor = fire.anchor;
		// First the fire tries to re-anchor where it stands, ignoring its current actor and
		// without transfer checks. If it finds another anchor, only UpdateFire runs and the fire
		// does not move.
		if (anchor.actor != null)
		{
			this.UpdateAnchor(ref fire, anchor.actor, false);
			if (fire.anchor != FireAnchor.None && fire.anchor.actor != anchor.actor)
			{
				this.UpdateFire(handle, fire);
				return;
			}
		}
		// Fades with probability 1 - volume (0.75 at volume 0.25). It moves sideways by num, or
		// falls 8 units if that point is out of bounds.
		if (Random.value > fire.volume)
		{
			a2.y = 0f;
			a = fire.pos + a2 * num;
			if (!this.InBounds(a))
			{
				a = fire.pos + Vector3.down * 8f;
			}
			flag2 = true;
			fromAnchor = FireAnchor.Fade;
		}
		else
		{
			a = fire.pos + a2 * num;
			// Sweeps along the direction. The first hit with another non-None anchor at nonzero
			// distance decides. The fire lands there if the point is in bounds, as Fade if another
			// fire is within 0.5.
			int num2 = Physics.SphereCastNonAlloc(new Ray(fire.pos, a2), fire.volume * 0.5f, FireManager.hitWorkspace, num);
			if (num2 > 0)
			{
				for (int i = 0; i < num2; i++)
				{
					RaycastHit raycastHit = FireManager.hitWorkspace[i];
					Collider collider = raycastHit.collider;
					FireAnchor anchor2 = this.GetAnchor(collider, FireAnchor.None, false);
					if (anchor2.type != FireAnchorType.None && !(anchor2 == anchor) && raycastHit.distance != 0f)
					{
						Vector3 vector = (raycastHit.distance > 0f) ? raycastHit.point : fire.pos;
						if (this.InBounds(vector))
						{
							flag2 = true;
							a = vector;
							if (this.GetHandleAt(vector, 0.5f) != FireHandle.Invalid)
							{
								fromAnchor = FireAnchor.Fade;
							}
							else
							{
								fromAnchor = anchor2;
							}
						}
						// Clearing flag skips the downward search, even when the hit point was out
						// of bounds.
						flag = false;
						break;
					}
				}
			}
			if (flag)
			{
				// Nothing was hit on the way, so the fire drops straight down up to 33 units from
				// the end point.
				num2 = Physics.SphereCastNonAlloc(new Ray(a, Vector3.down), fire.volume * 0.5f, FireManager.hitWorkspace, 33f);
				if (num2 > 0)
				{
					for (int j = 0; j < num2; j++)
					{
						RaycastHit raycastHit2 = FireManager.hitWorkspace[j];
						Collider collider2 = raycastHit2.collider;
						FireAnchor anchor3 = this.GetAnchor(collider2, FireAnchor.None, false);
						if (anchor3.type != FireAnchorType.None && !(anchor3 == anchor))
						{
							Vector3 vector2 = (raycastHit2.distance > 0f) ? raycastHit2.point : a;
							if (!this.InBounds(vector2))
							{
								break;
							}
							flag2 = true;
							a = vector2;
							if (this.GetHandleAt(vector2, 0.5f) != FireHandle.Invalid)
							{
								fromAnchor = FireAnchor.Fade;
								break;
							}
							fromAnchor = anchor3;
							break;
						}
					}
				}
			}
		}
		// No landing point was found, so it fades sideways as in the random case.
		if (!flag2)
		{
			a2.y = 0f;
			a = fire.pos + a2 * num;
			if (!this.InBounds(a))
			{
				a = fire.pos + Vector3.down * 8f;
			}
			flag2 = true;
			fromAnchor = FireAnchor.Fade;
		}
		if (flag2)
		{
			fire.fromPos = fire.pos;
			fire.toPos = a;
			fire.anchor = fromAnchor;
			num = (fire.toPos - fire.fromPos).magnitude;
			if (num > 0f)
			{
				// A negative t delays the move. Example: delay 0.5 gives t = -0.5. Sim raises t by
				// elapsed seconds, so travel starts after 0.5 s and ends at 1.5 s. Fade volume
				// loss waits until t reaches 0.
				fire.t = -delay;
			}
		}
		this.UpdateFire(handle, fire);
	}

	// Token: 0x060034BA RID: 13498 RVA: 0x0004584C File Offset: 0x00043A4C
	private bool SimEmber(FireAnchor fromAnchor, Vector3 from, Vector3 dir, float dist, float volume, bool animated = true)
	{
		// Tries to start a fire at from + dir*dist and returns true only if it spawned one. With
		// animated false the new fire starts at its target and does not travel.
		Vector3 to = from + dir * dist;
		// An ember from an actor that lands back on the same actor spawns there, unless a fire
		// already lies within 0.5, which makes it give up.
		if (fromAnchor.type == FireAnchorType.Actor && this.InBounds(to))
		{
			int num = Physics.OverlapSphereNonAlloc(to, volume * 0.5f, FireManager.overlapWorkspace);
			if (num > 0)
			{
				for (int i = 0; i < num; i++)
				{
					if (this.GetAnchor(FireManager.overlapWorkspace[i], FireAnchor.None, false).actor == fromAnchor.actor)
					{
						if (this.GetHandleAt(to, 0.5f) == FireHandle.Invalid)
						{
							if (!animated)
							{
								from = to;
							}
							this.SpawnFire(fromAnchor, from, to, volume);
							return true;
						}
						return false;
					}
				}
			}
		}
		// Sweeps the ember's path, skipping hits on the source actor. The first hit with an anchor
		// settles the outcome.
		int num2 = Physics.SphereCastNonAlloc(new Ray(from, dir), volume * 0.5f, FireManager.hitWorkspace, dist);
		if (num2 > 0)
		{
			for (int j = 0; j < num2; j++)
			{
				RaycastHit raycastHit = FireManager.hitWorkspace[j];
				Collider collider = raycastHit.collider;
				FireAnchor anchor = this.GetAnchor(collider, FireAnchor.None, false);
				if (fromAnchor.type != FireAnchorType.Actor || anchor.actor != fromAnchor.actor)
				{
					if (anchor.type != FireAnchorType.None)
					{
						// With a positive hit distance the ember lands on the hit point if it is
						// in bounds and free; otherwise it fails.
						if (raycastHit.distance > 0f)
						{
							if (this.InBounds(raycastHit.point) && this.GetHandleAt(raycastHit.point, 0.5f) == FireHandle.Invalid)
							{
								if (!animated)
								{
									from = to;
								}
								this.SpawnFire(anchor, from, raycastHit.point, volume);
								return true;
							}
							return false;
						}
						else if (fromAnchor.type == FireAnchorType.None || !(anchor == fromAnchor))
						{
							if (this.GetHandleAt(to, 0.5f) == FireHandle.Invalid)
							{
								int num3 = Physics.OverlapSphereNonAlloc(to, volume * 0.5f, FireManager.overlapWorkspace);
								if (num3 > 0)
								{
									for (int k = 0; k < num3; k++)
									{
										FireAnchor anchor2 = this.GetAnchor(FireManager.overlapWorkspace[k], FireAnchor.None, false);
										if (anchor2 == anchor && (Random.value < 0.5f || this.CanBurn(anchor2, to)))
										{
											if (!animated)
											{
												from = to;
											}
											this.SpawnFire(anchor2, from, to, volume);
											return true;
										}
									}
								}
							}
							return false;
						}
					}
				}
			}
		}
		// Sideways embers that hit nothing fall up to 33 units. Purely vertical ones stop here
		// with false.
		if (dir.x != 0f || dir.z != 0f)
		{
			num2 = Physics.SphereCastNonAlloc(new Ray(to, Vector3.down), volume * 0.5f, FireManager.hitWorkspace, 33f);
			if (num2 > 0)
			{
				for (int l = 0; l < num2; l++)
				{
					RaycastHit raycastHit2 = FireManager.hitWorkspace[l];
					Collider collider2 = raycastHit2.collider;
					FireAnchor anchor3 = this.GetAnchor(collider2, FireAnchor.None, false);
					if (fromAnchor.type != FireAnchorType.Actor || anchor3.actor != fromAnchor.actor)
					{
						// A zero-distance hit falls back to the end point.
						Vector3 point = raycastHit2.distance > 0f ? raycastHit2.point : to;
						if (anchor3.type != FireAnchorType.None)
						{
							// Needs an in-bounds free spot, plus a 50% chance or a burnable
							// anchor.
							if (this.InBounds(point) && this.GetHandleAt(point, 0.5f) == FireHandle.Invalid && (Random.value < 0.5f || this.CanBurn(anchor3, point)))
							{
								if (!animated)
								{
									from = to;
								}
								this.SpawnFire(anchor3, from, point, volume);
								return true;
							}
							return false;
						}
					}
				}
			}
		}
		return false;
	}

	// Token: 0x060034BB RID: 13499 RVA: 0x00045BBC File Offset: 0x00043DBC
	private bool ShouldFightFiresOn(Actor actor)
	{
		Character character;
		// Player-faction characters always qualify. Other actors qualify by the tile they stand
		// on.
		if ((character = (actor as Character)) != null && Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
		{
			return true;
		}
		return this.ShouldFightFiresAt(actor.tilePos);
	}

	// Token: 0x060034BC RID: 13500 RVA: 0x00045BF0 File Offset: 0x00043DF0
	private bool ShouldFightFiresAt(TilePos tile)
	{
		// Qualifies when the floor below the tile is in the home zone or in any zone of
		// fightFireZoneType.
		TilePos key = Manager<TerrainManager>.Instance.FloorBelow(tile);
		return Manager<ZoneManager>.Instance.home.tiles.Contains(key) || Manager<ZoneManager>.Instance.GetZone(key, this.fightFireZoneType) != null;
	}

	// Token: 0x060034BD RID: 13501 RVA: 0x00045C44 File Offset: 0x00043E44
	public void FightFiresAbove(TilePos tile)
	{
		// Starts one tile below the given tile and climbs while the tile above is empty. It stops
		// at a Hollow tile or at y 16, giving each burning tile without a command a new one,
		// whether or not the tile qualifies.
		tile.y--;
		while (tile.y < 16)
		{
			FireTile fireTile;
			if (this.tiles.TryGetValue(tile, out fireTile) && fireTile.fightCommand == null)
			{
				fireTile.fightCommand = new FightFireCommand(Manager<FactionManager>.Instance.playerFaction, tile);
				this.tiles[tile] = fireTile;
			}
			if (Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Hollow)
			{
				break;
			}
			if (Manager<TerrainManager>.Instance.TileType(tile.ClampedAdd(TilePos.StepYPos)) != TerrainTileType.Empty)
			{
				break;
			}
			tile.y++;
		}
	}

	// Token: 0x060034BE RID: 13502 RVA: 0x00045CE0 File Offset: 0x00043EE0
	public void IgnoreFiresAbove(TilePos tile)
	{
		// Starts at the given tile. It cancels only commands whose tile no longer qualifies and
		// walks up by the same stop rules as FightFiresAbove.
		while (tile.y < 16)
		{
			FireTile fireTile;
			if (this.tiles.TryGetValue(tile, out fireTile) && fireTile.fightCommand != null && !this.ShouldFightFiresAt(tile))
			{
				fireTile.fightCommand.Cancel();
				fireTile.fightCommand = null;
				this.tiles[tile] = fireTile;
			}
			if (Manager<TerrainManager>.Instance.TileType(tile) == TerrainTileType.Hollow)
			{
				break;
			}
			if (Manager<TerrainManager>.Instance.TileType(tile.ClampedAdd(TilePos.StepYPos)) != TerrainTileType.Empty)
			{
				break;
			}
			tile.y++;
		}
	}

	// Token: 0x060034BF RID: 13503 RVA: 0x00045D80 File Offset: 0x00043F80
	public void Sim(FireHandle handle)
	{
		// The indexer throws for unknown handles. Zero or negative elapsed time leaves the fire
		// untouched, so calling twice in one instant is harmless.
		Fire fire = this.fires[handle];
		float num = (float)(Manager<TimeManager>.Instance.seconds - fire.lastSim);
		if (num > 0f)
		{
			TimeStamp lastSim = fire.lastSim;
			fire.lastSim = Manager<TimeManager>.Instance.seconds;
			// While travelling, t rises by one per second and is capped at 1. Fade fires lose
			// volume once t is no longer negative.
			if (fire.t < 1f)
			{
				fire.t += num;
				if (fire.t >= 1f)
				{
					fire.t = 1f;
				}
				if (fire.t >= 0f && fire.anchor.type == FireAnchorType.Fade)
				{
					fire.volume -= num;
				}
			}
			else
			{
				// Re-anchoring happens every 8 s, growing toward 32 s as the fire count nears
				// 65000. Lerp clamps the factor, so larger counts stay at 32. The offset spreads
				// handles: id 8 gives (0.25+0.5)%1 = 0.75 of a period.
				float num2 = Mathf.Lerp(8f, 32f, (float)this.fires.Count / 65000f);
				float num3 = (((float)(handle.id) / 32f + 0.5f) % 1f) * num2;
				int num4 = OctoberMath.FloorToInt((float)((lastSim + num3) / num2));
				int num5 = OctoberMath.FloorToInt((float)((fire.lastSim + num3) / num2));
				// Re-anchors when a period boundary (shifted by the offset) falls between lastSim
				// and now. Example: period 8, offset 6, lastSim 1, now 3 gives floor(7/8)=0 and
				// floor(9/8)=1, so it re-anchors.
				if (num4 != num5)
				{
					this.UpdateAnchor(ref fire, null, true);
				}
				if (fire.anchor.type == FireAnchorType.Fade)
				{
					fire.volume -= num;
				}
				else if (fire.anchor.type == FireAnchorType.Actor)
				{
					// Wetness removes 0.5 × wetness volume per second. A burnable actor takes
					// volume*0.05 burn per second and the fire grows 0.0125/s; otherwise the fire
					// shrinks 0.025/s.
					float num6 = fire.anchor.actor.Wetness();
					if (num6 > 0f)
					{
						fire.volume -= 0.5f * num6 * num;
					}
					if (fire.anchor.actor.CanBurn())
					{
						fire.anchor.actor.Burn(fire.volume * 0.05f * num);
						fire.volume += 0.0125f * num;
					}
					else
					{
						fire.volume -= 0.025f * num;
					}
				}
				else if (fire.anchor.type == FireAnchorType.Terrain)
				{
					TilePos tilePos;
					if (this.CanBurnTerrain(fire.pos, out tilePos))
					{
						Manager<TerrainManager>.Instance.Burn(tilePos, fire.volume * 0.05f * num);
						fire.volume += 0.0125f * num;
					}
					else
					{
						fire.volume -= 0.025f * num;
					}
					// tilePos comes from CanBurnTerrain, so wetness is read on the same tile that
					// was tested for burning.
					float num7 = Manager<TerrainManager>.Instance.TileWetness(tilePos);
					if (num7 > 0f)
					{
						fire.volume -= 0.5f * num7 * num;
					}
				}
				else if (fire.anchor.type == FireAnchorType.Water)
				{
					// Water and None anchors put the fire out at once.
					fire.volume = 0f;
				}
				else
				{
					fire.volume = 0f;
				}
				// Volume is capped at 0.75, the MaxScale value.
				fire.volume = Mathf.Min(fire.volume, 0.75f);
				if (fire.volume >= 0.25f)
				{
					// Ember attempts happen every 16 s, growing to 64 s with the fire count,
					// offset by the fraction of id/64. One attempt is made per boundary crossed.
					float num8 = Mathf.Lerp(16f, 64f, (float)this.fires.Count / 65000f);
					float num9 = (((float)handle.id / 64f % 1f) * num8);
					int num10 = OctoberMath.FloorToInt((float)((lastSim + num9) / num8));
					int num11 = OctoberMath.FloorToInt((float)((fire.lastSim + num9) / num8));
					for (int i = num10; i < num11; i++)
					{
						// Chance is volume - 0.25, so at most 0.5 at the cap. Example: volume 0.5
						// gives 25%.
						if (Random.value < fire.volume - 0.25f)
						{
							Vector3 dir = Random.onUnitSphere;
							if (dir.y < 0f)
							{
								dir.y = -dir.y;
							}
							// The direction is flipped into the upper hemisphere. Because volume
							// is at most 0.75, 0.1*volume is at most 0.075, so the ember volume is
							// always 0.1.
							this.SimEmber(fire.anchor, fire.pos, dir, 0.5f + fire.volume * 3f, Mathf.Max(0.1f * fire.volume, 0.1f), true);
						}
					}
				}
			}
			// The result is stored through UpdateFire, or the fire is removed once its volume is
			// spent.
			if (fire.volume > 0f)
			{
				this.UpdateFire(handle, fire);
				return;
			}
			this.RemoveFire(handle);
		}
	}

	// Token: 0x060034C0 RID: 13504 RVA: 0x00046174 File Offset: 0x00044374
	public void Refresh()
	{
		// Every cell is queued for rebuild; Tick then rebuilds at most 32 dirty cells per call.
		foreach (FireCell fireCell in this.cells)
		{
			fireCell.MarkDirty();
		}
	}

	// Token: 0x060034C1 RID: 13505 RVA: 0x000461A4 File Offset: 0x000443A4
	public void EjectActorFires(Actor actor, float delay = 0f)
	{
		ActorFire actorFire;
		if (this.actorFires.TryGetValue(actor, out actorFire))
		{
			// Backwards because Eject can move a fire to another anchor, which removes its handle
			// from this list.
			for (int i = actorFire.handles.Count - 1; i >= 0; i--)
			{
				this.Eject(actorFire.handles[i], delay);
			}
		}
	}

	// Token: 0x060034C2 RID: 13506 RVA: 0x000461F0 File Offset: 0x000443F0
	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Shader fire time runs on real time only while a diorama behaviour exists, and is 0
		// otherwise.
		if (DioramaBooth.Instance.dioramaBeh != null)
		{
			Shader.SetGlobalFloat("_UnscaledFireTime", Time.realtimeSinceStartup);
		}
		else
		{
			Shader.SetGlobalFloat("_UnscaledFireTime", 0f);
		}
		// The spawn tool sweeps a 0.25 sphere from the mouse ray and keeps the nearest of up to 25
		// hits that has an anchor. Actor hits count only when the actor's layer is visible.
		if (this.spawnTool.IsActive() && Input.GetMouseButtonDown(0))
		{
			FireAnchor fireAnchor = FireAnchor.None;
			RaycastHit raycastHit = default(RaycastHit);
			float num = 3.4028235E+38f;
			int num2 = Physics.SphereCastNonAlloc(CameraController.Instance.camera.ScreenPointToRay(Input.mousePosition), 0.25f, FireManager.hitWorkspace, 3.4028235E+38f);
			if (num2 > 0)
			{
				for (int i = 0; i < num2; i++)
				{
					RaycastHit raycastHit2 = FireManager.hitWorkspace[i];
					Collider collider = raycastHit2.collider;
					FireAnchor anchor = this.GetAnchor(collider, FireAnchor.None, false);
					if (anchor != FireAnchor.None && (anchor.actor == null || anchor.actor.behavior.layerVisible) && raycastHit2.distance < num)
					{
						num = raycastHit2.distance;
						raycastHit = raycastHit2;
						fireAnchor = anchor;
					}
				}
			}
			if (fireAnchor != FireAnchor.None)
			{
				// Spawns with from equal to to, so the new fire does not travel, at volume 0.25.
				this.SpawnFire(fireAnchor, raycastHit.point, raycastHit.point, 0.25f);
			}
		}
		// Only fires carried by a FireActor are simmed directly here. Walking backwards keeps the
		// loop valid if Sim removes an entry.
		for (int j = this.fireActors.Count - 1; j >= 0; j--)
		{
			this.Sim(this.fireActors[j].handle);
		}
		// While paused, priorities are recomputed only on a requested step. The previous order is
		// reused otherwise, but cells below still sim and rebuild.
		if (!this.debugPause || this.debugStep)
		{
			this.priorityCells.Clear();
			foreach (FireCell fireCell in this.cells)
			{
				fireCell.CalcPriority();
				if (fireCell.priority > 0f)
				{
					this.priorityCells.Add(fireCell);
				}
			}
			// Sorts by descending priority, so the 32-cell budgets below go to the
			// highest-priority cells first.
			this.priorityCells.Sort((FireCell a, FireCell b) => b.priority.CompareTo(a.priority));
			if (this.debugEnabled)
			{
				// Labels the first 32 cells with positive priority, or as many as there are.
				for (int k = 0; k < 32 && k < this.priorityCells.Count; k++)
				{
					this.debugText[k].SetWorldPos(this.priorityCells[k].bounds.center);
					this.debugText[k].SetText(string.Concat(new object[]
					{
						"I:",
						k,
						" D:",
						this.priorityCells[k].dist.ToString("0.00"),
						" A:",
						this.priorityCells[k].age.ToString("0.00"),
						" P:",
						this.priorityCells[k].priority.ToString("0.00")
					}));
				}
			}
			if (this.debugStep)
			{
				// Clears the step flag so a paused run advances one pass per Step press.
				this.debugStep = !this.debugStep;
			}
		}
		int l = 0;
		int num3 = 0;
		// Walks in priority order, skipping inactive cells, until 32 cells have simmed or the list
		// ends.
		while (l < 32)
		{
			if (num3 >= this.priorityCells.Count)
			{
				break;
			}
			FireCell fireCell2 = this.priorityCells[num3];
			if (fireCell2.active)
			{
				fireCell2.Sim();
				l++;
			}
			num3++;
		}
		int m = 0;
		int num4 = 0;
		// Rebuilds at most 32 dirty cells per tick, in priority order.
		while (m < 32 && num4 < this.priorityCells.Count)
		{
			FireCell fireCell3 = this.priorityCells[num4];
			if (fireCell3.dirty)
			{
				fireCell3.Rebuild();
				m++;
			}
			num4++;
		}
		if (this.fightCommands.Count > 0)
		{
			// Re-checks one random tile command per tick. If the tile no longer qualifies, the
			// command is cancelled and the tile record loses it.
			FightFireCommand fightFireCommand = this.fightCommands[Random.Range(0, this.fightCommands.Count)];
			if (!this.ShouldFightFiresAt(fightFireCommand.tile))
			{
				fightFireCommand.Cancel();
				FireTile fireTile;
				if (this.tiles.TryGetValue(fightFireCommand.tile, out fireTile))
				{
					fireTile.fightCommand = null;
					this.tiles[fightFireCommand.tile] = fireTile;
				}
			}
		}
		if (this.actorFightCommands.Count > 0)
		{
			// Same spot-check for a random actor command, using the actor's current position and
			// faction.
			FightActorFireCommand fightActorFireCommand = this.actorFightCommands[Random.Range(0, this.actorFightCommands.Count)];
			if (!this.ShouldFightFiresOn(fightActorFireCommand.target))
			{
				fightActorFireCommand.Cancel();
				ActorFire actorFire;
				if (this.actorFires.TryGetValue(fightActorFireCommand.target, out actorFire))
				{
					actorFire.fightCommand = null;
					this.actorFires[fightActorFireCommand.target] = actorFire;
				}
			}
		}
		// Every cell draws each tick, whatever its priority.
		foreach (FireCell fireCell4 in this.cells)
		{
			fireCell4.Draw();
		}
	}

	// Token: 0x060034C3 RID: 13507 RVA: 0x00046620 File Offset: 0x00044820
	public void RefreshFireBehavior(FireActor actor)
	{
		// Only actors without a behaviour get a new prefab instance. The instance is placed at the
		// actor's stored rotation and position.
		if (actor.behavior == null)
		{
			actor.SetBehavior(OctBehavior.InstantiatePrefab<FireBehavior>(this.prefab));
			if (actor.behavior != null)
			{
				actor.behavior.transform.rotation = (Quaternion)actor.rot;
				actor.behavior.transform.position = actor.pos;
			}
		}
	}

	// Token: 0x060034C4 RID: 13508 RVA: 0x00046678 File Offset: 0x00044878
	public void RefreshVisible()
	{
		// Re-runs the check for every registered FireActor, recreating visuals that are missing.
		foreach (FireActor actor in this.fireActors)
		{
			this.RefreshFireBehavior(actor);
		}
	}

	// Token: 0x170004CF RID: 1231
	// (get) Token: 0x060034C5 RID: 13509 RVA: 0x000466C8 File Offset: 0x000448C8
	// (set) Token: 0x060034C6 RID: 13510 RVA: 0x000466D0 File Offset: 0x000448D0
	public static Collider[] overlapWorkspace { get; private set; } = new Collider[25];

	// Token: 0x170004D0 RID: 1232
	// (get) Token: 0x060034C7 RID: 13511 RVA: 0x000466D8 File Offset: 0x000448D8
	// (set) Token: 0x060034C8 RID: 13512 RVA: 0x000466E0 File Offset: 0x000448E0
	public static RaycastHit[] hitWorkspace { get; private set; } = new RaycastHit[25];
}

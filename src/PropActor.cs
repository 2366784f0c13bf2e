/*
 * Tracks a buildable prop through its lifecycle. The constructor registers it with PropManager as
 * a preview. Place turns it into a placed prop. The first positive ProgressBuild starts the build
 * and consumes the supplied items, and reaching progress 1 completes it, rolling quality and
 * raising max health. Damage, decay, rain and fire lower health; at zero, Broken resets the prop
 * to unbuilt and issues a rebuild command. One constructionCommand slot holds the current
 * construct, dismantle, repair, rebuild, crate, uncrate or move command; each Issue method cancels
 * a different command before creating its own. Moving and uncrating work through a second, ghost
 * prop: the original's newPlacement points to it, and its newPlacementFor points back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class PropActor : Actor
{
	private static bool deresolving = false;

	private static int currentDeresolutionMarker = 0;

	[OctSaveIgnoreField]
	private int deresolutionMarker = 0;

	/// <summary>
	/// Start of the current decay interval. StartBuild sets it, and TickDecay advances it by
	/// exactly one interval per decay roll.
	/// </summary>
	private TimeStamp lastDecayTime = default(TimeStamp);

	/// <summary>
	/// True only while GetPathingTargetPos or GetPathingTargetPositions is running. During that
	/// time IsBlocking reports this prop as blocking LineOfSight queries.
	/// </summary>
	[OctSaveIgnoreField]
	protected bool testingLineOfSight = false;

	/// <summary>
	/// Calls visitor for each prop this one replaces whose state passes the state mask.
	/// FirstReplaces, the line-of-sight blocker list, Placed and IsBlocking all build on it.
	/// </summary>
	public abstract void VisitReplaces(System.Action<PropActor> visitor, PropState state = PropState.PlacedStartedOrCompleted);

	public PropBehavior propBeh
	{
		get
		{
			return this.behavior as PropBehavior;
		}
	}

	/// <summary>
	/// The prop this ghost stands in for, or this prop when it is not a ghost. VisitProperties
	/// routes type and color edits through it so they land on the real prop.
	/// </summary>
	public PropActor concrete
	{
		get
		{
			if (this.newPlacementFor != null)
			{
				return this.newPlacementFor;
			}
			return this;
		}
	}

	/// <summary>
	/// When the behavior changes, the old behavior leaves PropManager's demolition queue so the
	/// queue never holds a behavior this prop has dropped. SetBehavior(null) in RemoveFromWorld
	/// also passes through here.
	/// </summary>
	public override void SetBehavior(ActorBehavior behavior)
	{
		if (this.propBeh != null && behavior != this.propBeh)
		{
			Manager<PropManager>.Instance.RemoveFromDemolitionQueue(this.propBeh);
		}
		base.SetBehavior(behavior);
	}

	public Faction faction { get; private set; }

	/// <summary>
	/// After the faction is stored, build progress is re-applied on the behavior.
	/// </summary>
	public void SetFaction(Faction faction)
	{
		this.faction = faction;
		if (this.propBeh != null)
		{
			this.propBeh.ApplyBuildProgress();
		}
	}

	public Party party { get; private set; }

	/// <summary>
	/// The prop leaves the old party before joining the new one. Null only detaches, and passing
	/// the current party removes it and adds it again.
	/// </summary>
	public void SetParty(Party party)
	{
		if (this.party != null)
		{
			this.party.RemoveProp(this);
		}
		this.party = party;
		if (this.party != null)
		{
			this.party.AddProp(this);
		}
	}

	public bool manual { get; private set; }

	public void SetManual(bool manual)
	{
		this.manual = manual;
	}

	public PropPathingLinkInstance[] pathingLinks { get; private set; }

	public float resolutionSeed { get; private set; }

	public int prefab { get; private set; }

	/// <summary>
	/// Index -1 means unresolved: the prop joins PropManager's unresolved set and its dirty flag is
	/// cleared. Any other index is remembered in prevPrefab, removed from the unresolved set and
	/// marked dirty; through SetDirty, that also marks a ghost placement dirty.
	/// </summary>
	public void SetPrefab(int prefab)
	{
		this.prefab = prefab;
		if (this.prefab != -1)
		{
			this.prevPrefab = prefab;
			Manager<PropManager>.Instance.RemoveUnresolved(this);
			this.SetDirty(true);
		}
		else
		{
			Manager<PropManager>.Instance.AddUnresolved(this);
			this.SetDirty(false);
		}
	}

	/// <summary>
	/// Last prefab index other than -1 that SetPrefab stored. Reseed sets it back to -1.
	/// </summary>
	public int prevPrefab { get; private set; } = -1;

	public float burned { get; private set; }

	public float burning { get; private set; }

	public float quality { get; private set; }

	public float health { get; protected set; }

	public float dismantleProgress { get; private set; }

	public TimeStamp lastConstruction { get; private set; }

	public PropActor newPlacement { get; private set; }

	public void SetNewPlacement(PropActor newPlacement)
	{
		this.newPlacement = newPlacement;
	}

	public PropActor newPlacementFor { get; private set; }

	/// <summary>
	/// The ghost inherits a pending dirty flag from the original, matching the one-way propagation
	/// in SetDirty.
	/// </summary>
	public void SetNewPlacementFor(PropActor newPlacementFor)
	{
		this.newPlacementFor = newPlacementFor;
		if (newPlacementFor != null && newPlacementFor.dirty)
		{
			this.SetDirty(true);
		}
	}

	public float wetness { get; private set; }

	public override float Wetness()
	{
		return this.wetness;
	}

	public PropType type { get; private set; }

	public void SetType(PropType type)
	{
		this.type = type;
	}

	public PropBelongingFacet belonging { get; private set; }

	public PropCrateInstancedItem inCrate { get; private set; }

	public void SetInCrate(PropCrateInstancedItem inCrate)
	{
		this.inCrate = inCrate;
	}

	public InventoryFacet inventory { get; private set; }

	public StoragePropFacet storage { get; private set; }

	public void SetStorage(StoragePropFacet storage)
	{
		this.storage = storage;
	}

	/// <summary>
	/// One slot shared by every construction-type command, so at most one of the typed getters
	/// below returns non-null. Each Issue method subscribes ClearConstructionCommand to the
	/// command's onDestroy so the slot empties when the command ends.
	/// </summary>
	public Command constructionCommand { get; private set; }

	public ConstructPropCommand constructCommand
	{
		get
		{
			return this.constructionCommand as ConstructPropCommand;
		}
	}

	public RebuildPropCommand rebuildCommand
	{
		get
		{
			return this.constructionCommand as RebuildPropCommand;
		}
	}

	public RepairPropCommand repairCommand
	{
		get
		{
			return this.constructionCommand as RepairPropCommand;
		}
	}

	public DismantlePropCommand dismantleCommand
	{
		get
		{
			return this.constructionCommand as DismantlePropCommand;
		}
	}

	public CratePropCommand crateCommand
	{
		get
		{
			return this.constructionCommand as CratePropCommand;
		}
	}

	public UncratePropCommand uncrateCommand
	{
		get
		{
			return this.constructionCommand as UncratePropCommand;
		}
	}

	public MovePropCommand moveCommand
	{
		get
		{
			return this.constructionCommand as MovePropCommand;
		}
	}

	/// <summary>
	/// Runs from a command's onDestroy. It empties the slot whichever command is passed.
	/// </summary>
	protected void ClearConstructionCommand(Command command)
	{
		this.constructionCommand = null;
	}

	/// <summary>
	/// An existing construct command is returned unchanged. Any other command is cancelled first; a
	/// new one is built only if that cancellation emptied the slot through onDestroy, and otherwise
	/// the surviving command is returned. The class comes from CommandManager's entry for the
	/// type's constructCommandType and is created by reflection with (faction, this).
	/// </summary>
	public Command IssueConstructCommand()
	{
		if (this.constructionCommand is ConstructPropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = (Activator.CreateInstance(Manager<CommandManager>.Instance.GetCommandType(this.type.constructCommandType).commandClass, new object[]
			{
				this.faction,
				this
			}) as Command);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// Same pattern as IssueConstructCommand, using the type's dismantleCommandType.
	/// </summary>
	public Command IssueDismantleCommand()
	{
		if (this.constructionCommand is DismantlePropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = (Activator.CreateInstance(Manager<CommandManager>.Instance.GetCommandType(this.type.dismantleCommandType).commandClass, new object[]
			{
				this.faction,
				this
			}) as Command);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// Issues a dismantle command on behalf of the player faction rather than this prop's faction;
	/// VisitProperties offers it for factionless props. An existing dismantle command is kept only
	/// when the player faction issued it; one from another faction is cancelled and replaced.
	/// </summary>
	public Command IssuePlayerDismantleCommand()
	{
		if (this.constructionCommand is DismantlePropCommand)
		{
			if (Manager<FactionManager>.Instance.IsPlayerFaction(this.constructionCommand.faction))
			{
				return this.constructionCommand;
			}
			this.constructionCommand.Cancel();
		}
		else if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = (Activator.CreateInstance(Manager<CommandManager>.Instance.GetCommandType(this.type.dismantleCommandType).commandClass, new object[]
			{
				Manager<FactionManager>.Instance.playerFaction,
				this
			}) as Command);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// Same pattern as IssueConstructCommand, using the type's rebuildCommandType. Broken calls it
	/// when the slot is empty.
	/// </summary>
	public Command IssueRebuildCommand()
	{
		if (this.constructionCommand is RebuildPropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = (Activator.CreateInstance(Manager<CommandManager>.Instance.GetCommandType(this.type.rebuildCommandType).commandClass, new object[]
			{
				this.faction,
				this
			}) as Command);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// Same pattern, using the type's repairCommandType. Damage calls it automatically when health
	/// falls low.
	/// </summary>
	public Command IssueRepairCommand()
	{
		if (this.constructionCommand is RepairPropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = (Activator.CreateInstance(Manager<CommandManager>.Instance.GetCommandType(this.type.repairCommandType).commandClass, new object[]
			{
				this.faction,
				this
			}) as Command);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// Crate, uncrate and move commands are constructed directly instead of through a
	/// CommandManager lookup.
	/// </summary>
	public Command IssueCrateCommand()
	{
		if (this.constructionCommand is CratePropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = new CratePropCommand(this.faction, this, false);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	public Command IssueUncrateCommand()
	{
		if (this.constructionCommand is UncratePropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = new UncratePropCommand(this.faction, this);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	public Command IssueMoveCommand()
	{
		if (this.constructionCommand is MovePropCommand)
		{
			return this.constructionCommand;
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		if (this.constructionCommand == null)
		{
			this.constructionCommand = new MovePropCommand(this.faction, this);
			this.constructionCommand.onDestroy += new CommandDelegate(this.ClearConstructionCommand);
		}
		return this.constructionCommand;
	}

	/// <summary>
	/// The point that line-of-sight tests from candidate build positions aim at; subclasses can
	/// move it off the prop's position.
	/// </summary>
	protected virtual Vector3 LineOfSightTarget
	{
		get
		{
			return this.pos;
		}
	}

	public override bool SnapToSurface
	{
		get
		{
			return true;
		}
	}

	public override float SurfaceUpStrength
	{
		get
		{
			return 0f;
		}
	}

	public List<Color> materialColors { get; private set; }

	/// <summary>
	/// The material name maps to a color slot; an unknown name (-1) is ignored. The new color is
	/// then pushed to this prop's behavior, to the ghost's behavior and to every accent, and the
	/// blueprints are redrawn when this blueprint is visible.
	/// </summary>
	public void SetMaterialColor(string material, Color color)
	{
		int colorSlot = this.type.GetColorSlot(material);
		if (colorSlot == -1)
		{
			return;
		}
		this.materialColors[colorSlot] = color;
		if (this.propBeh != null)
		{
			this.propBeh.UpdatePropMats(this.type, null);
			if (this.propBeh.IsBlueprintVisible())
			{
				Manager<PropManager>.Instance.BlueprintsDirty();
			}
		}
		if (this.newPlacement != null && this.newPlacement.propBeh != null)
		{
			this.newPlacement.propBeh.UpdatePropMats(this.type, null);
		}
		if (this.accents != null)
		{
			foreach (PropAccentActor accentActor in this.accents)
			{
				accentActor.UpdateKeyProp();
			}
		}
	}

	public bool preview { get; private set; }

	public bool initialBuildComplete { get; private set; }

	public bool buildComplete { get; private set; }

	public bool buildStarted { get; private set; }

	public bool removingFromWorld { get; private set; }

	/// <summary>
	/// Null whenever the prop has no accents, so callers test for null rather than Count.
	/// </summary>
	public List<PropAccentActor> accents { get; private set; }

	/// <summary>
	/// Creates the list on first use and ignores duplicates. The link is made both ways through
	/// accent.AddProp.
	/// </summary>
	public void AddAccent(PropAccentActor accent)
	{
		if (this.accents == null)
		{
			this.accents = new List<PropAccentActor>();
		}
		if (!this.accents.Contains(accent))
		{
			this.accents.Add(accent);
			accent.AddProp(this);
		}
	}

	/// <summary>
	/// Expects accents to be non-null. The list is reset to null once it empties, which keeps the
	/// null-means-none rule.
	/// </summary>
	public void RemoveAccent(PropAccentActor accent)
	{
		this.accents.Remove(accent);
		if (this.accents.Count == 0)
		{
			this.accents = null;
		}
		accent.RemoveProp(this);
	}

	public float buildProgress { get; private set; }

	public float buildPrecision { get; private set; }

	/// <summary>
	/// buildPrecision sums progress × precision. For example, two calls of 0.5 at precision 10 and
	/// then 20 give progress 1.0 and precision 5 + 10 = 15, and the second call completes the
	/// build. Does nothing once buildComplete is set.
	/// </summary>
	public virtual void ProgressBuild(float progress, float precision)
	{
		if (this.buildComplete)
		{
			return;
		}
		this.buildProgress += progress;
		this.buildPrecision += progress * precision;
		this.lastConstruction = Manager<TimeManager>.Instance.seconds;
		// The first positive progress runs StartBuild, which consumes the build items. This has to
		// come before the health line so GetMaxHealth already returns the started value of 0.25 ×
		// type.maxHealth instead of 0.
		if (this.buildProgress > 0f && !this.buildStarted)
		{
			this.StartBuild();
		}
		// Health goes back to the current maximum on every call, so building further undoes damage
		// taken during construction.
		this.health = (float)this.GetMaxHealth();
		if (this.buildProgress >= 1f)
		{
			// Progress is clamped at 1 before CompleteBuild, which then recomputes health using
			// the rolled quality.
			this.buildProgress = 1f;
			this.CompleteBuild();
		}
		if (this.propBeh != null)
		{
			this.propBeh.ApplyBuildProgress();
		}
		if (this.accents != null)
		{
			foreach (PropAccentActor accentActor in this.accents)
			{
				accentActor.UpdateKeyProp();
			}
		}
	}

	public bool dirty { get; private set; }

	/// <summary>
	/// Keeps PropManager's dirty set in step with the flag. Setting it true also dirties the ghost
	/// placement; setting it false does not.
	/// </summary>
	public void SetDirty(bool dirty)
	{
		this.dirty = dirty;
		if (dirty)
		{
			Manager<PropManager>.Instance.AddDirty(this);
		}
		else
		{
			Manager<PropManager>.Instance.RemoveDirty(this);
		}
		if (this.newPlacement != null && dirty)
		{
			this.newPlacement.SetDirty(true);
		}
	}

	/// <summary>
	/// Share of the needed build items already in the inventory, capped at 1; for example, 3 of 5
	/// items gives 0.6. Once the build has started the items are consumed, so it reports 1.
	/// </summary>
	public float supplyProgress
	{
		get
		{
			if (this.buildStarted)
			{
				return 1f;
			}
			if (this.inventory != null && this.type != null)
			{
				return Mathf.Min((float)this.inventory.CountByFilter(this.type.buildItemFilter) * 1f / (float)this.type.buildItemCount, 1f);
			}
			return 0f;
		}
	}

	/// <summary>
	/// The rotation is set before type is assigned, so the SetRot override sees a null type and
	/// skips Rotated and pathing-link work. AddToWorld runs last, after type, prefab, colors and
	/// facets exist.
	/// </summary>
	public PropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(pos)
	{
		this.SetRot(new Rotator((float)yaw, 0f, 0f), false);
		this.type = type;
		// A random plain prefab is chosen only when none was given, the type has no resolvable
		// prefabs, and it has plain prefabs. For example, three prefabs give an index from 0 to 2.
		// Otherwise -1 stays, and SetPrefab registers the prop as unresolved.
		if (prefab == -1 && type.resolvablePrefabs.Count == 0 && type.prefabs.Count > 0)
		{
			prefab = UnityEngine.Random.Range(0, type.prefabs.Count);
		}
		this.SetPrefab(prefab);
		this.faction = faction;
		this.preview = true;
		Manager<PropManager>.Instance.AddPreview(this);
		// Only types with resolvable prefabs get a resolution seed; Reseed later rolls a new one.
		if (type.resolvablePrefabs.Count > 0)
		{
			this.resolutionSeed = UnityEngine.Random.value;
		}
		// One color per slot, in slot order. The palette's defaultEntry is used, or a random entry
		// when it is -1. Cyan fills in when the slot has no palette or the entry is out of range,
		// so materialColors indexes line up with colorSlots.
		if (type.colorSlots.Count > 0)
		{
			this.materialColors = new List<Color>();
			for (int i = 0; i < type.colorSlots.Count; i++)
			{
				PropColorSlot propColorSlot = type.colorSlots[i];
				if (propColorSlot.palette != null)
				{
					int num = propColorSlot.defaultEntry;
					if (num == -1)
					{
						num = UnityEngine.Random.Range(0, propColorSlot.palette.colors.Count);
					}
					if (propColorSlot.palette.colors.Count > num)
					{
						this.materialColors.Add(propColorSlot.palette.colors[num]);
					}
					else
					{
						this.materialColors.Add(Color.cyan);
					}
				}
				else
				{
					this.materialColors.Add(Color.cyan);
				}
			}
		}
		// Each facet class is instantiated by reflection with (this, facetType).
		foreach (FacetType facetType in type.facets)
		{
			Activator.CreateInstance(facetType.facetClass, new object[]
			{
				this,
				facetType
			});
		}
		this.AddToWorld();
	}

	/// <summary>
	/// Construction path for loading a save; PostLoad then reconciles the loaded state with the
	/// current type.
	/// </summary>
	public PropActor(OctSaveInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// After the base load, the prop's inventory is switched to the type's current inventory type
	/// when they differ.
	/// </summary>
	public override void PostLoad()
	{
		base.PostLoad();
		if (this.inventory != null && this.inventory.type != this.type.inventory)
		{
			this.inventory.SetType(this.type.inventory);
		}
		// When the type now has more color slots than the loaded list, the list is extended with
		// the same defaults the constructor uses. For example, 2 saved colors and 4 slots fill
		// slots 2 and 3.
		for (int i = (this.materialColors != null) ? this.materialColors.Count : 0; i < this.type.colorSlots.Count; i++)
		{
			if (this.materialColors == null)
			{
				this.materialColors = new List<Color>();
			}
			PropColorSlot propColorSlot = this.type.colorSlots[i];
			if (propColorSlot.palette != null)
			{
				int num = propColorSlot.defaultEntry;
				if (num == -1)
				{
					num = UnityEngine.Random.Range(0, propColorSlot.palette.colors.Count);
				}
				if (propColorSlot.palette.colors.Count > num)
				{
					this.materialColors.Add(propColorSlot.palette.colors[num]);
				}
				else
				{
					this.materialColors.Add(Color.cyan);
				}
			}
			else
			{
				this.materialColors.Add(Color.cyan);
			}
		}
		// For a started build whose build item is a stacked type needing more than one stack
		// limit, the excess over the stack limit is consumed from the inventory. For example, a
		// count of 30 with a limit of 20 consumes 10.
		if (this.buildStarted && this.inventory != null)
		{
			StackedItemType stackedItemType;
			if ((stackedItemType = (this.type.buildItemFilter as StackedItemType)) != null && this.type.buildItemCount - stackedItemType.stackLimit > 0)
			{
				this.inventory.ConsumeByFilter(this.type.buildItemFilter, this.type.buildItemCount - stackedItemType.stackLimit, null);
			}
		}
		if (!base.destroyed)
		{
			// A prop still in preview when loaded is destroyed instead of restored. Other props
			// dirty the strategy address when owned by the player and rebuild their pathing links.
			if (this.preview)
			{
				this.Destroy();
			}
			else
			{
				if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
				{
					Manager<StrategyManager>.Instance.DirtyAddress(this.tilePos);
				}
				this.UpdatePathingLinks();
			}
		}
	}

	/// <summary>
	/// Selection callback. With resolvable prefabs, a non-null choice pins that prefab as manual;
	/// null, which ChooseType's "Auto" option passes, clears manual and returns to -1 so the prop
	/// is resolved again. Without resolvable prefabs, the index into the plain prefab list is used;
	/// a missing entry gives -1.
	/// </summary>
	public virtual void PrefabChosen(string name, object prefab)
	{
		if (this.type.resolvablePrefabs.Count > 0)
		{
			if (prefab != null)
			{
				this.SetManual(true);
				this.SetPrefab(this.type.resolvablePrefabs.IndexOf(prefab as ResolvablePropPrefab));
				return;
			}
			this.SetManual(false);
			this.SetPrefab(-1);
			return;
		}
		else
		{
			this.SetPrefab(this.type.prefabs.IndexOf(prefab as PropBehavior));
		}
	}

	/// <summary>
	/// Turns 90 degrees and wraps to 0, so 270 goes to 0. It marks the prop manual.
	/// </summary>
	public virtual void Rotate()
	{
		this.SetManual(true);
		int num = this.rot.iyaw + 90;
		if (num >= 360)
		{
			num = 0;
		}
		this.SetRot(new Rotator((float)num, 0f, 0f), false);
		if (this.propBeh != null && this.propBeh.IsBlueprintVisible())
		{
			Manager<PropManager>.Instance.BlueprintsDirty();
		}
	}

	/// <summary>
	/// prevPrefab is cleared and a new seed rolled. EvaluatePrefab then drops any non-manual prefab
	/// to -1 so it is resolved again with the new seed.
	/// </summary>
	public void Reseed()
	{
		this.prevPrefab = -1;
		this.resolutionSeed = UnityEngine.Random.value;
		this.EvaluatePrefab();
		if (this.propBeh != null && this.propBeh.IsBlueprintVisible())
		{
			Manager<PropManager>.Instance.BlueprintsDirty();
		}
	}

	/// <summary>
	/// A manually chosen prefab is kept; an automatic one is released for resolution.
	/// </summary>
	public void EvaluatePrefab()
	{
		if (!this.manual && this.prefab != -1)
		{
			this.SetPrefab(-1);
		}
	}

	/// <summary>
	/// VisitReplaces still visits every match, but only the first is kept. The destroy loops that
	/// call this repeatedly end only once destroyed props stop being reported.
	/// </summary>
	public PropActor FirstReplaces(PropState state = PropState.PlacedStartedOrCompleted)
	{
		PropActor replacesProp = null;
		this.VisitReplaces(delegate(PropActor existingProp)
		{
			if (replacesProp == null)
			{
				replacesProp = existingProp;
			}
		}, state);
		return replacesProp;
	}

	/// <summary>
	/// Classifies the prop by its most advanced state (completed, then started, then placed, then
	/// preview) and checks that state's flag in the mask; All accepts every prop. For example, a
	/// started but unfinished prop fails a mask of just Placed.
	/// </summary>
	public bool Included(PropState state)
	{
		if (state != PropState.All)
		{
			if (this.buildComplete)
			{
				if ((state & PropState.Completed) == PropState.None)
				{
					return false;
				}
			}
			else if (this.buildStarted)
			{
				if ((state & PropState.Started) == PropState.None)
				{
					return false;
				}
			}
			else if (!this.preview)
			{
				if ((state & PropState.Placed) == PropState.None)
				{
					return false;
				}
			}
			else if ((state & PropState.Preview) == PropState.None)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Rotated runs only for an uncrated prop with a type whose raw rotation actually changes, and
	/// it runs before the base stores the new value, so it receives both old and new.
	/// </summary>
	public override void SetRot(Rotator rawRot, bool snap = false)
	{
		if (this.inCrate == null && this.type != null && this.rawRot != rawRot)
		{
			this.Rotated(this.rawRot, rawRot);
		}
		base.SetRot(rawRot, snap);
	}

	protected virtual void Rotated(Rotator from, Rotator to)
	{
		this.UpdatePathingLinks();
	}

	/// <summary>
	/// The move hook runs only while the game is Playing and the prop is uncrated and typed, so
	/// tile bookkeeping is skipped during other game states.
	/// </summary>
	public override void SetPos(Vector3 pos)
	{
		if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && this.type != null && this.inCrate == null)
		{
			this.Moved(this.pos, pos);
		}
		base.SetPos(pos);
	}

	/// <summary>
	/// The destination converts to a tile. Only a tile change is forwarded, while the current
	/// position still holds the old tile.
	/// </summary>
	protected virtual void Moved(Vector3 from, Vector3 to)
	{
		TilePos tilePos = to;
		if (this.tilePos != tilePos)
		{
			this.MovedTile(this.tilePos, tilePos);
		}
	}

	/// <summary>
	/// Moves the prop in PropManager's tile index and shifts terrain flattening. The behavior is
	/// refreshed only when the height level (y) changes, and pathing links are re-evaluated.
	/// </summary>
	protected virtual void MovedTile(TilePos from, TilePos to)
	{
		Manager<PropManager>.Instance.MoveActor(this, from, to);
		if (this.type.flattenTiles)
		{
			Manager<TerrainManager>.Instance.UnflattenTile(from);
			Manager<TerrainManager>.Instance.FlattenTile(to);
		}
		if (to.y != from.y && this.propBeh != null)
		{
			Manager<PropManager>.Instance.RefreshPropBehavior(this);
		}
		this.UpdatePathingLinks();
	}

	/// <summary>
	/// A yaw of -1 keeps the current rotation. In that case pathing links are updated directly,
	/// because no SetRot call will trigger them.
	/// </summary>
	public void Resolve(ResolvablePropPrefabYaw resolution)
	{
		this.SetPrefab(resolution.prefab);
		if (resolution.yaw != -1)
		{
			this.SetRot(new Rotator((float)resolution.yaw, 0f, 0f), false);
		}
		else
		{
			this.UpdatePathingLinks();
		}
	}

	/// <summary>
	/// Only a completed prop that is not already crated can be packed. With managed ownership the
	/// owner is taken off the belonging before RemoveFromWorld destroys it, and then given to the
	/// crate item. Lodging props are taken off rent.
	/// </summary>
	public void Crate()
	{
		if (this.inCrate != null)
		{
			return;
		}
		if (!this.buildComplete)
		{
			return;
		}
		BelongingsFacet belongingsFacet = null;
		if (this.belonging != null)
		{
			if (this.type.manageOwnership)
			{
				belongingsFacet = this.belonging.owner;
				this.belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General, true);
			}
			if (this.type.lodging)
			{
				this.belonging.SetForRent(false);
			}
		}
		this.RemoveFromWorld();
		PropCrateInstancedItem propCrateInstancedItem = new PropCrateInstancedItem(this);
		if (belongingsFacet != null)
		{
			propCrateInstancedItem.belonging.SetOwner(belongingsFacet, BelongingFacet.OwnerChangeReason.General, true);
		}
		// The crate becomes a world item at the prop's position: it is unignored, its behavior
		// refreshed, and it is dropped.
		new ItemActor(propCrateInstancedItem, this.pos);
		propCrateInstancedItem.inActor.SetIgnored(false);
		Manager<ItemManager>.Instance.RefreshItemBehavior(propCrateInstancedItem.inActor);
		propCrateInstancedItem.inActor.Drop(null);
	}

	/// <summary>
	/// Proceeds only when the crate sits in the ghost placement's inventory, meaning it was
	/// delivered there. The prop moves to the ghost's position and rotation and returns to the
	/// world. Placed then recreates its inventory and belonging, the crate's owner is carried over
	/// when ownership is not faction-based, and the build hooks run again with the build flags left
	/// as they were before crating.
	/// </summary>
	public void Uncrate()
	{
		if (this.inCrate == null)
		{
			return;
		}
		if (this.newPlacement == null)
		{
			return;
		}
		if (this.inCrate.inInventory == null)
		{
			return;
		}
		if (this.inCrate.inInventory != this.newPlacement.inventory)
		{
			return;
		}
		this.MoveToNewPlacement(this.newPlacement);
		BelongingsFacet belongingsFacet = null;
		if (!this.inCrate.type.UseFactionOwnership() && this.inCrate.belonging != null)
		{
			belongingsFacet = this.inCrate.belonging.owner;
			this.inCrate.belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General, true);
		}
		this.inCrate.Uncrated();
		this.AddToWorld();
		this.Placed();
		if (this.belonging != null && belongingsFacet != null)
		{
			this.belonging.SetOwner(belongingsFacet, BelongingFacet.OwnerChangeReason.General, true);
		}
		this.BuildStarted();
		this.BuildCompleted();
		this.SetDirty(true);
	}

	/// <summary>
	/// Copies the ghost's position and rotation onto the real prop; subclasses can extend this.
	/// </summary>
	protected virtual void MoveToNewPlacement(PropActor newPlacement)
	{
		this.SetPos(newPlacement.pos);
		this.SetRot(newPlacement.rot, false);
	}

	public bool InWorld()
	{
		return !base.destroyed && this.inCrate == null;
	}

	/// <summary>
	/// Adds precision to health, capped at the maximum, refreshes materials on this prop, its ghost
	/// and its accents, then consumes one repair item. Expects an inventory to exist.
	/// </summary>
	public void Repair(float precision)
	{
		this.health += precision;
		if (this.health > (float)this.GetMaxHealth())
		{
			this.health = (float)this.GetMaxHealth();
		}
		this.lastConstruction = Manager<TimeManager>.Instance.seconds;
		if (this.propBeh != null)
		{
			this.propBeh.UpdatePropMats(this.type, null);
		}
		if (this.newPlacement != null && this.newPlacement.propBeh != null)
		{
			this.newPlacement.propBeh.UpdatePropMats(this.type, null);
		}
		if (this.accents != null)
		{
			foreach (PropAccentActor accentActor in this.accents)
			{
				accentActor.UpdateKeyProp();
			}
		}
		this.inventory.ConsumeByFilter(this.type.repairItemFilter, 1, null);
	}

	/// <summary>
	/// The blocker list holds this prop plus every placed, started or completed prop it replaces.
	/// forActor is available to overrides.
	/// </summary>
	protected virtual void PopulateLineOfSightBlockerList(Actor forActor, List<Actor> blockerList)
	{
		blockerList.Add(this);
		this.VisitReplaces(delegate(PropActor replaces)
		{
			blockerList.Add(replaces);
		}, PropState.PlacedStartedOrCompleted);
	}

	/// <summary>
	/// The start point and each of the type's build positions (local to the prop) are snapped to
	/// navigation positions. Positions that are walkable and reachable and have line of sight to
	/// LineOfSightTarget compete on distance ignoring floor height. The nearest wins; firstValid
	/// stops at the first acceptance.
	/// </summary>
	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		from = Manager<PathingManager>.Instance.ResolveNavPos(from, null, BlockingQuery.Pathing);
		// float.MaxValue marks that nothing has been found yet. The method returns false, with
		// interactPos left at negative infinity, when it was never lowered.
		float num = 3.4028235E+38f;
		interactPos = Vector3.negativeInfinity;
		this.testingLineOfSight = true;
		List<Actor> list = Manager<PathingManager>.Instance.AllocBlockerList();
		this.PopulateLineOfSightBlockerList(actor, list);
		for (int i = 0; i < this.type.buildPos.Count; i++)
		{
			Vector3 vector = Manager<PathingManager>.Instance.ResolveNavPos(this.LocalToWorld(this.type.buildPos[i]), null, BlockingQuery.Pathing);
			TilePos tilePos = vector;
			if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos))
			{
				float magnitude = OctoberMath.DiffIgnoreFloorHeight(vector, from).magnitude;
				if (magnitude < num && Manager<PathingManager>.Instance.LineOfSight(actor, vector, this.LineOfSightTarget, list))
				{
					interactPos = vector;
					num = magnitude;
					if (firstValid)
					{
						break;
					}
				}
			}
		}
		// The blocker list goes back to PathingManager's pool, and the line-of-sight flag is
		// cleared before returning.
		Manager<PathingManager>.Instance.FreeBlockerList(list);
		this.testingLineOfSight = false;
		return num < 3.4028235E+38f;
	}

	/// <summary>
	/// Same filtering as GetPathingTargetPos without the distance ranking. Every accepted position
	/// is added as a tile.
	/// </summary>
	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
	{
		this.testingLineOfSight = true;
		List<Actor> list = Manager<PathingManager>.Instance.AllocBlockerList();
		this.PopulateLineOfSightBlockerList(actor, list);
		for (int i = 0; i < this.type.buildPos.Count; i++)
		{
			Vector3 vector = Manager<PathingManager>.Instance.ResolveNavPos(this.LocalToWorld(this.type.buildPos[i]), null, BlockingQuery.Pathing);
			TilePos tilePos = vector;
			if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos) && Manager<PathingManager>.Instance.LineOfSight(actor, vector, this.LineOfSightTarget, list))
			{
				positions.Add(vector);
			}
		}
		Manager<PathingManager>.Instance.FreeBlockerList(list);
		this.testingLineOfSight = false;
	}

	/// <summary>
	/// Before completion, deliveries change the blueprint, so build progress is re-applied and
	/// blueprints marked for redraw.
	/// </summary>
	public override void InventoryChanged()
	{
		base.InventoryChanged();
		if (!this.buildComplete && this.propBeh != null)
		{
			this.propBeh.ApplyBuildProgress();
			Manager<PropManager>.Instance.BlueprintsDirty();
		}
	}

	/// <summary>
	/// The interval is SecondsPerDay / DecayRate; for example, a rate of 4 gives a quarter day. At
	/// most one roll happens per call and lastDecayTime moves by one interval, so a backlog is
	/// worked off one interval per tick. Only decaying types with a started build decay.
	/// </summary>
	public virtual void TickDecay(float dt)
	{
		if (this.type.decays && this.buildStarted && (float)((Manager<TimeManager>.Instance.seconds - this.lastDecayTime) / (TimeManager.SecondsPerDay / (float)PropManager.DecayRate)) >= 1f)
		{
			this.RollDecay(1f);
			this.lastDecayTime += TimeManager.SecondsPerDay / (float)PropManager.DecayRate;
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Without weather events wetness drops by 1/240 per second of dt, so a fully wet prop
		// dries in 240 seconds.
		if (Manager<WeatherManager>.Instance.events.Count == 0 && this.wetness > 0f)
		{
			this.wetness -= 0.004166667f * dt;
			if (this.wetness < 0f)
			{
				this.wetness = 0f;
			}
		}
		// Player props with a blocked status show the error icon; all others get the icon cleared.
		if (this.propBeh != null)
		{
			Texture icon = null;
			if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
			{
				CommandStatus commandStatus = this.GetStatus();
				if (!commandStatus.IsNone() && commandStatus.blocked)
				{
					icon = ItemUIAssets.Instance.errorIcon;
				}
			}
			this.propBeh.SetIcon(icon);
		}
		if (this.burned > 0f)
		{
			// The burn target scales with the square root of what remains unburned. For example,
			// burned 0.75 gives 0.5 of the fresh target, and a fully burned prop targets 0.
			// burning then eases toward the target by a factor of dt.
			float target = 0f;
			if (this.burned < 1f)
			{
				target = Manager<FireManager>.Instance.BurnRate(this) * this.type.burnRate * Mathf.Pow(1f - this.burned, 0.5f) * 5f;
			}
			this.burning = Mathf.Lerp(this.burning, target, dt);
			if (this.propBeh != null)
			{
				this.propBeh.UpdateBurningMats();
				if (this.accents != null)
				{
					foreach (PropAccentActor propAccentActor in this.accents)
					{
						if (propAccentActor.keyProp == this && propAccentActor.accentBeh != null)
						{
							propAccentActor.accentBeh.UpdateBurningMats();
						}
					}
				}
			}
		}
		else
		{
			this.burning = 0f;
		}
		// A non-preview, unfinished, non-ghost prop with no construct or rebuild command is
		// removed. Player-faction props are removed always; factionless ones only if building
		// never started.
		if (this.newPlacementFor == null && !this.preview && !this.buildComplete && this.constructCommand == null && this.rebuildCommand == null)
		{
			if (this.faction != null)
			{
				if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
				{
					this.Destroy();
					return;
				}
			}
			else if (!this.buildStarted)
			{
				this.Destroy();
				return;
			}
		}
	}

	/// <summary>
	/// Clears only the flag; unlike SetDirty(false), it leaves PropManager's dirty set untouched.
	/// </summary>
	public virtual void Clean()
	{
		this.dirty = false;
	}

	/// <summary>
	/// By default a prop covers exactly one tile: the quarter-tile converts to its tile for
	/// comparison.
	/// </summary>
	public virtual bool Includes(QtrTilePos qtr)
	{
		return (TilePos)qtr == this.tilePos;
	}

	public virtual void ItemStored(ItemActor item)
	{
	}

	public virtual void ItemRemoved(ItemActor item)
	{
	}

	/// <summary>
	/// Hands demolition to the behavior, then lets accents re-read their key prop.
	/// </summary>
	public void Demolish()
	{
		if (this.propBeh != null)
		{
			this.propBeh.Demolish();
		}
		if (this.accents != null)
		{
			foreach (PropAccentActor accentActor in this.accents)
			{
				accentActor.UpdateKeyProp();
			}
		}
	}

	/// <summary>
	/// A ghost placement dies with its original. A ghost being destroyed unlinks itself, and also
	/// clears the original's link unless it is still a preview. The prop then leaves its party.
	/// </summary>
	protected override void Destroyed()
	{
		if (this.newPlacement != null)
		{
			this.newPlacement.Destroy();
		}
		if (this.newPlacementFor != null)
		{
			if (!this.preview)
			{
				this.newPlacementFor.SetNewPlacement(null);
			}
			this.SetNewPlacementFor(null);
		}
		if (this.party != null)
		{
			this.SetParty(null);
		}
		// A crated prop only destroys its crate item. Otherwise, when the prop belongs to a
		// non-player faction, its inventory is destroyed before RemoveFromWorld. Any pending
		// construction command is cancelled before the base runs.
		if (this.inCrate != null)
		{
			this.inCrate.Destroy();
		}
		else
		{
			if (this.belonging != null && !Manager<FactionManager>.Instance.IsPlayerFaction(this.belonging.OwningFaction()))
			{
				this.inventory.Destroy();
			}
			this.RemoveFromWorld();
		}
		if (this.constructionCommand != null)
		{
			this.constructionCommand.Cancel();
		}
		base.Destroyed();
	}

	/// <summary>
	/// Runs once: it ends preview status, removes the prop from PropManager's preview set and
	/// reports the placement tip, then runs Placed.
	/// </summary>
	public void Place()
	{
		if (this.preview)
		{
			this.preview = false;
			Manager<PropManager>.Instance.RemovePreview(this);
			if (this.type.placedTipAction != null)
			{
				Manager<TipsManager>.Instance.PerformedAction(this.type.placedTipAction);
			}
			this.Placed();
		}
	}

	/// <summary>
	/// Every placed prop gets an inventory. flag marks an instant build: a non-ghost player prop
	/// while PropManager.PlaceCompletedStructures is set.
	/// </summary>
	protected virtual void Placed()
	{
		this.inventory = new InventoryFacet(this, this.type.inventory);
		bool flag = false;
		if (this.newPlacementFor == null)
		{
			if (this.type.belonging)
			{
				this.belonging = new PropBelongingFacet(this, this.faction.belongings);
				this.belonging.SetFactionOwnership(this.type.factionOwnership);
				this.belonging.SetOnlyInheritOwnership(!this.type.manageOwnership);
				this.belonging.SetRentable(this.type.lodging);
				// A prop with personally managed ownership takes over the owner of any replaced
				// prop of the same category that is not faction-owned.
				if (!this.type.factionOwnership && this.type.manageOwnership)
				{
					this.VisitReplaces(delegate(PropActor prop)
					{
						if (prop.type.IsSameCategory(this.type) && !prop.type.factionOwnership && this.type.manageOwnership && prop.belonging != null && !prop.belonging.IsFactionOwned())
						{
							this.belonging.SetOwner(prop.belonging.owner, BelongingFacet.OwnerChangeReason.General, false);
						}
					}, PropState.All);
				}
			}
			if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction) && PropManager.PlaceCompletedStructures)
			{
				flag = true;
			}
		}
		else
		{
			// For a ghost, any earlier move or uncrate command on the original is cancelled before
			// this ghost is linked. A crated original then gets an uncrate command on the ghost;
			// otherwise the original gets a move command.
			if (this.newPlacementFor.newPlacement != null)
			{
				if (this.newPlacementFor.moveCommand != null)
				{
					this.newPlacementFor.moveCommand.Cancel();
				}
				else if (this.newPlacementFor.newPlacement.uncrateCommand != null)
				{
					this.newPlacementFor.newPlacement.uncrateCommand.Cancel();
				}
			}
			this.newPlacementFor.SetNewPlacement(this);
			if (this.newPlacementFor.inCrate != null)
			{
				this.IssueUncrateCommand();
			}
			else
			{
				this.newPlacementFor.IssueMoveCommand();
			}
		}
		// Foliage and gatherables on the tile are cleared at once in an instant build; otherwise
		// player props only queue cut or gather commands.
		if (this.type.removeFoliage)
		{
			Foliage foliage = Manager<FoliageManager>.Instance.FoliageAt(this.tilePos);
			if (foliage != null)
			{
				if (flag)
				{
					foliage.Damage(null, 1000f);
				}
				else if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
				{
					foliage.GetOrIssueCutCommand();
				}
			}
			TerrainGatherableActor terrainGatherableActor = Manager<TerrainManager>.Instance.GatherableAt(this.tilePos);
			if (terrainGatherableActor != null)
			{
				if (flag)
				{
					terrainGatherableActor.Destroy();
				}
				else if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
				{
					terrainGatherableActor.GetOrIssueGatherCommand();
				}
			}
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				propFacet.Placed();
			}
		}
		// An instant build destroys every built or placed prop it replaces and completes at once.
		// Precision is Random.value squared × 20, in the range 0 to 20 and weighted toward low
		// values.
		if (flag)
		{
			PropActor propActor;
			while ((propActor = this.FirstReplaces(PropState.PlacedStartedOrCompleted)) != null)
			{
				propActor.Destroy();
			}
			if (!this.buildComplete)
			{
				this.ProgressBuild(1f, Mathf.Pow(UnityEngine.Random.value, 2f) * 20f);
			}
		}
		else
		{
			// A normal placement destroys only replaced props still at the placed stage; started
			// or completed ones stay until construction replaces them. Non-ghost player props then
			// get a construct command.
			PropActor propActor2;
			while ((propActor2 = this.FirstReplaces(PropState.Placed)) != null)
			{
				propActor2.Destroy();
			}
			if (this.propBeh != null)
			{
				this.propBeh.ApplyBuildProgress();
			}
			if (this.newPlacementFor == null && !this.buildComplete && Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
			{
				this.IssueConstructCommand();
			}
			if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
			{
				Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("PropPlaced"), 1f, 1f);
			}
		}
		if (this.accents != null)
		{
			foreach (PropAccentActor accentActor in this.accents)
			{
				accentActor.UpdateKeyProp();
			}
		}
	}

	/// <summary>
	/// Fills the inventory with the full build item count, but only when the build filter is a
	/// concrete item type.
	/// </summary>
	public void ProvideBuildResources()
	{
		IItemType itemType;
		if ((itemType = (this.type.buildItemFilter as IItemType)) != null)
		{
			this.inventory.AddInstancesByType(itemType, this.type.buildItemCount, null);
		}
	}

	/// <summary>
	/// Consumes the required items from the inventory and starts the decay clock before the
	/// BuildStarted hook.
	/// </summary>
	private void StartBuild()
	{
		this.buildStarted = true;
		this.inventory.ConsumeByFilter(this.type.buildItemFilter, this.type.buildItemCount, null);
		this.lastDecayTime = Manager<TimeManager>.Instance.seconds;
		this.BuildStarted();
	}

	/// <summary>
	/// A fresh build clears fire state and any pending demolition. Facets are told, and pathing
	/// links are created now that buildStarted is true.
	/// </summary>
	protected virtual void BuildStarted()
	{
		this.burning = 0f;
		this.burned = 0f;
		if (this.propBeh != null)
		{
			Manager<PropManager>.Instance.RemoveFromDemolitionQueue(this.propBeh);
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				propFacet.BuildStarted();
			}
		}
		this.UpdatePathingLinks();
	}

	/// <summary>
	/// Quality is the distributed quality result × 100, from precision, the research entry's
	/// required skill (0 without one), difficulty and skill curve. It must be set before health,
	/// because GetMaxHealth reads it once buildComplete is true.
	/// </summary>
	private void CompleteBuild()
	{
		this.quality = Character.DistributedQualityResult(OctoberMath.DistributedRandom(0f, 1f, 2), this.buildPrecision, (this.type.researchEntry != null) ? this.type.researchEntry.requiredSkill : 0, this.type.difficulty, this.type.skillCurve) * 100f;
		this.initialBuildComplete = true;
		this.buildComplete = true;
		this.health = (float)this.GetMaxHealth();
		this.BuildCompleted();
	}

	/// <summary>
	/// Value is refreshed on the prop's own belonging, or on the room containing it when it has
	/// none. Player props also dirty their strategy address.
	/// </summary>
	protected virtual void BuildCompleted()
	{
		if (this.belonging != null)
		{
			this.belonging.UpdateValue();
		}
		else
		{
			RoomActor roomAt;
			if ((roomAt = Manager<RoomManager>.Instance.GetRoomAt(this.tilePos)) != null)
			{
				roomAt.belonging.UpdateValue();
			}
		}
		if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
		{
			Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("PropComplete"), 1f, 1f);
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				propFacet.BuildCompleted();
			}
		}
		if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
		{
			Manager<StrategyManager>.Instance.DirtyAddress(this.tilePos);
		}
	}

	/// <summary>
	/// Runs when Damage brings health to zero or when Burn reaches full burn. A faction prop with a
	/// dismantle command is simply destroyed.
	/// </summary>
	protected virtual void Broken(Actor by)
	{
		EndlessMonsterMoment endlessMonsterMoment;
		if ((endlessMonsterMoment = (Manager<MomentManager>.Instance.GetMoment("EndlessMonsterMoment") as EndlessMonsterMoment)) != null)
		{
			endlessMonsterMoment.stats.IncrementPropertyDamage(this.GetValue());
		}
		if (this.faction != null)
		{
			if (this.repairCommand != null)
			{
				this.repairCommand.Cancel();
			}
			if (this.dismantleCommand != null)
			{
				this.Destroy();
				return;
			}
		}
		Manager<FireManager>.Instance.EjectActorFires(this, 0f);
		bool flag = false;
		// At zero health the prop returns to an unbuilt state. Only then, with a behavior and the
		// destruction graphics setting on, is the behavior queued for demolition instead of having
		// progress re-applied at once. When Burn breaks a prop that still has health, its build
		// state is kept.
		if (this.health <= 0f)
		{
			this.buildStarted = false;
			this.buildComplete = false;
			this.buildProgress = 0f;
			this.buildPrecision = 0f;
			this.dismantleProgress = 0f;
			this.health = 0f;
			this.quality = 0f;
			this.wetness = 0f;
			Manager<StrategyManager>.Instance.DirtyAddress(this.tilePos);
			if (this.propBeh != null && Manager<SettingsManager>.Instance.GetGlobalBoolValue("Oct.Settings.Global.Graphics.Destruction"))
			{
				flag = true;
				Manager<PropManager>.Instance.AddToDemolitionQueue(this.propBeh);
			}
		}
		this.EjectProjectiles();
		this.UpdatePathingLinks();
		if (!flag)
		{
			if (this.propBeh != null)
			{
				this.propBeh.ApplyBuildProgress();
			}
			if (this.accents != null)
			{
				foreach (PropAccentActor accentActor in this.accents)
				{
					accentActor.UpdateKeyProp();
				}
			}
		}
		// A faction prop with no other command gets a rebuild command.
		if (this.constructionCommand == null && this.faction != null)
		{
			this.IssueRebuildCommand();
		}
		if (this.belonging != null)
		{
			this.belonging.UpdateValue();
		}
		else
		{
			RoomActor roomAt;
			if ((roomAt = Manager<RoomManager>.Instance.GetRoomAt(this.tilePos)) != null)
			{
				roomAt.belonging.UpdateValue();
			}
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				propFacet.Broken();
			}
		}
	}

	/// <summary>
	/// Registers the prop with PropManager, flattens its tile when the type asks for it, and
	/// notifies prop facets.
	/// </summary>
	protected virtual void AddToWorld()
	{
		Manager<PropManager>.Instance.AddActor(this);
		if (this.type.flattenTiles)
		{
			Manager<TerrainManager>.Instance.FlattenTile(this.tilePos);
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				propFacet.AddToWorld();
			}
		}
	}

	/// <summary>
	/// removingFromWorld is true for the whole teardown and false again at the end.
	/// </summary>
	protected virtual void RemoveFromWorld()
	{
		this.removingFromWorld = true;
		if (this.pathingLinks != null)
		{
			foreach (PropPathingLinkInstance propPathingLinkInstance in this.pathingLinks)
			{
				propPathingLinkInstance.Destroy();
			}
			this.pathingLinks = null;
		}
		if (this.propBeh != null)
		{
			Manager<PropManager>.Instance.RemoveFromDemolitionQueue(this.propBeh);
		}
		if (this.accents != null)
		{
			// Accents are removed back to front because RemoveAccent shrinks the list and sets it
			// to null when it empties, which ends the loop at the same time.
			for (int i = this.accents.Count - 1; i >= 0; i--)
			{
				this.RemoveAccent(this.accents[i]);
			}
		}
		// A preview only leaves the preview set. A placed prop also releases its belonging (or
		// refreshes its room's value), drops and destroys its inventory, and notifies facets.
		if (this.preview)
		{
			Manager<PropManager>.Instance.RemovePreview(this);
		}
		else
		{
			if (this.belonging == null)
			{
				RoomActor roomAt;
				if ((roomAt = Manager<RoomManager>.Instance.GetRoomAt(this.tilePos)) != null)
				{
					roomAt.belonging.UpdateValue();
				}
			}
			else
			{
				this.belonging.Destroy();
				this.belonging = null;
			}
			if (this.inventory != null)
			{
				this.inventory.DropAll(true, Log.None, null);
				this.inventory.Destroy();
				this.inventory = null;
			}
			foreach (Facet facet in this.facets)
			{
				PropFacet propFacet;
				if ((propFacet = (facet as PropFacet)) != null)
				{
					propFacet.RemoveFromWorld();
				}
			}
			// An unfinished but started prop with health left refunds part of its materials. The
			// visit keeps the k-th type with probability 1/k, so each type the filter visits is
			// equally likely; with three types, the third replaces the pick one time in three.
			if (this.buildStarted && !this.buildComplete && this.health > 0f)
			{
				IItemType refundType = null;
				float totalWeight = 0f;
				if (this.type.buildItemFilter != null)
				{
					this.type.buildItemFilter.Visit(delegate(IItemType type)
					{
						float num = UnityEngine.Random.value;
						float num2 = totalWeight + 1f;
						totalWeight = num2;
						if (num * num2 <= 1f)
						{
							refundType = type;
						}
					});
					if (refundType.definition is StackedItemType)
					{
						// Refund = round(count × health × 0.5 / maxHealth); for example, 10 items
						// at full health gives 5. Only stacked item types are refunded, and their
						// condition is health / maxHealth.
						int num2 = Mathf.RoundToInt((float)this.type.buildItemCount * this.health * 0.5f / (float)this.GetMaxHealth());
						if (num2 > 0)
						{
							Manager<ItemManager>.Instance.DropStack(this.pos, refundType, num2, this.health / (float)this.GetMaxHealth(), Ignored.No, Log.Added, "dismantled", null);
						}
					}
				}
			}
		}
		if (this.type.flattenTiles)
		{
			Manager<TerrainManager>.Instance.UnflattenTile(this.tilePos);
		}
		// The construct, repair, rebuild and dismantle commands are cancelled here; crate, uncrate
		// and move commands are not.
		if (this.constructCommand != null)
		{
			this.constructCommand.Cancel();
		}
		if (this.repairCommand != null)
		{
			this.repairCommand.Cancel();
		}
		if (this.rebuildCommand != null)
		{
			this.rebuildCommand.Cancel();
		}
		if (this.dismantleCommand != null)
		{
			this.dismantleCommand.Cancel();
		}
		Manager<PropManager>.Instance.RemoveActor(this);
		// Fires are ejected except while quitting. Attachments and reservations are then released,
		// iterating back to front because each release edits the list.
		if (!ManagerBehavior.Instance.quitting)
		{
			Manager<FireManager>.Instance.EjectActorFires(this, 0f);
		}
		if (this.attachedTo != null)
		{
			this.attachedTo.Detach(this);
		}
		for (int j = this.attached.Count - 1; j >= 0; j--)
		{
			this.Detach(this.attached[j]);
		}
		if (this.reservedBy != null)
		{
			this.reservedBy.ForceRelease(this);
		}
		if (this.reserved != null)
		{
			for (int k = this.reserved.Count - 1; k >= 0; k--)
			{
				this.ForceRelease(this.reserved[k]);
			}
		}
		// The behavior's GameObject is destroyed and the link cleared, which also takes it out of
		// the demolition queue through SetBehavior.
		if (this.behavior != null)
		{
			UnityEngine.Object.Destroy(this.behavior.gameObject);
			this.SetBehavior(null);
		}
		this.removingFromWorld = false;
	}

	/// <summary>
	/// Also damages the prop by progress × max health.
	/// </summary>
	public void Dismantle(Actor by, float progress, float quality)
	{
		this.lastConstruction = Manager<TimeManager>.Instance.seconds;
		float num = this.dismantleProgress;
		// Each call adds progress scaled by quality, from 0.25x at quality 0 to 0.75x at quality
		// 1, up to 0.75 in all.
		this.dismantleProgress = Mathf.Min(this.dismantleProgress + progress * (0.25f + 0.5f * quality), 0.75f);
		float num2 = this.dismantleProgress;
		this.Damage(by, progress * (float)this.GetMaxHealth());
		// A prop broken by this call refunds as if at least 0.25 dismantled. The value is captured
		// before Broken resets dismantleProgress.
		if (this.health <= 0f)
		{
			num2 = Mathf.Max(num2, 0.25f);
		}
		Character character;
		if ((character = (by as Character)) != null && Manager<FactionManager>.Instance.IsPlayerFaction(character.faction))
		{
			// Refund is the whole-item step between old and new progress. For example, with 8
			// items, going from 0.5 to 0.75 gives 6 − 4 = 2 items, dropped at condition 0.5 using
			// the same even random type pick as RemoveFromWorld. Only player-faction characters
			// receive refunds.
			int num3 = OctoberMath.FloorToInt(num2 * (float)this.type.buildItemCount) - OctoberMath.FloorToInt(num * (float)this.type.buildItemCount);
			if (num3 > 0)
			{
				IItemType refundType = null;
				float totalWeight = 0f;
				this.type.buildItemFilter.Visit(delegate(IItemType type)
				{
					float num4 = UnityEngine.Random.value;
					float num5 = totalWeight + 1f;
					totalWeight = num5;
					if (num4 * num5 <= 1f)
					{
						refundType = type;
					}
				});
				if (refundType != null)
				{
					Manager<ItemManager>.Instance.DropStack(this.pos, refundType, num3, 0.5f, Ignored.No, Log.Added, "dismantled", null);
				}
			}
		}
	}

	/// <summary>
	/// The base runs first. Health damage applies only after the build has started, scaled by
	/// DamageScale. A hit with a causer jostles a behavior that is not animating.
	/// </summary>
	public override void Damage(Actor causer, float damage)
	{
		base.Damage(causer, damage);
		if (this.buildStarted)
		{
			damage *= this.DamageScale(causer);
			if (causer != null && this.behavior != null && !this.propBeh.IsAnimating(null))
			{
				this.propBeh.Jostle(-0.1f);
			}
			this.health -= damage;
			if (this.health <= 0f)
			{
				this.Broken(causer);
				return;
			}
			// A completed faction prop at or below 25% of max health gets a repair command, unless
			// it is being dismantled or rebuilt.
			if (this.buildComplete && this.dismantleCommand == null && this.rebuildCommand == null && this.faction != null && this.health <= (float)this.GetMaxHealth() * 0.25f)
			{
				this.IssueRepairCommand();
			}
			if (this.propBeh != null)
			{
				this.propBeh.UpdatePropMats(this.type, null);
			}
			if (this.newPlacement != null && this.newPlacement.propBeh != null)
			{
				this.newPlacement.propBeh.UpdatePropMats(this.type, null);
			}
			if (this.accents != null)
			{
				foreach (PropAccentActor accentActor in this.accents)
				{
					accentActor.UpdateKeyProp();
				}
			}
		}
	}

	/// <summary>
	/// Indexes match the type's pathingLinks list. The array is null before the build starts.
	/// </summary>
	public PropPathingLinkInstance GetPathingLink(int index)
	{
		return this.pathingLinks[index];
	}

	/// <summary>
	/// Without a started build, links are destroyed. With one, each link in the type gets an
	/// instance built by reflection with (this, index) and evaluated on first use; later calls
	/// re-evaluate the existing instances.
	/// </summary>
	private void UpdatePathingLinks()
	{
		if (!this.buildStarted)
		{
			if (this.pathingLinks != null)
			{
				foreach (PropPathingLinkInstance propPathingLinkInstance in this.pathingLinks)
				{
					propPathingLinkInstance.Destroy();
				}
				this.pathingLinks = null;
				return;
			}
		}
		else if (this.type.pathingLinks != null)
		{
			if (this.pathingLinks == null)
			{
				this.pathingLinks = new PropPathingLinkInstance[this.type.pathingLinks.Count];
				for (int i = 0; i < this.type.pathingLinks.Count; i++)
				{
					this.pathingLinks[i] = (Activator.CreateInstance(this.type.pathingLinks[i].linkClass, new object[]
					{
						this,
						i
					}) as PropPathingLinkInstance);
					this.pathingLinks[i].Evaluate();
				}
				return;
			}
			for (int j = 0; j < this.type.pathingLinks.Count; j++)
			{
				this.pathingLinks[j].Evaluate();
			}
		}
	}

	/// <summary>
	/// For Construction queries from another prop, this prop blocks, except that a preview lets
	/// through the props it replaces.
	/// </summary>
	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		if (actor is PropActor && query == BlockingQuery.Construction)
		{
			if (this.preview)
			{
				bool isReplacement = false;
				this.VisitReplaces(delegate(PropActor replaces)
				{
					if (replaces == actor)
					{
						isReplacement = true;
					}
				}, PropState.PlacedStartedOrCompleted);
				if (isReplacement)
				{
					return BlockingResult.Clear;
				}
			}
			return new BlockingResult(true, this);
		}
		if (query == BlockingQuery.LineOfSight && this.testingLineOfSight)
		{
			return new BlockingResult(true, this);
		}
		// An unstarted prop blocks nothing except room boundaries.
		if (query != BlockingQuery.RoomBoundary && !this.buildStarted)
		{
			return BlockingResult.Clear;
		}
		if (query == BlockingQuery.Camera && this.propBeh != null && !this.propBeh.layerVisible)
		{
			return BlockingResult.Clear;
		}
		// Monsters get a special result when pathing: 0 for scale 2 or more, 2 for smaller ones.
		if (query == BlockingQuery.Pathing)
		{
			Character character;
			if ((character = (actor as Character)) != null && character.type.genus == CharacterType.Genus.Monster)
			{
				return new BlockingResult((character.type.scale >= 2f) ? 0f : 2f, this);
			}
		}
		if (query == BlockingQuery.Outlines)
		{
			return BlockingResult.Clear;
		}
		if (query == BlockingQuery.Debris)
		{
			return BlockingResult.Clear;
		}
		return base.IsBlocking(actor, query, from, delta);
	}

	/// <summary>
	/// Gives the resolved prefab's type string, or null while unresolved or for props without
	/// resolvable prefabs.
	/// </summary>
	public string ResolvablePrefabType()
	{
		if (this.prefab > -1 && this.type.resolvablePrefabs.Count > 0)
		{
			return this.type.resolvablePrefabs[this.prefab].prefabType;
		}
		return null;
	}

	/// <summary>
	/// Damage = scale × 50 / (12 × (1 + quality)) × a DistributedRandom factor. Quality 0 allows up
	/// to about 4.17; quality 100 allows about 0.041.
	/// </summary>
	protected void RollDecay(float damageScale = 1f)
	{
		this.Damage(null, damageScale * (50f / (12f * (1f + this.quality))) * OctoberMath.DistributedRandom(0f, 1f, 2));
	}

	/// <summary>
	/// Only props with build progress get wet, scaled by time dilation and capped at 1. Each hit
	/// also rolls a small decay of 0.005 × dilation.
	/// </summary>
	public override void RainHit()
	{
		base.RainHit();
		if (this.buildProgress > 0f)
		{
			this.wetness = Mathf.Min(this.wetness + 1f * Manager<TimeManager>.Instance.dilation, 1f);
			this.RollDecay(0.005f * Manager<TimeManager>.Instance.dilation);
		}
	}

	private void SetIgnored(bool ignored)
	{
		if (!ignored && Manager<FactionManager>.Instance.playerFaction != null)
		{
			this.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General, false);
		}
	}

	public override string GetName()
	{
		return this.type.name;
	}

	/// <summary>
	/// OR-combines the construction command's status with every prop facet's status.
	/// </summary>
	public virtual CommandStatus GetStatus()
	{
		CommandStatus commandStatus = CommandStatus.None;
		if (this.constructionCommand != null)
		{
			commandStatus |= this.constructionCommand.GetStatus();
		}
		foreach (Facet facet in this.facets)
		{
			PropFacet propFacet;
			if ((propFacet = (facet as PropFacet)) != null)
			{
				commandStatus |= propFacet.GetStatus();
			}
		}
		return commandStatus;
	}

	public virtual float DamageScale(Actor causer)
	{
		return 1f;
	}

	/// <summary>
	/// Completed: (0.25 + 0.0075 × quality) × type.maxHealth, so quality 0 gives 0.25×, 50 gives
	/// 0.625× and 100 gives 1×. Started: 0.25×. Otherwise 0.
	/// </summary>
	public float GetMaxHealth()
	{
		if (this.buildComplete)
		{
			return (0.25f + 0.0075f * this.quality) * this.type.maxHealth;
		}
		if (this.buildStarted)
		{
			return 0.25f * this.type.maxHealth;
		}
		return 0f;
	}

	/// <summary>
	/// Value grows with the square of quality: quality 50 gives minValue + 0.25 × (maxValue −
	/// minValue). It is 0 until completion.
	/// </summary>
	public float GetValue()
	{
		if (this.buildComplete)
		{
			return this.type.minValue + Mathf.Pow(this.quality * 0.01f, 2f) * (this.type.maxValue - this.type.minValue);
		}
		return 0f;
	}

	public void MoveProp()
	{
		Manager<PropManager>.Instance.Place(this);
	}

	/// <summary>
	/// The player's own props get command entries and edit controls; a ghost shows the move or
	/// uncrate command and the owner properties of the original or its crate. Stats come from the
	/// original when this is a ghost.
	/// </summary>
	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		if (Manager<FactionManager>.Instance.IsPlayerFaction(this.faction))
		{
			if (!Manager<SelectionManager>.Instance.IsTactical())
			{
				if (this.newPlacementFor == null)
				{
					// The construct entry has no issue delegate and is shown only while the first
					// build is unfinished and a construct command exists.
					visitor.VisitSharedCommandProperty(this.type.constructCommandType, null, this.constructCommand, !this.initialBuildComplete && this.constructCommand != null, Manager<CommandManager>.Instance.GetCommandType(this.type.constructCommandType), 0, false, null);
					visitor.VisitSharedCommandProperty(this.type.rebuildCommandType, new CommandGetOrIssueDelegate(this.IssueRebuildCommand), this.rebuildCommand, this.initialBuildComplete, null, 0, false, null);
					visitor.VisitSharedCommandProperty(this.type.repairCommandType, new CommandGetOrIssueDelegate(this.IssueRepairCommand), this.repairCommand, this.buildComplete && Mathf.FloorToInt((float)this.GetMaxHealth() - this.health) > 0 && this.burned < 1f, null, 0, false, null);
					visitor.VisitSharedCommandProperty(this.type.dismantleCommandType, new CommandGetOrIssueDelegate(this.IssueDismantleCommand), this.dismantleCommand, this.buildComplete, null, 0, false, null);
					visitor.VisitSharedCommandProperty("Crate", new CommandGetOrIssueDelegate(this.IssueCrateCommand), this.crateCommand, this.buildComplete && this.type.crateable, null, 0, false, null);
					visitor.VisitSharedCommandProperty("Move", null, this.moveCommand, this.moveCommand != null, null, 0, false, null);
					visitor.VisitSingleIconButtonProperty("Move", null, delegate
					{
						this.MoveProp();
					}, this.buildComplete && this.type.crateable);
				}
				else
				{
					if (this.newPlacementFor.moveCommand != null)
					{
						visitor.VisitSharedCommandProperty("Move", null, this.newPlacementFor.moveCommand, true, null, 0, false, null);
					}
					else
					{
						visitor.VisitSharedCommandProperty("Uncrate", null, this.uncrateCommand, true, null, 0, false, null);
					}
					if (this.newPlacementFor.inCrate != null)
					{
						if (this.newPlacementFor.inCrate.belonging != null)
						{
							this.newPlacementFor.inCrate.belonging.VisitProperties(visitor);
						}
					}
					else if (this.newPlacementFor.belonging != null)
					{
						this.newPlacementFor.belonging.VisitProperties(visitor);
					}
				}
			}
			if (this.newPlacementFor != null)
			{
				visitor.VisitSingleTextProperty("Health", OctoberMath.CeilToInt(this.newPlacementFor.health) + " / " + OctoberMath.CeilToInt((float)this.newPlacementFor.GetMaxHealth()));
				visitor.VisitSingleIntProperty("Quality", OctoberMath.CeilToInt(this.newPlacementFor.quality));
				if (this.type.maxValue > 0f)
				{
					visitor.VisitSingleTextProperty("Prestige", UIManager.ColorText(Mathf.RoundToInt(this.newPlacementFor.GetValue()).ToString(), Color.yellow));
				}
			}
			else if (this.buildComplete)
			{
				visitor.VisitSingleTextProperty("Health", OctoberMath.CeilToInt(this.health) + " / " + OctoberMath.CeilToInt((float)this.GetMaxHealth()));
				visitor.VisitSingleIntProperty("Quality", OctoberMath.CeilToInt(this.quality));
				if (this.type.maxValue > 0f)
				{
					visitor.VisitSingleTextProperty("Prestige", UIManager.ColorText(Mathf.RoundToInt(this.GetValue()).ToString(), Color.yellow));
				}
				CommandStatus commandStatus = this.GetStatus();
				if (!commandStatus.IsNone())
				{
					visitor.VisitSingleTextProperty("Status", commandStatus.status);
				}
			}
			else if (this.buildStarted)
			{
				visitor.VisitSingleTextProperty("Health", OctoberMath.CeilToInt(this.health) + " / " + OctoberMath.CeilToInt((float)this.GetMaxHealth()));
				visitor.VisitSingleIntProperty("Precision", OctoberMath.CeilToInt(this.buildPrecision));
				visitor.VisitSingleIntProperty("Progress", Mathf.RoundToInt(this.buildProgress * 100f));
				CommandStatus commandStatus2 = this.GetStatus();
				if (!commandStatus2.IsNone())
				{
					visitor.VisitSingleTextProperty("Status", commandStatus2.status);
				}
			}
			else
			{
				if (this.type.buildItemFilter != null)
				{
					visitor.VisitSingleTextProperty("Ingredients", string.Concat(new object[]
					{
						this.type.buildItemFilter.GetName(),
						" ",
						this.inventory.CountByFilter(this.type.buildItemFilter),
						" / ",
						this.type.buildItemCount
					}));
				}
				CommandStatus commandStatus3 = this.GetStatus();
				if (!commandStatus3.IsNone())
				{
					visitor.VisitSingleTextProperty("Status", commandStatus3.status);
				}
			}
			if (this.wetness > 0f)
			{
				visitor.VisitSingleIntProperty("Wetness", Mathf.RoundToInt(this.wetness * 100f));
			}
			if (this.type.resolvablePrefabs.Count > 0)
			{
				if (this.type.resolvablePrefabs.Count > 1)
				{
					// An automatically resolved prefab is shown wrapped in asterisks, while a
					// manual choice is shown plain.
					string value = null;
					if (this.prefab != -1)
					{
						value = this.type.resolvablePrefabs[this.concrete.prefab].name;
						if (!this.manual)
						{
							value = "*" + value + "*";
						}
					}
					else
					{
						value = "Unresolved";
					}
					visitor.VisitSharedChoiceProperty("Type", value, new System.Action(this.concrete.ChooseType), true, true);
				}
				if (this.type.manualRotation)
				{
					visitor.VisitSharedButtonProperty("Rotate", new System.Action(this.Rotate), true);
				}
				if (this.type.resolvablePrefabs.Count > 1)
				{
					visitor.VisitSharedButtonProperty("Randomize", new System.Action(this.Reseed), true);
				}
			}
			else if (this.type.prefabs.Count > 1)
			{
				visitor.VisitSharedChoiceProperty("Type", this.type.prefabs[this.concrete.prefab].name, new System.Action(this.concrete.ChooseType), true, true);
			}
			// Color pickers show and edit the concrete prop's colors, one per slot that has a
			// non-empty palette.
			for (int i = 0; i < this.type.colorSlots.Count; i++)
			{
				PropColorSlot propMat = this.type.colorSlots[i];
				if (propMat.palette != null && propMat.palette.colors.Count > 0)
				{
					visitor.VisitSharedColorProperty(propMat.name, this.concrete.materialColors[i], propMat.palette.colors, delegate(Color color)
					{
						this.concrete.SetMaterialColor(propMat.name, color);
					}, true);
				}
			}
		}
		else
		{
			if (this.buildComplete)
			{
				visitor.VisitSingleTextProperty("Health", OctoberMath.CeilToInt(this.health) + " / " + OctoberMath.CeilToInt((float)this.GetMaxHealth()));
			}
			else if (this.buildStarted)
			{
				visitor.VisitSingleTextProperty("Health", OctoberMath.CeilToInt(this.health) + " / " + OctoberMath.CeilToInt((float)this.GetMaxHealth()));
				visitor.VisitSingleIntProperty("Progress", Mathf.RoundToInt(this.buildProgress * 100f));
			}
			else if (this.type.buildItemFilter != null)
			{
				visitor.VisitSingleTextProperty("Ingredients", string.Concat(new object[]
				{
					this.type.buildItemFilter.GetName(),
					" ",
					this.inventory.CountByFilter(this.type.buildItemFilter),
					" / ",
					this.type.buildItemCount
				}));
			}
			// Factionless props offer the player a dismantle once started, through
			// IssuePlayerDismantleCommand.
			if (this.faction == null)
			{
				visitor.VisitSharedCommandProperty(this.type.dismantleCommandType, new CommandGetOrIssueDelegate(this.IssuePlayerDismantleCommand), this.dismantleCommand, this.buildStarted, null, 0, false, null);
			}
		}
		base.VisitProperties(visitor);
	}

	/// <summary>
	/// Debug helper: deals 10000 damage to this prop and to every other selected prop.
	/// </summary>
	private void DebugBreak()
	{
		this.Damage(null, 10000f);
		for (int i = Manager<SelectionManager>.Instance.selected.Count - 1; i >= 0; i--)
		{
			PropBehavior propBehavior;
			if ((propBehavior = (Manager<SelectionManager>.Instance.selected[i] as PropBehavior)) != null && propBehavior.prop != this)
			{
				propBehavior.prop.Damage(null, 10000f);
			}
		}
	}

	/// <summary>
	/// Debug helper: clears replaced props first, then adds one step of the type's progress
	/// multiplier.
	/// </summary>
	private void DebugProgressBuild()
	{
		PropActor propActor;
		while ((propActor = this.FirstReplaces(PropState.PlacedStartedOrCompleted)) != null)
		{
			propActor.Destroy();
		}
		this.ProgressBuild(this.type.progressMultiplier, Mathf.Pow(UnityEngine.Random.value, 2f) * 20f);
	}

	/// <summary>
	/// Debug helper: clears replaced props first, then completes the build.
	/// </summary>
	private void DebugCompleteBuild()
	{
		PropActor propActor;
		while ((propActor = this.FirstReplaces(PropState.PlacedStartedOrCompleted)) != null)
		{
			propActor.Destroy();
		}
		this.ProgressBuild(1f, Mathf.Pow(UnityEngine.Random.value, 2f) * 20f);
	}

	/// <summary>
	/// Debug entries appear only when PropManager's debug mode is on; Progress and Complete only
	/// before completion.
	/// </summary>
	public override void VisitContextFunctions(IContextFunctionVisitor visitor)
	{
		base.VisitContextFunctions(visitor);
		if (!Manager<PropManager>.Instance.debugEnabled)
		{
			return;
		}
		if (!this.buildComplete)
		{
			visitor.VisitContextFunction("Debug: Progress", new System.Action(this.DebugProgressBuild));
			visitor.VisitContextFunction("Debug: Complete", new System.Action(this.DebugCompleteBuild));
		}
		visitor.VisitContextFunction("Debug: Damage", delegate()
		{
			this.Damage(null, 10f);
		});
		if (this.type.crateable)
		{
			visitor.VisitContextFunction("Debug: Pack", new System.Action(this.Crate));
		}
		visitor.VisitContextFunction("Debug: Break", new System.Action(this.DebugBreak));
	}

	/// <summary>
	/// Looks at the first climb link with both ends linked and no projectile. The rope deploy is
	/// offered only when a selected character has a climbing rope equipped as Secondary, and at
	/// most one entry is ever added.
	/// </summary>
	public override void VisitMicroInteractions(IMicroInteractionVisitor visitor)
	{
		base.VisitMicroInteractions(visitor);
		if (this.pathingLinks != null)
		{
			PropPathingLinkInstance[] array = this.pathingLinks;
			for (int i = 0; i < array.Length; i++)
			{
				ClimbPropPathingLinkInstance climbLink;
				if ((climbLink = (array[i] as ClimbPropPathingLinkInstance)) != null && climbLink.linkedTo != TilePos.Invalid && climbLink.linkedFrom != TilePos.Invalid && climbLink.projectile == null)
				{
					bool flag = false;
					foreach (ActorBehavior actorBehavior in Manager<SelectionManager>.Instance.selected)
					{
						CharacterBehavior characterBehavior;
						if ((characterBehavior = (actorBehavior as CharacterBehavior)) != null && characterBehavior.character.inventory != null)
						{
							InstancedItem instancedItem;
							if ((instancedItem = (characterBehavior.character.inventory.GetEquipped("Secondary") as InstancedItem)) != null && instancedItem.type.definition is ClimbingRopeInstancedItemType)
							{
								flag = true;
								break;
							}
						}
					}
					if (!flag)
					{
						break;
					}
					visitor.VisitMicroInteraction("Deploy Climbing Rope", (Character owner) => new DeployClimbingRopeCommand(owner, climbLink), null);
					break;
				}
			}
		}
	}

	/// <summary>
	/// For the same faction after the first build: repair while completed, damaged by at least one
	/// whole point and not fully burned, and dismantle while completed. A prop broken after its
	/// first build offers nothing here.
	/// </summary>
	public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
	{
		base.VisitThirdPersonInteractions(forCharacter, visitor);
		if (this.faction == forCharacter.faction)
		{
			if (this.initialBuildComplete)
			{
				if (this.buildComplete && Mathf.FloorToInt((float)this.GetMaxHealth() - this.health) > 0 && this.burned < 1f)
				{
					visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Secondary, this, "Repair", () => new RepairVerb(this, "Building"), 100f, true));
				}
				if (this.buildComplete)
				{
					visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Secondary, this, "Dismantle", () => new DismantlePropVerb(this, "Building"), 10f, true));
					return;
				}
			}
			else
			{
				// i counts the build items still missing. Deposit is offered when the character
				// carries some, with a label showing the smaller of carried and needed; for
				// example, carrying 3 with 5 needed reads "Deposit 3".
				int num = this.type.buildItemCount;
				int i = num;
				bool flag = false;
				if (this.buildStarted)
				{
					flag = true;
				}
				else
				{
					i -= this.inventory.CountByFilter(this.type.buildItemFilter);
					if (i <= 0)
					{
						flag = true;
					}
					else
					{
						int num2 = forCharacter.CarriedByFilter(this.type.buildItemFilter);
						if (num2 > 0)
						{
							visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Deposit " + Mathf.Min(num2, i) + " " + this.type.buildItemFilter.GetName(), () => new DepositItemVerb(this.inventory, this.type.buildItemFilter, i, i), 100f, true));
						}
					}
				}
				// Build is hidden while the type's research is locked, or when the character has
				// no pawn to check it with. It is enabled once the supplies are complete or the
				// build has started; otherwise the label lists what is still needed.
				bool flag2 = false;
				if (this.type.researchEntry != null)
				{
					if (forCharacter.pawn != null)
					{
						if (!forCharacter.pawn.ResearchUnlocked(this.type.researchEntry))
						{
							flag2 = true;
						}
					}
					else
					{
						flag2 = true;
					}
				}
				if (!flag2)
				{
					if (flag)
					{
						visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Attack, this, "Build", () => new ConstructVerb(this, "Building"), 100f, flag));
						return;
					}
					visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Attack, this, "Build (Need " + i + " " + this.type.buildItemFilter.GetName() + ")", () => new ConstructVerb(this, "Building"), 100f, flag));
					return;
				}
			}
		}
		else if (this.faction == null && this.buildStarted)
		{
			visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Secondary, this, "Dismantle", () => new DismantlePropVerb(this, "Building"), 10f, true));
		}
	}

	/// <summary>
	/// Popup callback: applies the chosen prefab to every selected prop.
	/// </summary>
	public static void ApplyPrefabChoice(string name, object prefab)
	{
		foreach (ActorBehavior actorBehavior in Manager<SelectionManager>.Instance.selected)
		{
			PropActor propActor;
			if ((propActor = (actorBehavior.actor as PropActor)) != null)
			{
				propActor.PrefabChosen(name, prefab);
			}
		}
	}

	/// <summary>
	/// Props with resolvable prefabs list an "Auto" option (passed as null) plus every prefab with
	/// positive priority; others list all plain prefabs.
	/// </summary>
	public void ChooseType()
	{
		UISelectionPopupWindowContents uiselectionPopupWindowContents = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
		if (this.type.resolvablePrefabs.Count > 0)
		{
			uiselectionPopupWindowContents.AddOption("Auto", null, null);
			foreach (ResolvablePropPrefab prefab in this.type.resolvablePrefabs)
			{
				if (prefab.priority > 0f)
				{
					uiselectionPopupWindowContents.AddOption(prefab.name, prefab, null);
				}
			}
		}
		else
		{
			foreach (PropBehavior propBehavior in this.type.prefabs)
			{
				uiselectionPopupWindowContents.AddOption(propBehavior.name, propBehavior, null);
			}
		}
		uiselectionPopupWindowContents.AddCallback(new SelectionPopupSelectionChosenDelegate(PropActor.ApplyPrefabChoice));
	}

	/// <summary>
	/// Selection extends only to props of the same type on a visible layer whose storage settings
	/// accept the other prop's settings.
	/// </summary>
	public override bool CanAddToSelection(Actor selected)
	{
		if (!base.CanAddToSelection(selected))
		{
			return false;
		}
		PropActor propActor = (PropActor)selected;
		return propActor.type == this.type && this.propBeh.layerVisible && (this.storage == null || this.storage.settings == null || this.storage.settings.CanAddToSelection(propActor.storage.settings));
	}

	/// <summary>
	/// Indexes the resolvable list when the type has one, otherwise the plain list; -1 or an
	/// out-of-range index gives null.
	/// </summary>
	public virtual PropBehavior GetPrefab()
	{
		if (this.prefab == -1)
		{
			return null;
		}
		if (this.type.resolvablePrefabs.Count > 0)
		{
			if (this.type.resolvablePrefabs.Count > this.prefab)
			{
				return this.type.resolvablePrefabs[this.prefab].prefab;
			}
			return null;
		}
		else
		{
			if (this.type.prefabs.Count > this.prefab)
			{
				return this.type.prefabs[this.prefab];
			}
			return null;
		}
	}

	public virtual bool DetailPropAllowedAt(QtrTilePos qtr)
	{
		return false;
	}

	public virtual bool ItemAllowedAt(QtrTilePos qtr)
	{
		return false;
	}

	public override bool CanFireHit()
	{
		return this.buildStarted;
	}

	/// <summary>
	/// Only started props of a type with a positive burn rate can burn, and only until fully
	/// burned.
	/// </summary>
	public override bool CanBurn()
	{
		return this.buildStarted && this.burned < 1f && this.type.burnRate > 0f;
	}

	/// <summary>
	/// burned rises by delta × burnRate, capped at 1, and reaching 1 breaks the prop. Health is
	/// then capped at max × (0.1 + 0.9 × (1 − burned)), and any excess is removed through Damage.
	/// At burned 0.5 the cap is 0.55 × max, so a prop at full health takes 0.45 × max.
	/// </summary>
	public override void Burn(float delta)
	{
		if (this.burned < 1f)
		{
			this.burned = Mathf.Min(this.burned + delta * this.type.burnRate, 1f);
			if (this.burned >= 1f)
			{
				this.Broken(null);
			}
			float num = (float)this.GetMaxHealth() * (0.1f + (1f - this.burned) * 0.9f);
			float num2 = Mathf.Max(this.health - num, 0f);
			if (num2 > 0f)
			{
				this.Damage(null, num2);
			}
		}
	}

	/// <summary>
	/// Only for a prop owned by the player faction with storage enabled and no storage category.
	/// </summary>
	public override bool UseCustomPropertiesWindow()
	{
		return this.belonging != null && this.belonging.owner != null && Manager<FactionManager>.Instance.IsPlayerFaction(this.belonging.owner.Faction()) && this.storage != null && this.storage.storageType.storage && this.storage.storageType.category == null;
	}

	public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
	{
		UIWindowBehavior uiwindowBehavior = Manager<UIManager>.Instance.AddWindow(parent);
		uiwindowBehavior.InstanceContents<UIStorageSettingsWindowContents>();
		return uiwindowBehavior;
	}

	/// <summary>
	/// The queried position is ignored; the floor sits at the prop's height plus the type's floor
	/// height.
	/// </summary>
	public override float FloorHeight(Vector3 pos)
	{
		return this.pos.y + this.type.floorHeight;
	}

	public virtual bool IsUsable()
	{
		return this.buildComplete;
	}
}

/*
 * Crafting prop that keeps one item in storage slot 0 and queues recipe commands. It counts users
 * to toggle an in-use visual through its behavior. While the prop is reserved, the stored item is
 * reserved with it, and losing that item's reservation cancels the prop's reservations. Item
 * queries from other tiles are blocked. Pathing goes to the type's interaction point when it is
 * reachable and in line of sight, and falls back to base positions except for the "interact"
 * interaction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorkbenchPropActor : ProductionPropActor
{
	/// <summary>
	/// Not saved; Loaded sets it between 30 and 90 real seconds ahead, for example 45 seconds when
	/// the random value is 0.25.
	/// </summary>
	[OctSaveIgnoreField]
	private float nextAutonomousEval;

	public WorkbenchPropType workbenchType => type as WorkbenchPropType;

	public WorkbenchPropBehavior workbenchBeh => behavior as WorkbenchPropBehavior;

	public ItemActor item => storage.slots[0].item;

	/// <summary>
	/// A new slot handle is built on every access.
	/// </summary>
	public StorageSlot itemSlot => new StorageSlot(storage, 0);

	public FuelBurnerPropFacet fuelBurner { get; private set; }

	/// <summary>
	/// Counter of current users, raised by PushInUse and lowered by PopInUse in pairs.
	/// </summary>
	public int inUse { get; private set; }

	public bool autonomous { get; private set; } = true;


	[OctSaveIgnoreField]
	public Dictionary<string, List<ItemBelongingFacet>> itemsBySlot = new Dictionary<string, List<ItemBelongingFacet>>();

	public void PushInUse()
	{
		// The visual updates only when the count crosses between 0 and 1; going from 1 to 2 does
		// nothing.
		if (++inUse == 1 && workbenchBeh != null)
		{
			workbenchBeh.UpdateInUse();
		}
	}

	public void PopInUse()
	{
		if (--inUse == 0 && workbenchBeh != null)
		{
			workbenchBeh.UpdateInUse();
		}
	}

	public void SetAutonomous(bool autonomous)
	{
		this.autonomous = autonomous;
	}

	public CraftItemCommand QueueRecipe(ItemRecipe recipe)
	{
		// recipe.commandType needs a constructor taking the faction, this workbench and the
		// recipe, or Activator.CreateInstance throws.
		CraftItemCommand craftItemCommand = Activator.CreateInstance(recipe.commandType, faction, this, recipe) as CraftItemCommand;
		QueueCommand(craftItemCommand);
		return craftItemCommand;
	}

	public WorkbenchPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
	}

	public WorkbenchPropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Destroyed()
	{
		// Cancels every queued command from the end, in case cancelling removes an entry from the
		// list.
		for (int num = commands.Count - 1; num >= 0; num--)
		{
			commands[num].Cancel();
		}
		base.Destroyed();
	}

	public override void Loaded()
	{
		base.Loaded();
		nextAutonomousEval = Time.realtimeSinceStartup + 60f * (0.5f + UnityEngine.Random.value);
	}

	private void CancelItemReservation(Actor actor)
	{
		// Losing the stored item's reservation cancels the reservations on the whole prop.
		if (actor == item)
		{
			CancelReservations();
		}
	}

	public override void Reserved()
	{
		if (item != null)
		{
			reservedBy.TryReserve(item, CancelItemReservation);
		}
	}

	public override void Releasing()
	{
		if (item != null)
		{
			reservedBy.ReleaseIfReserved(item, CancelItemReservation);
		}
	}

	public bool ItemTypeRelevantToAutonomous(IItemType itemType)
	{
		foreach (ItemRecipe recipe in itemType.definition.recipes)
		{
			// True if any recipe for the item type is crafted at this workbench type and has a
			// positive autonomousPerMember.
			if (recipe.craftAt.Contains(workbenchType) && recipe.type.autonomousPerMember > 0)
			{
				return true;
			}
		}
		return false;
	}

	public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
	{
		// Item queries coming from any tile other than the workbench's own are reported as blocked
		// by it.
		if (query == BlockingQuery.Items && from != tilePos)
		{
			return new BlockingResult(blocked: true, this);
		}
		return base.IsBlocking(actor, query, from, delta);
	}

	protected override void AddToWorld()
	{
		base.AddToWorld();
		fuelBurner = this.GetFacet<FuelBurnerPropFacet>();
	}

	public override void ItemStored(ItemActor item)
	{
		base.ItemStored(item);
		// An item stored while the prop is reserved joins the same reservation.
		if (reservedBy != null)
		{
			reservedBy.TryReserve(item, CancelItemReservation);
		}
	}

	public override void ItemRemoved(ItemActor item)
	{
		// The item is released only if its reserver is the prop's reserver, before the base
		// removal.
		if (item.reservedBy != null && item.reservedBy == reservedBy)
		{
			reservedBy.ReleaseIfReserved(item, CancelItemReservation);
		}
		base.ItemRemoved(item);
	}

	public Vector3 ItemPosition()
	{
		if (storage != null && storage.storageType != null && storage.storageType.slots.Count > 0)
		{
			// The first storage slot's offset is rotated into world space; without slots, the
			// point half a unit above the prop is used.
			return pos + rot * storage.storageType.slots[0];
		}
		return pos + Vector3.up * 0.5f;
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
		if (!Manager<SelectionManager>.Instance.IsTactical() && !Manager<SelectionManager>.Instance.selected.Contains(behavior))
		{
			foreach (Command command in commands)
			{
				visitor.VisitSharedCommandProperty(command.type.name, null, command, available: true);
			}
		}
	}

	public override CommandStatus GetStatus()
	{
		CommandStatus status = base.GetStatus();
		if (status.blocked)
		{
			return status;
		}
		// A workbench needing a burner is blocked with a message when CastHeatSource finds none.
		if (workbenchType.requireNearbyBurner && Manager<PropManager>.Instance.CastHeatSource(tilePos, faction, 3, 3, reservedBy) == null)
		{
			return new CommandStatus("Requires Nearby Heat Source");
		}
		return CommandStatus.None;
	}

	private bool GetUsableInteractionPoint(Actor actor, out Vector3 interactPos)
	{
		bool result = false;
		interactPos = Vector3.negativeInfinity;
		// The flag stays set only during the check; the blocker list is allocated and freed around
		// it.
		testingLineOfSight = true;
		List<Actor> list = Manager<PathingManager>.Instance.AllocBlockerList();
		PopulateLineOfSightBlockerList(actor, list);
		Vector3 vector = Manager<PathingManager>.Instance.ResolveNavPos(LocalToWorld(type.interactionPoint));
		TilePos tilePos = vector;
		// The point is usable only if the actor can walk to and reach it and it has line of sight
		// to the prop.
		if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, tilePos) && Manager<PathingManager>.Instance.LineOfSight(actor, vector, LineOfSightTarget, list))
		{
			interactPos = vector;
			result = true;
		}
		Manager<PathingManager>.Instance.FreeBlockerList(list);
		testingLineOfSight = false;
		return result;
	}

	public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
	{
		// A zero interaction point means none is set, so base pathing is used.
		if (type.interactionPoint.magnitude > 0f)
		{
			if (GetUsableInteractionPoint(actor, out var interactPos))
			{
				positions.Add(interactPos);
				return;
			}
			// For "interact" an unusable point gives no targets instead of the base positions.
			if (interaction == "interact")
			{
				return;
			}
		}
		base.GetPathingTargetPositions(actor, positions, interaction);
	}

	public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
	{
		if (type.interactionPoint.magnitude > 0f)
		{
			if (GetUsableInteractionPoint(actor, out interactPos))
			{
				return true;
			}
			if (interaction == "interact")
			{
				return false;
			}
		}
		return base.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
	}

	public override bool UseCustomPropertiesWindow()
	{
		if (Manager<SelectionManager>.Instance.selected.Count == 1 && belonging.owner != null && Manager<FactionManager>.Instance.IsPlayerFaction(belonging.owner.Faction()))
		{
			return true;
		}
		return false;
	}

	public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
	{
		UIWindowBehavior uIWindowBehavior = Manager<UIManager>.Instance.AddWindow(parent);
		uIWindowBehavior.InstanceContents<UIWorkbenchPropWindowContents>().SetWorkbench(this);
		return uIWindowBehavior;
	}
}

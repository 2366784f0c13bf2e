/*
 * A production prop that tans hides. Each slot holds one hide instance taken from a stacked item
 * in the prop's inventory, plus the command that started it and a progress fraction. BeginTanning
 * fills a slot. Tick advances progress by one unit per game day, or clears the slot when its
 * command ends or the hide wears out. FinishTanning turns a completed hide into leather dropped at
 * the prop. After every slot change the behavior is asked to redraw the hides, and the
 * processing-window methods expose the slots and the command queue.
 */
using UnityEngine;

public class TanneryPropActor : ProductionPropActor, IProcessingProp
{
	public TanneryPropBehavior tanneryBeh { get { return behavior as TanneryPropBehavior; } }
	public TanneryPropType tanneryType { get { return type as TanneryPropType; } }

	/// <summary>
	/// Holds the state of one tanning slot, and an empty slot has null item, instance and command
	/// with zero progress.
	/// </summary>
	public struct TannerySlot
	{
		public StackedItem item; // the whole stack ...
		public StackedItemInstance instance; // ... includes this hide instance
		public TanHidesCommand command;
		public float progress;
	}

	public int slotCount { get { return tanneryType.slots; } }
	public int maxQueueLength { get { return tanneryType.queueLength; } }
	public TannerySlot[] slots { get; private set; }

	public void BeginTanning(int slot, StackedItem item, StackedItemInstance instance, TanHidesCommand command)
	{
		slots[slot].item = item;
		slots[slot].instance = instance;
		slots[slot].command = command;
		slots[slot].progress = 0f;
		tanneryBeh.RefreshSlots();
	}
	public ItemActor FinishTanning(int slot)
	{
		// Nothing happens before progress reaches 1, when the stack's type is not a hide type, or
		// when its creature has no leather type, and in each case the slot is left as it was.
		if (slots[slot].progress < 1f)
		{
			return null;
		}

		HideGeneratedItemType hideType = slots[slot].item.type as HideGeneratedItemType;
		if (hideType == null)
		{
			return null;
		}

		if (hideType.corpseType.leatherType == null)
		{
			return null;
		}

		// The instance leaves its stack and gains 25 durability capped at 100, so 60 becomes 85
		// and 90 becomes 100, before it is dropped as the leather type.
		slots[slot].item.RemoveInstance(slots[slot].instance);
		slots[slot].instance.durability = Mathf.Min(slots[slot].instance.durability + 25f, 100f);
		ItemActor item = Manager<ItemManager>.Instance.DropStackedItemInstance(pos, hideType.corpseType.leatherType, slots[slot].instance, Ignored.No, Log.Added, "tanned");

		slots[slot].item = null;
		slots[slot].instance = null;
		slots[slot].command = null;
		slots[slot].progress = 0f;
		tanneryBeh.RefreshSlots();

		return item;
	}

	public TanneryPropActor(PropType type, int prefab, Vector3 pos, int rot, Faction faction)
		: base(type, prefab, pos, rot, faction)
	{
		// Slot count comes from the type.
		slots = new TannerySlot[slotCount];
	}
	public TanneryPropActor(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	protected override void Destroyed()
	{
		// Pending commands in any slot are cancelled before the base teardown.
		foreach (var slot in slots)
		{
			if (slot.command != null)
			{
				slot.command.Cancel();
			}
		}

		base.Destroyed();
	}

	/// <summary>
	/// Returns the first hide instance in inventory that passes the type's tannable filter and the
	/// optional filter and sits in no slot. Only stacked items are considered.
	/// </summary>
	public bool GetFirstTannable(IItemFilter filter, out StackedItem item, out StackedItemInstance instance)
	{
		foreach (Item i in inventory.items)
		{
			if (!tanneryType.tannableFilter.Includes(i.type))
			{
				continue;
			}

			if (filter != null && !filter.Includes(i.type))
			{
				continue;
			}

			StackedItem stack = i as StackedItem;
			if (stack != null)
			{
				foreach (var ins in stack.instances)
				{
					bool working = false;
					foreach (var slot in slots)
					{
						if (slot.instance == ins)
						{
							working = true;
							break;
						}
					}

					if (!working)
					{
						item = stack;
						instance = ins;
						return true;
					}
				}
			}
		}

		item = null;
		instance = null;

		return false;
	}
	/// <summary>
	/// Counts the same instances GetFirstTannable chooses from, so a stack of three hides with one
	/// already in a slot counts 2.
	/// </summary>
	public int TannableCount(IItemFilter filter)
	{
		int count = 0;
		foreach (Item i in inventory.items)
		{
			if (!tanneryType.tannableFilter.Includes(i.type))
			{
				continue;
			}

			if (filter != null && !filter.Includes(i.type))
			{
				continue;
			}

			StackedItem stack = i as StackedItem;
			if (stack != null)
			{
				foreach (var ins in stack.instances)
				{
					bool working = false;
					foreach (var slot in slots)
					{
						if (slot.instance == ins)
						{
							working = true;
							break;
						}
					}

					if (!working)
					{
						++count;
					}
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Counts occupied slots whose item type passes the command's ingredient filter, where a null
	/// filter matches every slot, and other command types count 0.
	/// </summary>
	public override int InProgress(ProductionCommand command)
	{
		int count = 0;

		TanHidesCommand tanCommand = command as TanHidesCommand;
		if (tanCommand != null)
		{
			foreach (var slot in slots)
			{
				if (slot.item == null)
				{
					continue;
				}
				if (tanCommand.ingredientFilter == null || tanCommand.ingredientFilter.Includes(slot.item.type))
				{
					++count;
				}
			}
		}

		return count;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		bool dirty = false;
		for (int n = 0; n < slotCount; n++)
		{
			// Slots without an item or instance are skipped, and a filled slot is expected to also
			// hold its command.
			if (slots[n].item == null)
			{
				continue;
			}
			if (slots[n].instance == null)
			{
				continue;
			}

			bool cancel = false;
			// A destroyed command, or one whose filter now rejects the hide, ends the slot, and
			// the hide is dropped back as its original type.
			if (slots[n].command.destroyed)
			{
				cancel = true;
			}
			else
			{
				if (!slots[n].command.GetFilter().Includes(slots[n].item.type))
				{
					cancel = true;
				}
			}
			if (cancel)
			{
				slots[n].item.RemoveInstance(slots[n].instance);
				Manager<ItemManager>.Instance.DropStackedItemInstance(pos, slots[n].item.type, slots[n].instance, Ignored.No, Log.None);

				slots[n].item = null;
				slots[n].instance = null;
				slots[n].command = null;
				slots[n].progress = 0f;
				dirty = true;
			}
			else if (slots[n].instance.durability <= 0f)
			{
				slots[n].item = null;
				slots[n].instance = null;
				slots[n].command = null;
				slots[n].progress = 0f;
				dirty = true;
			}
			else if (slots[n].progress < 1f)
			{
				// Progress grows by dt over a game day's seconds, so a hide completes after one
				// game day. It is clamped at 1, which also triggers a redraw.
				slots[n].progress += dt / TimeManager.SecondsPerDay;
				if (slots[n].progress > 1f)
				{
					slots[n].progress = 1f;
					dirty = true;
				}
			}
		}

		if (dirty)
		{
			tanneryBeh.RefreshSlots();
		}
	}

	public override bool UseCustomPropertiesWindow()
	{
		// The custom window is used only with exactly one selection and an owner in a player
		// faction.
		if (Manager<SelectionManager>.Instance.selected.Count != 1)
			return false;
		if (belonging.owner == null)
			return false;
		if (!Manager<FactionManager>.Instance.IsPlayerFaction(belonging.owner.Faction()))
			return false;

		return true;
	}
	public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
	{
		var window = Manager<UIManager>.Instance.AddWindow(parent);
		window.InstanceContents<UIProcessingPropWindowContents>().SetProcessingProp(this);

		return window;
	}

	public bool SlotFull(int slot)
	{
		return slots[slot].item != null;
	}
	public string SlotName(int slot)
	{
		return slots[slot].item.GetName();
	}
	public float SlotProgress(int slot)
	{
		return slots[slot].progress;
	}
	public int QueueLength()
	{
		return commands.Count;
	}
	public ProductionCommand QueuedCommand(int index)
	{
		return commands[index];
	}

	/// <summary>
	/// A new tan command is queued for this faction and, when a window is given, shown in it.
	/// </summary>
	public void EnqueueCommand(UIProcessingPropWindowContents processingWindow)
	{
		var command = new TanHidesCommand(faction, this);
		QueueCommand(command);

		if (processingWindow != null)
		{
			processingWindow.JobDetails(command);
		}
	}
}

/*
 * Gives a prop item slots at offsets taken from its type. When the type is marked as storage, it
 * also adds stockpile settings and registers the prop with the stockpile manager. Store commands
 * reserve slots through SetStoreItemCommand and clear them through RemoveStoreItemCommand, while
 * SetItem tells the prop of each item stored or removed. The slot array and the settings are
 * shared by these calls. Building, breaking and removal add the prop to stockpiles or withdraw it,
 * drop held items and cancel pending commands, and settings changes recheck both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class StoragePropFacetType : FacetType
{
	public bool storage;
	public bool explicitRotation;
	public Rotator rotation;
	public ItemCategory category;
	public List<Vector3> slots = new List<Vector3>();

	public StoragePropFacetType(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}
}
public class StoragePropFacet : PropFacet, IStorageProvider
{
	public bool snapToSurface
	{
		get { return false; }
	}
	public BelongingFacet belonging { get { return prop.belonging; } }
	public Vector3 pos { get { return actor.pos; } }

	public StoragePropFacetType storageType { get { return type as StoragePropFacetType; } }

	public StorageSettings settings { get; private set; }
	public PropStorageSlot[] slots { get; private set; }

	public StoragePropFacet(PropActor prop, StoragePropFacetType type)
		: base(prop, type)
	{
		prop.SetStorage(this);

		// One slot is made per offset listed in the type, so an empty list gives zero slots.
		slots = new PropStorageSlot[type.slots.Count];

		if (storageType.storage)
		{
			settings = new StorageSettings(this);

			// A fixed category is allowed at once with priority 1, and such storage gets no copy
			// or paste buttons in VisitProperties.
			if (storageType.category != null)
			{
				settings.Allow(type.category);
				settings.SetPriority(1);
			}
		}
	}
	public StoragePropFacet(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	/// <summary>
	/// Returns the lowest-numbered slot holding no item, or -1 and false when all slots are full or
	/// there are none. A slot reserved by a store command but still empty counts as free.
	/// </summary>
	public bool GetFreeSlot(out int slot)
	{
		for (int n = 0; n < slots.Length; ++n)
		{
			if (slots[n].item == null)
			{
				slot = n;
				return true;
			}
		}

		slot = -1;
		return false;
	}

	public override void BuildStarted()
	{
		base.BuildStarted();

		// Whole-tile props push items off their entire tile, while quarter-tile props push them
		// only off their own quarter.
		if (prop.type is TilePropType)
		{
			Manager<ItemManager>.Instance.RedropItems(prop.tilePos);
			return;
		}
		QtrTilePropActor qtrProp = prop as QtrTilePropActor;
		if (qtrProp != null)
		{
			Manager<ItemManager>.Instance.RedropItems(qtrProp.qtrTile);
		}
	}
	public override void BuildCompleted()
	{
		base.BuildCompleted();

		if (storageType.storage)
		{
			Manager<StockpileManager>.Instance.AddStorageProp(this);
		}
	}
	public override void Broken()
	{
		base.Broken();

		if (storageType.storage)
		{
			Manager<StockpileManager>.Instance.RemoveStorageProp(this);
		}
		// Each held item is dropped and each pending store command cancelled.
		foreach (var storageSlot in slots)
		{
			if (storageSlot.item != null)
			{
				storageSlot.item.Drop();
			}
			if (storageSlot.storeCmd != null)
			{
				storageSlot.storeCmd.Cancel();
			}
		}
	}
	public override void RemoveFromWorld()
	{
		// Does the same cleanup as Broken, before the base removal runs.
		if (storageType.storage)
		{
			Manager<StockpileManager>.Instance.RemoveStorageProp(this);
		}
		foreach (var storageSlot in slots)
		{
			if (storageSlot.item != null)
			{
				storageSlot.item.Drop();
			}
			if (storageSlot.storeCmd != null)
			{
				storageSlot.storeCmd.Cancel();
			}
		}

		base.RemoveFromWorld();
	}

	public void SettingsChanged()
	{
		if (belonging != null)
		{
			// The belonging is marked faction-owned exactly when the settings carry rules.
			belonging.SetFactionOwnership(settings.HasRules());
		}
		for (int n = 0; n < slots.Length; ++n)
		{
			if (slots[n].item != null)
			{
				slots[n].item.UpdateStorageState();
			}
			// A pending store command is cancelled when the first item it targets is no longer
			// allowed, and commands with no targets are left alone.
			if (slots[n].storeCmd != null && slots[n].storeCmd.targetItems.Count > 0 && !settings.ItemIsAllowed(slots[n].storeCmd.targetItems[0].item))
			{
				slots[n].storeCmd.Cancel();
			}
		}
	}

	public Actor StorageActor()
	{
		return actor;
	}
	public bool SetItem(int slot, ItemActor item)
	{
		// Without a prop nothing is recorded, yet true is still returned.
		if (prop == null)
		{
			return true;
		}

		// The prop is told of the outgoing item before the slot is overwritten, then of the
		// incoming one, and passing null simply empties the slot.
		if (slots[slot].item != null)
		{
			prop.ItemRemoved(slots[slot].item);
		}
		slots[slot].item = item;
		if (item != null)
		{
			prop.ItemStored(item);
		}

		return true;
	}
	public ItemActor GetItem(int slot)
	{
		return slots[slot].item;
	}
	public Vector3 GetSlotPos(int slot)
	{
		// Slot offsets are in the prop's local frame and are turned by its rotation, and an index
		// past the type's list falls back to half a unit above the prop.
		if (slot < storageType.slots.Count)
		{
			return actor.pos + actor.rot * storageType.slots[slot];
		}
		return actor.pos + 0.5f * Vector3.up;
	}
	public Rotator? GetSlotRot(int slot)
	{
		// With an explicit rotation the type's rotation is composed with the prop's, while null
		// leaves orientation to the caller.
		if (storageType.explicitRotation)
		{
			return actor.rot * storageType.rotation;
		}
		return null;
	}
	public void SetStoreItemCommand(int slot, StoreItemCommand command)
	{
		slots[slot].storeCmd = command;
	}
	public void RemoveStoreItemCommand(StoreItemCommand command)
	{
		// The slot cleared is the one named by the command's target slot.
		slots[command.targetSlot.slot].storeCmd = null;
	}
	public StoreItemCommand GetStoreItemCommand(int slot)
	{
		return slots[slot].storeCmd;
	}
	public void VisitStoreItemCommands(StoreItemCommandVisitor visitor)
	{
		foreach (var storageSlot in slots)
		{
			if (storageSlot.storeCmd != null)
			{
				visitor(storageSlot.storeCmd);
			}
		}
	}

	public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);

		// Copy and paste are shown only for storage whose category is not fixed.
		if (settings != null && storageType.category == null)
		{
			visitor.VisitSharedIconButtonProperty("Copy Settings", StorageUIAssets.Instance.copy, settings.Copy);
			visitor.VisitSharedIconButtonProperty("Paste Settings", StorageUIAssets.Instance.paste, StorageSettings.PasteAll);
		}
	}

	private static HashSet<IItemFilter> clipboard = new HashSet<IItemFilter>();
}

/*
 * Value type naming one numbered slot in a storage provider; a null provider means no slot, as in
 * None.
 */
using System;
using UnityEngine;

public struct StorageSlot
{
	public IStorageProvider storage { get; private set; }

	public int slot { get; private set; }

	public StorageSlot(IStorageProvider provider, int slot)
	{
		this.storage = provider;
		this.slot = slot;
	}

	public Vector3 Pos()
	{
		if (this.storage != null)
		{
			return this.storage.GetSlotPos(this.slot);
		}
		// With no storage, the position is positive infinity and the rotation is null.
		return Vector3.positiveInfinity;
	}

	public Rotator? Rot()
	{
		if (this.storage != null)
		{
			return this.storage.GetSlotRot(this.slot);
		}
		return null;
	}

	public bool CanPathTo(Actor actor, string interaction = null)
	{
		if (this.storage != null)
		{
			// Stockpiles check that the slot's tile is walkable and reachable. Other providers ask
			// their actor, and a provider with no actor gives false.
			StockpileActor stockpileActor = this.storage as StockpileActor;
			if (stockpileActor != null)
			{
				return Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, (TilePos)stockpileActor.GetSlotPos(this.slot));
			}
			if (this.storage.actor != null)
			{
				return this.storage.actor.CanPathTo(actor, interaction);
			}
		}
		return false;
	}

	public bool IsNone()
	{
		return this.storage == null;
	}

	public static StorageSlot None = new StorageSlot(null, 0);

	public static bool operator ==(StorageSlot lhs, StorageSlot rhs)
	{
		// Providers compare by reference, since == on an interface type is reference equality.
		return lhs.storage == rhs.storage && lhs.slot == rhs.slot;
	}

	public static bool operator !=(StorageSlot lhs, StorageSlot rhs)
	{
		return lhs.storage != rhs.storage || lhs.slot != rhs.slot;
	}

	public override bool Equals(object obj)
	{
		return obj != null && obj is StorageSlot && this.Equals((StorageSlot)obj);
	}

	public bool Equals(StorageSlot other)
	{
		return this == other;
	}

	public override int GetHashCode()
	{
		// Every slot without storage hashes to 0, and equal slots always hash the same. The int
		// products wrap on overflow in the default unchecked context.
		if (this.storage == null)
		{
			return 0;
		}
		return ((17 * 16777619) ^ this.storage.GetHashCode()) * 16777619 ^ this.slot.GetHashCode();
	}
}

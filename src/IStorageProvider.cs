/*
 * Contract for storage with indexed slots. It exposes its actor, position, settings and belonging
 * facet, gets and sets an ItemActor per slot with slot positions and rotations, and keeps a
 * StoreItemCommand per slot that can be set, removed by command, read or visited.
 */
using UnityEngine;

public interface IStorageProvider
{
	bool snapToSurface { get; }

	bool destroyed { get; }

	Actor actor { get; }

	Vector3 pos { get; }

	StorageSettings settings { get; }

	BelongingFacet belonging { get; }

	/// <summary>
	/// Returns a bool, so callers learn whether the item was placed.
	/// </summary>
	bool SetItem(int slot, ItemActor actor);

	ItemActor GetItem(int slot);

	Vector3 GetSlotPos(int slot);

	/// <summary>
	/// Returns a nullable Rotator, so a slot may report no rotation.
	/// </summary>
	Rotator? GetSlotRot(int slot);

	void SetStoreItemCommand(int slot, StoreItemCommand command);

	void RemoveStoreItemCommand(StoreItemCommand command);

	StoreItemCommand GetStoreItemCommand(int slot);

	void VisitStoreItemCommands(StoreItemCommandVisitor visitor);

	/// <summary>
	/// Callback with no arguments, invoked to signal that the storage settings have changed.
	/// </summary>
	void SettingsChanged();
}

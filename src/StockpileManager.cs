/*
 * Tracks every stockpile and registered storage prop, and each Tick assigns items that are loose
 * or stored at a different priority to free slots through StoreItemCommands. Tick filters
 * storables into considerCache, then walks storages round-robin by storageIter, which indexes
 * outlineActors and then storageProps as one range. SetStorageIter rebuilds compatibleCache, the
 * items the current storage may take, whenever the cursor moves. Work is capped per tick: a
 * stockpile is scanned one tile per step, a storage prop all slots at once, and switching storage
 * costs enough that it happens at most once per tick. Dirty stockpiles are refreshed at the end of
 * Tick.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public class StockpileManager : OutlineManager<StockpileManager>
{
    [field: OctSaveIgnoreField]
    public OutlineMeshSet meshSet { get; private set; }
    /// <summary>
    /// Stockpiles whose tiles or rooms changed; each is refreshed once at the end of Tick, then the
    /// list is cleared.
    /// </summary>
    public List<StockpileActor> dirtyActors = new List<StockpileActor>();

    /// <summary>
    /// Save format versions: saves older than VersionStockpileUniqueProps may hold duplicate
    /// storage props, which PostLoad removes.
    /// </summary>
    public const int VersionStockpilePrioritization = 1;
    public const int VersionStockpileUniqueProps = 2;
    public const int VersionLatest = 2;

    /// <summary>
    /// The Contains check keeps each stockpile in the list at most once.
    /// </summary>
    public void MarkDirty(StockpileActor stockpile)
    {
        if (!dirtyActors.Contains(stockpile)) {
            dirtyActors.Add(stockpile);
        }
    }

    public override void AddOutlineActor(OutlineActor actor)
    {
        base.AddOutlineActor(actor);

        var stockpile = actor as StockpileActor;
        MarkDirty(stockpile);
    }

    public override void RemoveOutlineActor(OutlineActor actor)
    {
        base.RemoveOutlineActor(actor);

        var stockpile = actor as StockpileActor;
        dirtyActors.Remove(stockpile);
    }

    /// <summary>
    /// Storables that passed Tick's filter; rebuilt at the start of every Tick.
    /// </summary>
    [OctSaveIgnoreField]
    private List<ItemActor> considerCache = new List<ItemActor>();

    /// <summary>
    /// Subset of considerCache the current storage may take. ConsiderSlot removes each item it
    /// claims or finds destroyed, so an item is claimed by at most one slot per cursor position.
    /// </summary>
    [OctSaveIgnoreField]
    private List<ItemActor> compatibleCache = new List<ItemActor>();

    /// <summary>
    /// Items registered through AddStorable; Tick re-filters them every tick.
    /// </summary>
    [OctSaveIgnoreField]
    public HashSet<ItemActor> storables = new HashSet<ItemActor>();

    private List<StoragePropFacet> storageProps = new List<StoragePropFacet>();
    /// <summary>
    /// Index across outlineActors then storageProps; int.MaxValue means no storage is selected.
    /// </summary>
    [OctSaveIgnoreField]
    private int storageIter = int.MaxValue;

    /// <summary>
    /// Next tile of the current stockpile to scan; zero also triggers the priority refresh of the
    /// storage's commands.
    /// </summary>
    [OctSaveIgnoreField]
    private int storageTileIter = 0;

    public void AddStorable(ItemActor storable)
    {
        storables.Add(storable);
    }

    public void RemoveStorable(ItemActor storable)
    {
        storables.Remove(storable);
    }

    public void AddStorageProp(StoragePropFacet storage)
    {
        if (!storageProps.Contains(storage)) {
            storageProps.Add(storage);
        }
    }

    public void RemoveStorageProp(StoragePropFacet storage)
    {
        storageProps.Remove(storage);
    }

    /// <summary>
    /// Moves the cursor, restarts the tile scan and rebuilds compatibleCache; an out-of-range index
    /// leaves the cache empty. An item qualifies if the storage allows it and it either has a
    /// pending command whose target storage has a numerically greater priority than this one, is
    /// stored where priority is greater, is stored at equal priority as a stack below its limit
    /// whose slot has no pending command, or has no command and no storage.
    /// </summary>
    private void SetStorageIter(int iter)
    {
        storageIter = iter;
        storageTileIter = 0;

        IStorageProvider storage = null;

        if (storageIter < outlineActors.Count) {
            storage = outlineActors[storageIter] as IStorageProvider;
        } else if (storageIter - outlineActors.Count < storageProps.Count) {
            storage = storageProps[storageIter - outlineActors.Count];
        }

        compatibleCache.Clear();

        if (storage != null) {
            foreach (var item in considerCache) {
                if (!storage.settings.ItemIsAllowed(item.item)) {
                    continue;
                }
                // Example: an item headed for a priority-2 storage is offered to a priority-1
                // storage but not to one of priority 2 or 3.
                if (item.storeCommand != null) {
                    if (item.storeCommand.targetSlot.storage.settings.priority <= storage.settings.priority) {
                        continue;
                    }
                } else if (item.storageState == ItemActor.StorageState.Stored) {
                    if (item.storageSlot.storage != null) {
                        if (item.storageSlot.storage.settings.priority < storage.settings.priority) {
                            continue;
                        } else if (item.storageSlot.storage.settings.priority == storage.settings.priority) {
                            var stacked = item.item as StackedItem;
                            if (stacked == null || stacked.instances.Count >= stacked.stackedType.stackLimit) {
                                continue;
                            }
                            if (item.storageSlot.storage.GetStoreItemCommand(item.storageSlot.slot) != null) {
                                continue;
                            }
                        }
                    }
                }
                compatibleCache.Add(item);
            }
        }
    }

    [StructLayout(LayoutKind.Auto)]
    struct ConsiderState
    {
        public StockpileManager manager;
    }

    [StructLayout(LayoutKind.Auto)]
    struct WorkState
    {
        public int work;
        public int wrappedAt;
    }

    /// <summary>
    /// Advances the cursor with wrap-around and charges 10 work. It refuses once work reaches 10,
    /// so a Tick switches storage at most once. It also reports no more storages when the cursor
    /// comes back to the storage this Tick began with; the cursor has still moved, so that storage
    /// restarts from tile 0 next tick.
    /// </summary>
    private bool ConsiderNextIfAny(ref ConsiderState consider, ref WorkState work)
    {
        if (work.work >= 10) {
            // no considering
            return false;
        }

        var nextIter = storageIter + 1;
        if (nextIter >= (outlineActors.Count + storageProps.Count)) {
            nextIter = 0;
        }
        SetStorageIter(nextIter);

        if (storageIter == work.wrappedAt) {
            // no more storages
            return false;
        }

        work.work += 10;

        return true;
    }

    [StructLayout(LayoutKind.Auto)]
    struct StackConsiderState
    {
        public int instances;
        public int limit;
    }

    /// <summary>
    /// Whether all of from can join the stack in into: both must be whole stacks of the same type,
    /// agree on junk and on having a salvage command, and have non-null belongings with the same
    /// owner, and the running count plus from's instances must not exceed the limit. Example: 7
    /// counted, limit 10, from holding 4 gives 11 and is refused. The state is only read.
    /// </summary>
    static bool GetStackCanEnter(ItemActor from, ItemActor into, ref StackConsiderState consider)
    {
        var fromItem = from.item as StackedItem;
        if (fromItem == null) {
            return false;
        }
        if (fromItem.partial) {
            return false;
        }

        var intoItem = into.item as StackedItem;
        if (intoItem == null) {
            return false;
        }
        if (intoItem.partial) {
            return false;
        }

        if (intoItem.type != fromItem.type) {
            return false;
        }

        if (intoItem.junk != fromItem.junk) {
            return false;
        }

        if ((intoItem.salvageCommand != null) != (fromItem.salvageCommand != null)) {
            return false;
        }
        
        if (intoItem.belonging == null) {
            return false;
        }

        if (fromItem.belonging == null) {
            return false;
        }

        if (intoItem.belonging.owner != fromItem.belonging.owner) {
            return false;
        }

        if (consider.instances + fromItem.instances.Count > consider.limit) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any room change over a stockpile tile requeues it so its indoor tile count is recomputed.
    /// </summary>
    public override void RoomUpdated(TilePos tilePos)
    {
        var stockpile = GetStockpileAt(tilePos);
        if (stockpile != null) {
            MarkDirty(stockpile);
        }
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        // Registers the Stockpiles visibility category, matching
        // StockpileActor.VisibilityCategory, then save field remaps for three types, each pairing
        // an auto-property backing-field name with another field name.
        Manager<PropManager>.Instance.AddVisibileCategory("Stockpiles", true, RefreshVisible);

        Manager<OctSaveManager>.Instance.AddFieldRemap(typeof(StockpileActor), "<allowedTypes>k__BackingField", "allowedTypes");
        Manager<OctSaveManager>.Instance.AddFieldRemap(typeof(OutlineActor), "<tiles>k__BackingField", "<tileIndex>k__BackingField");
        Manager<OctSaveManager>.Instance.AddFieldRemap(typeof(ItemBelongingFacet), "item", "<item>k__BackingField");
    }

    public override void ResetGame()
    {
        base.ResetGame();

        // Moves the cursor to the none value, which also empties compatibleCache.
        SetStorageIter(int.MaxValue);
        StorageSettings.ClearClipboard();
    }

    public override void NewGame()
    {
        base.NewGame();
        version = 2; // VersionLatest
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // Older saves could list a storage prop more than once; passing them through a HashSet
        // leaves one entry each, though the list order may change.
        if (version < VersionStockpileUniqueProps) {
            var storagePropFacetSet = new HashSet<StoragePropFacet>();
            foreach (var storagePropFacet in storageProps) {
                storagePropFacetSet.Add(storagePropFacet);
            }
            storageProps.Clear();
            storageProps.AddRange(storagePropFacetSet);
        }
    }

    public override void GameLoaded(string filename, string path = null)
    {
        base.GameLoaded(filename, path);
        version = 2; // VersionLatest
    }

    public override void FloorShifted(TilePos tile)
    {
        base.FloorShifted(tile);

        var stockpile = GetStockpileAt(tile);
        if (stockpile != null) {
            // A stockpile tile without a floor prop survives only if the terrain tile below is
            // full or a ramp; the >= RampN test counts every enum value from RampN onward as a
            // ramp.
            if (!Manager<PropManager>.Instance.PropCategoryPresent(
                tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any
            )) {
                // Destroy stockpile if floors are removed
                var floorTile = tile + TilePos.StepYNeg;
                var floorType = Manager<TerrainManager>.Instance.TileType(floorTile);
                if ((floorType == TerrainTileType.Full) || (floorType >= TerrainTileType.RampN)) {
                } else {
                    // Removing the tile unbinds its items and cancels their commands.
                    stockpile.RemoveTile(tile);
                }
            }
        }
    }

    /// <summary>
    /// Resolves a selection to storage: the stockpile itself, the prop's storage, or null.
    /// </summary>
    public static IStorageProvider StorageFromSelected(ActorBehavior selected)
    {
        var stockpileActor = selected.actor as StockpileActor;
        if (stockpileActor != null) {
            return stockpileActor;
        } else {
            var prop = selected.actor as PropActor;
            if (prop != null && prop.storage != null) {
                return prop.storage;
            } else {
                return null;
            }
        }
    }

    public override void Tick(float dt)
    {
        var tick = new ConsiderState() { manager = this };
        base.Tick(dt);

        considerCache.Clear();

        // remove stays true only for items that go into considerCache. Items are left out when
        // destroyed, not storable, dropping, or without a pathing target position, except that an
        // item without one stays in while the executor of its store command carries it.
        foreach (var item in storables) {
            bool remove = true;

            if (item.destroyed) {
                // destroyed items can get here
                remove = false;
            } else if (!item.item.CanStore()) {
                remove = false;
            } else {
                Vector3 targetPos;
                if (!item.GetPathingTargetPos(null, item.pos, out targetPos)) {
                    if (item.storeCommand != null) {
                        if (item.storeCommand.executor == null) {
                            remove = false;
                        } else if (item.attachedTo != item.storeCommand.executor.actor) {
                            // items added with a robot attached won't be filtered until they drop
                            // this is a bit awkward, but prevents users from teasing robots
                            remove = false;
                        }
                    } else {
                        remove = false;
                    }
                } else if (item.storageState == ItemActor.StorageState.Dropping) {
                    remove = false;
                }
            }

            if (remove) {
                considerCache.Add(item);
            } else {
                // Excluded items are detached from any command targeting them.
                if (item.storeCommand != null) {
                    item.storeCommand.RemoveTargetItem(item);
                }
            }
        }

        // Clamps the cursor after storages were added or removed: back to 0 if any exist, else to
        // int.MaxValue, which disables the pass below.
        if (storageIter >= (outlineActors.Count + storageProps.Count)) {
            if (outlineActors.Count > 0 || storageProps.Count > 0) {
                SetStorageIter(0);
            } else {
                SetStorageIter(int.MaxValue);
            }
        }

        if (storageIter != int.MaxValue) {
            // Budget of 20 work per Tick: each stockpile tile scanned costs 1, the priority
            // refresh at tile 0 costs 1, and a switch costs 10. A tick starting at tile 0 scans up
            // to 19 tiles, one resuming mid-stockpile up to 20, and one that switches gets at most
            // 9 tiles of the next stockpile.
            var updateStorageWork = new WorkState() {
                work = 0,
                wrappedAt = storageIter
            };

            while (updateStorageWork.work < 20) {
                IStorageProvider storage = null;

                if (storageIter < outlineActors.Count) {
                    storage = outlineActors[storageIter] as IStorageProvider;
                } else if (storageIter - outlineActors.Count < storageProps.Count) {
                    storage = storageProps[storageIter - outlineActors.Count];
                } else {
                    if (!ConsiderNextIfAny(ref tick, ref updateStorageWork)) {
                        break;
                    }
                }

                // Fills one slot: finds what is stored or being dropped there, cancels the slot's
                // command if that item is disallowed or the slot is full, prunes the command's
                // targets, then pulls items from compatibleCache until the stack limit is reached.
                // The stack starts at 0 of 1, so an empty slot takes one unstacked item, while a
                // stacked item raises the limit to its type's stackLimit.
                void ConsiderSlot(int slot, ref ConsiderState consider)
                {
                    var stack = new StackConsiderState() {
                        instances = 0,
                        limit = 1
                    };
                    var storageSlot = new StorageSlot(storage, slot);
                    var existing = storage.GetItem(slot);

                    // With nothing stored, an item at the slot position whose drop target is this
                    // slot counts as the occupant, so a slot being dropped into is not filled
                    // twice.
                    if (existing == null) {
                        var actorsAt = Manager<ItemManager>.Instance.GetActorsAt((QtrTilePos)storage.GetSlotPos(slot));
                        if (actorsAt != null) {
                            for (var i = 0; i < actorsAt.Count; i++) {
                                if (!(actorsAt[i].storageSlot == storageSlot)) {
                                    if (actorsAt[i].dropTarget.storageSlot == storageSlot) {
                                        existing = actorsAt[i];
                                    }
                                }
                            }
                        }
                    }

                    var slotCommand = storage.GetStoreItemCommand(slot);

                    if (existing != null) {
                        if (!storage.settings.ItemIsAllowed(existing.item)) {
                            existing.UpdateStorageState();
                            if (slotCommand != null) {
                                slotCommand.Cancel();
                            }
                            return;
                        }
                        var existingStacked = existing.item as StackedItem;
                        if (existingStacked != null) {
                            stack.instances = existingStacked.instances.Count;
                            stack.limit = existingStacked.stackedType.stackLimit;
                        } else {
                            // A non-stacked occupant gives 1 of 1, so the slot counts as full.
                            stack.instances = 1;
                        }
                    }

                    if (stack.instances >= stack.limit) {
                        if (slotCommand != null) {
                            slotCommand.Cancel();
                        }
                        return;
                    }

                    if (slotCommand != null && slotCommand.targetItems.Count > 0) {
                        // With no occupant, the command's first target stands in as the stack
                        // base, and the loop below skips it through target != existing.
                        if (existing == null) {
                            existing = slotCommand.targetItems[0];
                            var firstStacked = existing.item as StackedItem;
                            if (firstStacked != null) {
                                stack.instances = firstStacked.instances.Count;
                                stack.limit = firstStacked.stackedType.stackLimit;
                            } else {
                                stack.instances = 1;
                            }
                        }

                        // Walks backwards so removals do not shift unvisited targets. A target is
                        // dropped if disallowed, unreachable and not carried by the executor, or
                        // unable to join the stack; if a removal leaves the command cancelled, the
                        // loop stops with no command.
                        for (var i = slotCommand.targetItems.Count - 1; i >= 0; i--) {
                            var target = slotCommand.targetItems[i];
                            if (!storage.settings.ItemIsAllowed(target.item)) {
                                slotCommand.RemoveTargetItem(target);
                                if (slotCommand.cancelled) {
                                    slotCommand = null;
                                    break;
                                }
                            } else {
                                Vector3 targetPos;
                                if (!target.GetPathingTargetPos(null, target.pos, out targetPos)) {
                                    bool removeTarget = true;
                                    if (slotCommand.executor != null && target.attachedTo == slotCommand.executor.actor) {
                                        removeTarget = false;
                                    }
                                    if (removeTarget) {
                                        slotCommand.RemoveTargetItem(target);
                                        if (slotCommand.cancelled) {
                                            slotCommand = null;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (target != existing) {
                                if (!GetStackCanEnter(target, existing, ref stack)) {
                                    slotCommand.RemoveTargetItem(target);
                                    if (slotCommand.cancelled) {
                                        slotCommand = null;
                                        break;
                                    }
                                    continue;
                                }
                                var targetStacked = target.item as StackedItem;
                                if (targetStacked != null) {
                                    stack.instances += targetStacked.instances.Count;
                                }
                            }
                        }
                    }

                    // Example: stackLimit 10, 4 already in the slot and a 3-instance target
                    // counted gives 7, so candidates are still sought below.
                    if (stack.instances >= stack.limit) {
                        return;
                    }

                    // Without an occupant, the first acceptable candidate becomes the stack base,
                    // except that an item already stored in a storage of equal priority is not
                    // moved into an empty slot.
                    for (var i = compatibleCache.Count - 1; i >= 0; i--) {
                        var candidate = compatibleCache[i];
                        if (candidate.destroyed) {
                            compatibleCache.RemoveAt(i);
                            continue;
                        }
                        if (candidate == existing) {
                            continue;
                        }

                        if (existing != null) {
                            if (!GetStackCanEnter(candidate, existing, ref stack)) {
                                continue;
                            }
                        } else {
                            if (candidate.storageState == ItemActor.StorageState.Stored) {
                                if (candidate.storageSlot.storage != null && candidate.storageSlot.storage.settings.priority == storage.settings.priority) {
                                    continue;
                                }
                            }
                            existing = candidate;
                        }

                        compatibleCache.RemoveAt(i);

                        // A new command takes the storage's owning faction and priority; a stacked
                        // first candidate sets the stack limit.
                        if (slotCommand == null) {
                            slotCommand = new StoreItemCommand(storage.belonging.OwningFaction(), storageSlot);
                            slotCommand.SetPriority(storage.settings.priority);
                            var stackedType = candidate.item.type.definition as StackedItemType;
                            if (stackedType != null) {
                                stack.limit = stackedType.stackLimit;
                            }
                        }

                        // Prioritized status carries over from a candidate's previous command
                        // before that command is cancelled.
                        if (candidate.storeCommand != null) {
                            slotCommand.SetPrioritized(slotCommand.prioritized || candidate.storeCommand.prioritized);
                            candidate.storeCommand.Cancel();
                        }

                        slotCommand.AddTargetItem(candidate);

                        var candidateStacked = candidate.item as StackedItem;
                        if (candidateStacked != null) {
                            stack.instances += candidateStacked.instances.Count;
                        } else {
                            stack.instances++;
                        }

                        // Continuing the example: at 7, a 2-stack makes 9; a further 2-stack would
                        // make 11 and is refused by GetStackCanEnter, while a single instance
                        // would reach 10 and end the loop.
                        if (stack.instances >= stack.limit) {
                            break;
                        }
                    }
                }

                // At the start of each storage, all its commands are re-stamped with its current
                // priority, so priority edits reach existing commands.
                if (storageTileIter == 0) {
                    storage.VisitStoreItemCommands((StoreItemCommand command) => {
                        command.SetPriority(storage.settings.priority);
                    });
                    updateStorageWork.work++;
                }

                {
                    var stockpile = storage as StockpileActor;
                    if (stockpile != null) {
                        if (storageTileIter < stockpile.tileList.Count) {
                            var tile = stockpile.tileList[storageTileIter++];
                            updateStorageWork.work++;
                            // Unreachable tiles get no new assignments, and their quarter tiles'
                            // commands are cancelled.
                            if (Manager<PathingManager>.Instance.IsWalkableAndReachable(null, tile)) {
                                for (var slot = 0; slot < 4; slot++) {
                                    ConsiderSlot(StockpileActor.QtrToSlot(new QtrTilePos(tile, slot)), ref tick);
                                }
                            } else {
                                for (var slot = 0; slot < 4; slot++) {
                                    var qtrTile = new QtrTilePos(tile, slot);
                                    var command = stockpile.GetStoreItemCommand(StockpileActor.QtrToSlot(qtrTile));
                                    if (command != null) {
                                        command.Cancel();
                                    }
                                }
                            }
                        } else {
                            // Stockpile fully scanned: switch storage, or stop this Tick if the
                            // switch is refused.
                            if (!ConsiderNextIfAny(ref tick, ref updateStorageWork)) {
                                break;
                            }
                            continue;
                        }
                    } else {
                        var props = storage as StoragePropFacet;
                        if (props != null) {
                            // A storage prop is handled in one step, all slots at once, before the
                            // cursor moves on.
                            for (var slot = 0; slot < props.slots.Length; slot++) {
                                ConsiderSlot(slot, ref tick);
                            }
                            if (!ConsiderNextIfAny(ref tick, ref updateStorageWork)) {
                                break;
                            }
                            continue;
                        }
                    }
                }
            }
        }

        // Destroyed stockpiles are skipped; every other dirty one recounts indoor tiles and has
        // its behavior refreshed.
        foreach (var dirty in dirtyActors) {
            if (dirty.destroyed) {
                continue;
            }
            dirty.UpdateTiles();
            RefreshBehavior(dirty);
        }
        dirtyActors.Clear();
    }

    public StockpileActor GetStockpileAt(TilePos tile)
    {
        return GetActorAt(tile) as StockpileActor;
    }

    /// <summary>
    /// Searches stockpiles only, in outlineActors order, returning the first match; storage props
    /// are not considered.
    /// </summary>
    public IStorageProvider GetStorageByPred(StoragePred pred)
    {
        foreach (var actor in outlineActors) {
            var stockpile = actor as StockpileActor;
            if (stockpile != null && pred(stockpile)) {
                return stockpile;
            }
        }
        return null;
    }

    public override OutlineBehavior InstanceBehavior(GameObject go)
    {
        // Places the outline object 0.025 above the origin and sets its edge to 0.25.
        go.transform.position = Vector3.up * 0.025f;
        var behavior = go.AddComponent<StockpileBehavior>();
        behavior.SetEdge(0.25f);
        return behavior;
    }
}

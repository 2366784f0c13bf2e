/*
 * Wraps an Item as a world actor and tracks where it is through a StorageState machine.
 * SetStorageState keeps ItemManager's lookups in step with the item's location. SetStorageSlot,
 * Drop, Land and UpdateStorageState all move the item between states through it. Each change first
 * removes the actor from the lookup of the old state, then adds it to the lookup of the new one.
 * Drop picks a landing tile or storage slot and starts a timed ballistic flight, which Tick
 * advances until Land finishes it. The store, move and craft commands held here are released or
 * cancelled on load and on destruction, and the rest of the class feeds selection, property,
 * interaction and pathing queries.
 */
using System.Collections.Generic;
using UnityEngine;

// Actual game world item.

public class ItemActor : Actor
{
    /// <summary>
    /// Null whenever the behavior is absent or is not an ItemBehavior, so callers check it before
    /// use.
    /// </summary>
    public ItemBehavior itemBeh => behavior as ItemBehavior;
    public Item item { get; private set; }

    /// <summary>
    /// Refreshed every Tick from RoomManager at tilePos; the previous value is compared with the
    /// new one to detect a change between indoors and outdoors.
    /// </summary>
    public RoomActor room { get; private set; }

    // Position is QTR or invalid, whereas XZ pos is exact
    [field: OctSaveIgnoreField]
    public QtrTilePos qtrTile { get; private set; }

    /// <summary>
    /// Keeps qtrTile in step with every position change by converting the exact Vector3 to its
    /// quarter tile, so lookups keyed by qtrTile follow the actor.
    /// </summary>
    public override void SetPos(Vector3 pos)
    {
        base.SetPos(pos);
        qtrTile = pos;
    }

    /// <summary>
    /// Stored items, and misplaced items that still sit in a slot, follow their storage's snap
    /// setting. A misplaced item with no slot snaps. In None, Moving and Dropping the position is
    /// driven by a flight or a carrier, so there is no snapping. Loose and LooseOffGrid reach the
    /// default and snap.
    /// </summary>
    public override bool SnapToSurface
    {
        get
        {
            switch(storageState)
            {
                case StorageState.Misplaced:
                    if(!storageSlot.IsNone())
                    {
                        return storageSlot.storage.snapToSurface;
                    }
                    else
                    {
                        return true;
                    }

                case StorageState.Stored:
                    return storageSlot.storage.snapToSurface;
                case StorageState.None:
                case StorageState.Moving:
                case StorageState.Dropping:
                    return false;
                default:
                    return true;
            }
        }
    }

    /// <summary>
    /// Starts true. Setting it true removes the item from a pending store command and clears its
    /// owner.
    /// </summary>
    public bool ignored { get; private set; } = true;
    /// <summary>
    /// Setting it false gives the item back to the player faction's belongings, but only if the
    /// item has no owner yet. The UI is refreshed in both cases.
    /// </summary>
    public void SetIgnored(bool ignored)
    {
        this.ignored = ignored;

        if (ignored)
        {
            if (storeCommand != null)
            {
                storeCommand.RemoveTargetItem(this);
            }

            // Temporarily remove owner, set again if unignored
            item.belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General);
        }
        else
        {
            // With no player faction, or with an owner already set, ownership is left as it is.
            if(Manager<FactionManager>.Instance.playerFaction != null &&
                item.belonging.owner == null)
            {
                item.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);
            }
        }

        if (behavior != null)
        {
            behavior.RefreshUI();
        }
    }

    public StoreItemCommand storeCommand { get; private set; }

    /// <summary>
    /// When a command is set, ClearStoreCommand is subscribed to its onDestroy, so the reference
    /// drops on its own once the command is destroyed. Passing null unsubscribes from the held
    /// command and clears it; passing null while nothing is held does nothing.
    /// </summary>
    public void SetStoreCommand(StoreItemCommand storeCommand)
    {
        if (storeCommand == null)
        {
            if (this.storeCommand != null)
            {
                this.storeCommand.onDestroy -= ClearStoreCommand;
                this.storeCommand = null;
            }
        }
        else
        {
            this.storeCommand = storeCommand;
            storeCommand.onDestroy += ClearStoreCommand;
        }
    }
    /// <summary>
    /// Handler for the store command's onDestroy; its parameter matches the event's Command
    /// signature.
    /// </summary>
    private void ClearStoreCommand(Command command)
    {
        storeCommand = null;
    }

    public MoveItemCommand moveCommand { get; private set; }
    /// <summary>
    /// Plain setter with no event hookup, so PostLoad and Destroyed check whether the held move
    /// command is already destroyed before using it.
    /// </summary>
    public void SetMoveCommand(MoveItemCommand moveCommand)
    {
        this.moveCommand = moveCommand;
    }
    public void ClearMoveCommand()
    {
        moveCommand = null;
    }


    /// <summary>
    /// The states decide which ItemManager lookup holds the actor. Loose, Misplaced and Stored
    /// register at qtrTile, Dropping registers at the drop target's tile, LooseOffGrid goes into a
    /// separate off-grid list, and None and Moving register nowhere.
    /// </summary>
    public enum StorageState
    {
        None,       // We're doing something to change our location
        Loose,      // Somewhere in the world, not claimed by anything
        Misplaced,  // Somewhere in the world, but in an area where it's marked for non-storage
        Stored,     // Properly stored in a storage plane
        /// <summary>
        /// Kept in ItemManager's off-grid list instead of a quarter-tile lookup; new actors start
        /// here.
        /// </summary>
        LooseOffGrid,
        Moving,     // Attached to an actor
        Dropping,   // In the air while dropping
    }
    public StorageState storageState { get; private set; }
    /// <summary>
    /// Re-evaluates only an item that sits in a slot whose storage has settings. Unlike
    /// UpdateStorageState, it leaves the state alone when there is no slot or the settings are
    /// null.
    /// </summary>
    public void StorageStatusChanged()
    {
        if(!storageSlot.IsNone())
        {
            if(storageSlot.storage.settings != null)
            {
                if (storageSlot.storage.settings.ItemIsAllowed(item))
                {
                    SetStorageState(StorageState.Stored);
                }
                else
                {
                    SetStorageState(StorageState.Misplaced);
                }
            }
        }
    }
    /// <summary>
    /// Works in two phases: it leaves the old state's lookup, then enters the new one. Removal uses
    /// qtrTile or dropTarget as they are at the moment of the call, which is why callers switch to
    /// None before moving the actor or changing its target. Setting the same state again removes
    /// the actor and adds it back.
    /// </summary>
    private void SetStorageState(StorageState storageState)
    {
        switch (this.storageState)
        {
            // Loose, Misplaced and Stored were all registered at qtrTile, so each is removed from
            // there.
            case StorageState.Loose:
                Manager<ItemManager>.Instance.RemoveActorAt(qtrTile, this);
                break;
            case StorageState.Misplaced:
                Manager<ItemManager>.Instance.RemoveActorAt(qtrTile, this);
                // A move that nobody is executing is cancelled once the item stops being
                // misplaced. Re-entering Misplaced keeps the command.
                if (storageState != StorageState.Misplaced)
                {
                    if(moveCommand != null)
                    {
                        if(moveCommand.executor == null)
                        {
                            // Nobody is attempting our move, so lets clear the move
                            moveCommand.Cancel();
                        }
                    }
                }
                break;
            case StorageState.Stored:
                Manager<ItemManager>.Instance.RemoveActorAt(qtrTile, this);
                break;
            case StorageState.LooseOffGrid:
                Manager<ItemManager>.Instance.RemoveLooseOffGridActor(this);
                break;
            // Leaving Dropping removes the entry at the target tile and resets all the flight
            // fields. Because SetStorageState(None) wipes dropTarget, callers that still need the
            // target copy it first.
            case StorageState.Dropping:
                Manager<ItemManager>.Instance.RemoveActorAt(dropTarget.qtr, this);
                dropTime = TimeStamp.Zero;
                landTime = TimeStamp.Zero;
                dropTarget = ItemTargetPos.None;
                dropVelocity = Vector3.zero;
                break;
        }
        // The new state is recorded even while destroying, but no lookup gets an entry then, so a
        // dying actor is not registered again.
        this.storageState = storageState;
        if (!destroying)
        {
            switch (this.storageState)
            {
                case StorageState.Stored:
                    Manager<ItemManager>.Instance.AddActorAt(qtrTile, this);
                    // Reaching Stored in the exact slot the store command targets completes that
                    // command for this item.
                    if(storeCommand != null)
                    {
                        if(storeCommand.targetSlot == storageSlot)
                        {
                            storeCommand.RemoveTargetItem(this);
                        }
                    }
                    break;
                case StorageState.Loose:
                    Manager<ItemManager>.Instance.AddActorAt(qtrTile, this);
                    break;
                case StorageState.LooseOffGrid:
                    Manager<ItemManager>.Instance.AddLooseOffGridActor(this);
                    break;
                // Misplaced items stay in the tile lookup, and one without a move command gets a
                // new player-faction MoveItemCommand; the new object is not kept in this method.
                case StorageState.Misplaced:
                    {
                        Manager<ItemManager>.Instance.AddActorAt(qtrTile, this);

                        if (moveCommand == null)
                        {
                            new MoveItemCommand(Manager<FactionManager>.Instance.playerFaction, this);
                        }
                    }
                    break;
                case StorageState.Dropping:
                    // A falling item is registered at its landing tile, not at its current
                    // position. Suitable and Land therefore see the tile as occupied while the
                    // item is still in flight.
                    Manager<ItemManager>.Instance.AddActorAt(dropTarget.qtr, this);
                    break;
            }

            // After any state change a snapping item reapplies its rotation through the behavior
            // and updates attached actors.
            if (SnapToSurface)
            {
                if(behavior != null)
                {
                    behavior.SetRot(this.rot);
                }
                UpdateAttached();
            }
        }
    }
    /// <summary>
    /// Settles only None, Loose, Misplaced and Stored. Dropping, LooseOffGrid and Moving are left
    /// to their own transitions. A destroying actor goes to None and leaves the lookups.
    /// </summary>
    public void UpdateStorageState()
    {
        switch(storageState)
        {
            case StorageState.None:
            case StorageState.Loose:
            case StorageState.Misplaced:
            case StorageState.Stored:
                if (destroying)
                {
                    SetStorageState(StorageState.None);
                    break;
                }

                // With a slot, the storage settings decide between Stored and Misplaced, and a
                // storage without settings counts as Misplaced. With no slot, PropManager decides
                // by tile whether the item is Misplaced or Loose.
                if (!storageSlot.IsNone())
                {
                    if (storageSlot.storage.settings != null)
                    {
                        if (storageSlot.storage.settings.ItemIsAllowed(item))
                        {
                            SetStorageState(StorageState.Stored);
                        }
                        else
                        {
                            SetStorageState(StorageState.Misplaced);
                        }
                    }
                    else
                    {
                        SetStorageState(StorageState.Misplaced);
                    }
                }
                else if (!Manager<PropManager>.Instance.ItemAllowedAt(qtrTile))
                {
                    SetStorageState(StorageState.Misplaced);
                }
                else
                {
                    SetStorageState(StorageState.Loose);
                }
                break;
            case StorageState.Dropping:
            case StorageState.LooseOffGrid:
            case StorageState.Moving:
                break;
        }
    }

    public CraftItemCommand craftCommand { get; private set; }
    /// <summary>
    /// Plain setter. ClearCraftCommand takes a Command so that it can serve as an event handler.
    /// </summary>
    public void SetCraftCommand(CraftItemCommand craftCommand)
    {
        this.craftCommand = craftCommand;
    }
    public void ClearCraftCommand(Command command)
    {
        craftCommand = null;
    }

    public StorageSlot storageSlot { get; private set; }
    /// <summary>
    /// Does nothing for the slot already held. Otherwise it frees the old slot in its storage
    /// before the field changes, so the storage never keeps a stale pointer to this actor.
    /// </summary>
    public void SetStorageSlot(StorageSlot storageSlot)
    {
        if (this.storageSlot == storageSlot)
        {
            return;
        }

        // Remove if we are being removed from somewhere
        if (!this.storageSlot.IsNone())
        {
            this.storageSlot.storage.SetItem(this.storageSlot.slot, null);
        }

        this.storageSlot = storageSlot;

        // Add if we are storing
        if (!storageSlot.IsNone())
        {
            // The new storage records this actor first. The switch to None then removes the actor
            // from whatever lookup the old state used, before UpdateStorageState picks Stored or
            // Misplaced.
            storageSlot.storage.SetItem(storageSlot.slot, this);
            SetStorageState(StorageState.None);
        }

        // Also runs when the slot is cleared. For example, a Stored item given StorageSlot.None is
        // re-evaluated by tile and becomes Loose or Misplaced.
        UpdateStorageState();
    }

    public float wetness { get; private set; }
    /// <summary>
    /// Stays within 0 to 1: RainHit caps it at 1 and Tick floors it at 0.
    /// </summary>
    public override float Wetness()
    {
        return wetness;
    }

    public TimeStamp dropTime { get; private set; }
    public TimeStamp landTime { get; private set; }

    /// <summary>
    /// Zero means Tick retries Drop on the next tick while the state is None. Otherwise it holds
    /// the time after which a failed drop is retried.
    /// </summary>
    public TimeStamp redropAfter { get; private set; } // used to retry drops
    /// <summary>
    /// Launch velocity computed in Drop; Tick then integrates gravity into it on every frame of the
    /// flight.
    /// </summary>
    public Vector3 dropVelocity { get; private set; } = Vector3.zero;
    public ItemTargetPos dropTarget { get; private set; } = ItemTargetPos.None;
    /// <summary>
    /// Switches to None first, so the old lookup entry is removed before the target changes.
    /// Detached later resumes the fall by passing this target to Drop.
    /// </summary>
    public void SetDropTarget(ItemTargetPos dropTarget)
    {
        SetStorageState(StorageState.None);
        this.dropTarget = dropTarget;
    }

    /// <summary>
    /// A new actor starts LooseOffGrid, which puts it in the off-grid list, and gets a random yaw.
    /// Random.Range with integers excludes its maximum, so the yaw runs from 0 to 359 degrees.
    /// </summary>
    public ItemActor(Item item, Vector3 pos) : base(pos)
    {
        this.item = item;

        // May end up misplaced and put into lookups, etc.
        SetStorageState(StorageState.LooseOffGrid);

        SetRot(new Rotator(Random.Range(0, 360), 0, 0));

        // Links the item to this actor and registers with ItemManager before UpdateStorable, which
        // reads the item's owning faction.
        item.SetInActor(this);
        Manager<ItemManager>.Instance.AddActor(this);

        UpdateStorable();
    }

    /// <summary>
    /// Used when loading a save; the saved fields are filled in by the save system, and PostLoad
    /// repairs links afterward.
    /// </summary>
    public ItemActor(OctSaveInitializer initializer) : base(initializer)
    {

    }

    /// <summary>
    /// Only items owned by the player faction are offered to StockpileManager. Any other owner
    /// removes the item from the storables.
    /// </summary>
    public void UpdateStorable()
    {
        if(Manager<FactionManager>.Instance.IsPlayerFaction(item.belonging.OwningFaction()))
        {
            Manager<StockpileManager>.Instance.AddStorable(this);
        }
        else
        {
            Manager<StockpileManager>.Instance.RemoveStorable(this);
        }
    }

    /// <summary>
    /// Repairs state after loading. A saved reference to a destroyed move command is dropped first,
    /// so the later checks see only live commands.
    /// </summary>
    public override void PostLoad()
    {
        base.PostLoad();

        if(moveCommand != null)
        {
            if(moveCommand.destroyed)
            {
                moveCommand = null;
            }
        }

        // A destroyed actor only lets go of its commands here; the lookup cleanup is left to
        // Destroyed.
        if(destroyed)
        {
            if (storeCommand != null)
            {
                storeCommand.RemoveTargetItem(this);
            }
            if (moveCommand != null)
            {
                if (!moveCommand.destroyed)
                {
                    moveCommand.Cancel();
                }
                else
                {
                    moveCommand = null;
                }
            }
        }
        else
        {
            // An actor whose item was destroyed destroys itself and stops here, so none of the
            // checks below run.
            if(item.destroyed)
            {
                Destroy();

                return;
            }

            // If we're not stored, make sure we're not on a no-go tile
            if (storageSlot.IsNone())
            {
                // Outside a slot, a Loose, Misplaced or Stored item found on an unwalkable quarter
                // tile is dropped again, which moves it to a new tile.
                switch (storageState)
                {
                    case StorageState.Loose:
                    case StorageState.Misplaced:
                    case StorageState.Stored:
                        if (!Manager<PathingManager>.Instance.IsWalkable(this, qtrTile, BlockingQuery.Movement))
                        {
                            Drop();
                        }
                        break;
                }
            }

            UpdateStorable();

            // Restores the rule that every misplaced item has a move command, in case none
            // survived the save.
            if(storageState == StorageState.Misplaced)
            {
                if(moveCommand == null)
                {
                    new MoveItemCommand(Manager<FactionManager>.Instance.playerFaction, this);
                }
            }
        }
    }

    // Note: newDropTarget will attempt to land in target
    public void Drop(ItemTargetPos? newDropTarget = null)
    {
        // Leaves the slot and the current lookup before choosing a target, and clears any retry
        // timer.
        SetStorageSlot(StorageSlot.None);
        SetStorageState(StorageState.None);

        dropTarget = newDropTarget.HasValue ? newDropTarget.Value : ItemTargetPos.None;
        redropAfter = TimeStamp.Zero;

        // A slot target is kept if the slot is empty. An occupied slot is kept only when it holds
        // a stack of the same type and owner that is below its stackLimit; a non-stacked occupant
        // always rejects it.
        if (!dropTarget.storageSlot.IsNone())
        {
            ItemActor existingItemActor = dropTarget.storageSlot.storage.GetItem(dropTarget.storageSlot.slot);

            if (existingItemActor != null)
            {
                bool retarget = true;

                if(existingItemActor.item.type != item.type)
                {
                    retarget = false;
                }
                else if(existingItemActor.item.belonging.owner != item.belonging.owner)
                {
                    retarget = false;
                }
                else if (existingItemActor.item is StackedItem stackedExisting)
                {
                    if (stackedExisting.instances.Count >= stackedExisting.stackedType.stackLimit)
                    {
                        retarget = false;
                    }
                }
                else
                {
                    retarget = false;
                }

                if (!retarget)
                {
                    dropTarget = ItemTargetPos.None;
                }
            }
        }
        else if (!dropTarget.IsNone())
        {
            // A plain tile target must pass Suitable, which may itself replace dropTarget with a
            // free storage slot on that tile.
            if (!Suitable(dropTarget.qtr))
            {
                dropTarget = ItemTargetPos.None;
            }
        }

        if (dropTarget.IsNone())
        {
            QtrTilePos dropPos = QtrTilePos.Invalid;

            // Searches near pos for a quarter tile that passes Suitable. Suitable can set
            // dropTarget to a storage slot as a side effect, so a None target is checked again
            // before the found tile is used.
            if(Manager<PathingManager>.Instance.FindSuitableQtrTile(null, pos, ref dropPos, BlockingQuery.Items, Suitable))
            {
                if (dropTarget.IsNone())
                {
                    // A tile inside a stockpile becomes that stockpile's slot for the tile, so the
                    // landing stores the item instead of leaving it loose.
                    StockpileActor stockpileActor = Manager<StockpileManager>.Instance.GetStockpileAt(dropPos);

                    if(stockpileActor != null)
                    {
                        dropTarget = new ItemTargetPos(new StorageSlot(stockpileActor, StockpileActor.QtrToSlot(dropPos)));
                    }
                    else
                    {
                        dropTarget = new ItemTargetPos(dropPos);
                    }
                }
            }
        }

        // With no target the state stays None, and the retry waits 60 seconds scaled by
        // OctoberMath.DistributedRandom(0.5, 1.5).
        if (dropTarget.IsNone())
        {
            redropAfter = Manager<TimeManager>.Instance.seconds + 60f * OctoberMath.DistributedRandom(0.5f, 1.5f);

            return;
        }

        // The flight lasts as long as the distance in units, capped at 0.75 seconds, so a target
        // 0.4 units away takes 0.4 seconds and one 3 units away takes 0.75.
        Vector3 deltaDrop = dropTarget.Pos() - pos;
        float dropTime = Mathf.Min(deltaDrop.magnitude, 0.75f);
        // Solves target = start + v·t + ½·g·t² for v, giving v = d/t − ½·g·t. For example, with d
        // = (1.5, 0, 0) and t = 0.75, the horizontal speed is 2 units per second, and the vertical
        // part is −0.375·g, which points up when gravity points down.
        dropVelocity = deltaDrop / dropTime - 0.5f * ProjectileManager.ProjectileGravity * dropTime;
        // The local dropTime is the flight's length; the field of the same name holds the launch
        // timestamp, and landTime is that timestamp plus the length.
        this.dropTime = Manager<TimeManager>.Instance.seconds;
        landTime = Manager<TimeManager>.Instance.seconds + dropTime;

        // Entering Dropping registers the actor at the target tile straight away.
        SetStorageState(StorageState.Dropping);
    }
    /// <summary>
    /// Search predicate with a side effect. A tile with storage is accepted only if a free slot
    /// exists, and that slot is written into dropTarget. Breach tiles and tiles where items aren't
    /// allowed are refused.
    /// </summary>
    bool Suitable(QtrTilePos pot)
    {
        StoragePropFacet storage = Manager<PropManager>.Instance.StorageAt(pot);

        if (storage != null)
        {
            if (storage.GetFreeSlot(out int freeSlot))
            {
                dropTarget = new ItemTargetPos(new StorageSlot(storage, freeSlot));

                return true;
            }
            else
            {
                return false;
            }
        }

        if (Manager<BreachManager>.Instance.BreachAt(pot) != null)
        {
            return false;
        }

        if (!Manager<PropManager>.Instance.ItemAllowedAt(pot))
        {
            return false;
        }

        // An empty tile, or one holding only this item, is accepted. Otherwise only stacks may
        // share a tile, and non-stacked items are always refused.
        List<ItemActor> existingItems = Manager<ItemManager>.Instance.GetActorsAt(pot);

        if (existingItems == null)
        {
            return true;
        }

        if (existingItems.Count == 1 && existingItems[0] == this)
        {
            // Occupied only by this item
            return true;
        }

        if (this.item is StackedItem stacked)
        {
            if (existingItems[0].item != null)
            {
                // Stacks merge only when neither side is partial and both share the first
                // occupant's type and owner. A belonging missing on either side is logged and the
                // tile is refused.
                if (!this.item.partial && !existingItems[0].item.partial)
                {
                    if (existingItems[0].item.type == this.item.type)
                    {
                        if (existingItems[0].item.belonging == null)
                        {
                            Debug.LogWarning(new System.Exception("Existing Item Missing Belonging!"));

                            return false;
                        }

                        if (this.item.belonging == null)
                        {
                            Debug.LogWarning(new System.Exception("Item Missing Belonging!"));

                            return false;
                        }

                        if (existingItems[0].item.belonging.owner != this.item.belonging.owner)
                        {
                            return false;
                        }

                        // Adds up the instances of every stacked occupant. With a stackLimit of 20
                        // and occupants holding 12 and 5, a stack of 3 fits (20) and a stack of 4
                        // does not (21).
                        int sum = 0;
                        foreach (var actor in existingItems)
                        {
                            if (actor != null)
                            {
                                if (actor.item is StackedItem existingStacked)
                                {
                                    sum += existingStacked.instances.Count;
                                }
                            }
                        }

                        return sum + stacked.instances.Count <= stacked.stackedType.stackLimit;
                    }
                }
            }
            else
            {
                Debug.LogException(new System.Exception("Existing Item Actor without Item!"));
            }
        }

        return false;
    }

    // Finish the drop 'animation' and attempt to store
    public void Land(bool audio = true)
    {
        // Runs only while Dropping. The target is copied because the switch to None wipes
        // dropTarget, and that switch also removes this actor from the target tile's lookup before
        // it moves.
        if(storageState != StorageState.Dropping)
        {
            return;
        }

        ItemTargetPos completedDropTarget = dropTarget;

        SetStorageState(StorageState.None);

        // Places the actor exactly on the target, correcting any drift from the per-frame
        // integration, and applies the target's rotation if it has one.
        SetPos(completedDropTarget.Pos());
        if (completedDropTarget.Rot() != null)
        {
            SetRot(completedDropTarget.Rot().Value);
        }

        if(audio && item.type.definition.dropSound != null)
        {
            Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle(item.type.definition.dropSound));
        }

        // In an occupied slot, a stacked item of the same owner and type tries to give all its
        // instances to the occupant. If this actor survives the transfer, or the merge didn't
        // apply, it clears its target and drops again.
        if (!completedDropTarget.storageSlot.IsNone())
        {
            ItemActor existingItemActor = completedDropTarget.storageSlot.storage.GetItem(completedDropTarget.storageSlot.slot);

            if (existingItemActor != null)
            {
                if(existingItemActor.item is StackedItem existingStackedItem)
                {
                    if(existingItemActor.item.belonging.owner == item.belonging.owner)
                    {
                        if (existingStackedItem.type == item.type)
                        {
                            StackedItem stackedItem = (StackedItem)item;
                            stackedItem.TransferInstances(existingStackedItem, stackedItem.instances.Count);
                        }
                    }
                }

                if(!destroyed)
                {
                    dropTarget = ItemTargetPos.None;
                    Drop();
                }

                return;
            }
            else
            {
                // An empty slot is taken through SetStorageSlot, which settles the state to Stored
                // or Misplaced.
                SetStorageSlot(completedDropTarget.storageSlot);

                return;
            }
        }
        else
        {
            bool retarget = false;
            // On a tile target, an unwalkable tile forces a new drop.
            if (!Manager<PathingManager>.Instance.IsWalkable(this, qtrTile, BlockingQuery.Movement))
            {
                retarget = true;
            }
            else
            {
                // A stack merges into the first occupant of the same type and owner that has
                // already landed, and then re-drops any remainder if this actor still exists. A
                // non-stacked item that finds the tile occupied always re-drops.
                List<ItemActor> existingActors = Manager<ItemManager>.Instance.GetActorsAt(qtrTile);

                if (existingActors != null)
                {
                    if (item as StackedItem != null)
                    {
                        foreach (var existingActor in existingActors)
                        {
                            if (existingActor.item is StackedItem existingStacked)
                            {
                                if (existingActor.item.belonging.owner == item.belonging.owner)
                                {
                                    if (existingStacked.type == item.type)
                                    {
                                        if(existingActor.storageState != StorageState.Dropping)
                                        {
                                            StackedItem stackedItem = (StackedItem)item;
                                            stackedItem.TransferInstances(existingStacked, stackedItem.instances.Count);

                                            retarget = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        retarget = true;
                    }
                }
            }

            if (retarget)
            {
                if(!destroyed)
                {
                    Drop();
                }

                return;
            }

            // The tile is free or holds nothing that conflicts, so the item settles as Loose or
            // Misplaced by tile.
            UpdateStorageState();
        }
    }

    public bool IsDropping()
    {
        return storageState == StorageState.Dropping;
    }

    /// <summary>
    /// The item initializes its own parts of the behavior only when a real behavior is attached.
    /// </summary>
    public override void SetBehavior(ActorBehavior behavior)
    {
        base.SetBehavior(behavior);

        if(behavior != null)
        {
            item.InitBehavior(behavior);
        }
    }


    /// <summary>
    /// Being attached to a carrier frees the slot first and then forces Moving, which overrides the
    /// Loose or Misplaced state that SetStorageSlot may have settled on.
    /// </summary>
    public override void Attached()
    {
        base.Attached();

        SetStorageSlot(StorageSlot.None);

        SetStorageState(StorageState.Moving);
    }

    #region debug
    /// <summary>
    /// Destroys the item of every selected item actor. It walks the list from the end, so removals
    /// from the selection during destruction don't shift entries not yet visited.
    /// </summary>
    public void DestroySelected()
    {
        for (int i = Manager<SelectionManager>.Instance.selected.Count - 1; i >= 0; i--)
        {
            if (Manager<SelectionManager>.Instance.selected[i].actor is ItemActor itemActor)
            {
                itemActor.item.Destroy();
            }
        }
    }
    #endregion

    public override void Detached(Actor from)
    {
        base.Detached(from);

        // If we're still alive and well, continue the drop
        if (!destroying)
        {
            // When the carrier lets go, the fall resumes toward whatever target SetDropTarget
            // stored, and Drop validates that target again.
            Drop(dropTarget);
        }
    }

    public override void VisitContextFunctions(IContextFunctionVisitor visitor)
    {
        base.VisitContextFunctions(visitor);

        if(item != null)
        {
            item.VisitContextFunctions(visitor);

            // The debug destroy entry appears only when the debug flow gate is open.
            if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
            {
                visitor.VisitContextFunction("Debug: Destroy", DestroySelected);
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Dries only while no weather events are active: 1/240 per second of dt, so a fully wet
        // item dries in 240 seconds.
        if (Manager<WeatherManager>.Instance.events.Count == 0)
        {
            if (wetness > 0)
            {
                wetness -= dt / 240.0f;
                if (wetness < 0)
                {
                    wetness = 0;
                }
            }
        }

        // Once landTime has passed the drop is finished. If landing merged this actor away it is
        // destroyed, and the rest of Tick is skipped.
        if (storageState == StorageState.Dropping)
        {
            if (Manager<TimeManager>.Instance.seconds > landTime)
            {
                Land();
                if (destroyed)
                {
                    return;
                }
            }
            else if (Manager<TimeManager>.Instance.seconds > dropTime)
            {
                // Exact constant-gravity step: it moves by v·dt + ½·g·dt², then adds g·dt to the
                // velocity, following the arc Drop computed.
                Vector3 p = pos + dropVelocity * dt + 0.5f * ProjectileManager.ProjectileGravity * dt * dt;
                dropVelocity += ProjectileManager.ProjectileGravity * dt;

                SetPos(p);

                if (dropTarget.Rot() != null)
                {
                    SetRot(dropTarget.Rot().Value, false);
                }
            }
        }
        else if(storageState == StorageState.None)
        {
            // An item left in None, after a failed drop or a cleared state, retries Drop at once
            // when redropAfter is zero, or else once the retry time arrives.
            if(redropAfter.IsZero())
            {
                Drop();
            }
            else
            {
                if(Manager<TimeManager>.Instance.seconds >= redropAfter)
                {
                    Drop();
                }
            }
        }

        bool oldIndoors = room != null && room.indoors;
        room = Manager<RoomManager>.Instance.GetRoomAt(tilePos);
        bool indoors = room != null && room.indoors;

        // Decay is given the seconds elapsed since the item's last decay tick and whether the
        // current room is indoors.
        item.TickDecay((float)(Manager<TimeManager>.Instance.seconds - item.lastDecayTick), indoors);

        if(itemBeh != null)
        {
            // Rendering and shadows are refreshed only when the indoor flag actually changes.
            if (oldIndoors != (room != null && room.indoors))
            {
                itemBeh.UpdateRenderignAndShadows();
            }
        }
    }

    /// <summary>
    /// Releases the commands first, then the slot, then the lookup entry through None. None re-adds
    /// nothing, so the actor ends up in no ItemManager lookup before it is removed from ItemManager
    /// and the storables.
    /// </summary>
    protected override void Destroyed()
    {
        if (storeCommand != null)
        {
            storeCommand.RemoveTargetItem(this);
        }
        if (moveCommand != null)
        {
            moveCommand.Cancel();
        }
        if(craftCommand != null)
        {
            craftCommand.ClearPartial(craftCommand.executor);
        }

        if(!storageSlot.IsNone())
        {
            SetStorageSlot(StorageSlot.None);
        }

        SetStorageState(StorageState.None);

        Manager<ItemManager>.Instance.RemoveActor(this);

        // For sanity, even if we weren't actually in a storage
        Manager<StockpileManager>.Instance.RemoveStorable(this);

        base.Destroyed();
    }

    /// <summary>
    /// An item held in a non-stockpile container sends pathing queries to the container's actor, so
    /// characters walk to the container. Items in stockpiles or in no slot use the base behavior.
    /// </summary>
    public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
        if (!storageSlot.IsNone())
        {
            if (storageSlot.storage.actor != null)
            {
                if(!(storageSlot.storage.actor is StockpileActor))
                {
                    return storageSlot.storage.actor.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
                }
            }
        }

        return base.GetPathingTargetPos(actor, from, out interactPos, interaction, firstValid);
    }

    /// <summary>
    /// Uses the same redirection as GetPathingTargetPos, so the list holds the container's
    /// positions instead of the item's.
    /// </summary>
    public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
    {
        if (!storageSlot.IsNone())
        {
            if (storageSlot.storage.actor != null && !(storageSlot.storage.actor is StockpileActor))
            {
                storageSlot.storage.actor.GetPathingTargetPositions(actor, positions, interaction);
                return;
            }
        }

        base.GetPathingTargetPositions(actor, positions, interaction);
    }

    /// <summary>
    /// World damage is passed on to the item as well.
    /// </summary>
    public override void Damage(Actor causer, float damage)
    {
        base.Damage(causer, damage);

        item.Damage(damage);
    }

    public override void RainHit()
    {
        base.RainHit();

        // Each rain hit adds the current time dilation to wetness, capped at 1.
        wetness = Mathf.Min(wetness + 1 * (float)Manager<TimeManager>.Instance.dilation, 1.0f);

        item.RainHit();
    }

    public override bool CanFireHit()
    {
        return true;
    }
    public override bool CanBurn()
    {
        return true;
    }
    /// <summary>
    /// Burning turns delta into damage at 100 per unit, with no causer.
    /// </summary>
    public override void Burn(float delta)
    {
        Damage(null, delta * 100);
    }
    public override bool UseDynamicFire()
    {
        return true;
    }
    /// <summary>
    /// At most one dynamic fire is placed on an item, raised 0.125 units above its origin.
    /// </summary>
    public override int DynamicFireLimit()
    {
        return 1;
    }
    public override Vector3 DynamicFireOffset()
    {
        return Vector3.up * 0.125f;
    }

    public override string GetName()
    {
        return item.GetName();
    }

    /// <summary>
    /// Multi-select labels tell partial items apart by prefixing "Partial".
    /// </summary>
    public override string GetMultiselectName()
    {
        if (item.partial)
        {
            return "Partial " + item.GetName();
        }
        else
        {
            return item.GetName();
        }
    }

    /// <summary>
    /// The item window is used only when exactly one actor is selected; otherwise the default
    /// properties view applies.
    /// </summary>
    public override bool UseCustomPropertiesWindow()
    {
        if(Manager<SelectionManager>.Instance.selected.Count == 1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
    {
        UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(parent);
        window.InstanceContents<UIItemWindowContents>().SetItem(item);
        return window;
    }

    /// <summary>
    /// In a multi-selection through the generic visitor, the stack sizes are shown as one summed
    /// Quantity.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        if(visitor is SelectionManagerGenericPropertyVisitor &&
            Manager<SelectionManager>.Instance.selected.Count > 1)
        {
            StackedItem stackedItem = item as StackedItem;

            if(stackedItem != null)
            {
                visitor.VisitSummedIntProperty("Quantity", stackedItem.instances.Count, false);
            }
        }

        // anyoneOwns is set only when the item has no owner. playerOwns is set only when the
        // owner's actor is the player faction.
        bool anyoneOwns = false;
        bool playerOwns = false;

        if (item.belonging.owner != null)
        {
            Faction faction = item.belonging.owner.actor as Faction;

            if(faction != null)
            {
                if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
                {
                    playerOwns = true;
                }
            }
        }
        else
        {
            anyoneOwns = true;
        }

        // Ignored can be toggled for non-partial items that have no owner or are under faction
        // ownership. Junk can be toggled only for non-partial items the player owns.
        visitor.VisitSharedToggleProperty("Ignored", ignored, SetIgnored, !item.partial && (anyoneOwns || item.belonging.factionOwnership));

        if (item.type.definition.canJunk)
        {
            visitor.VisitSharedToggleProperty("Junk", item.junk, item.SetJunk, !item.partial && playerOwns);
        }

        if (wetness > 0)
        {
            visitor.VisitSingleIntProperty("Wetness", Mathf.RoundToInt(wetness * 100));
        }

        // Command rows are hidden in tactical mode. Salvage is offered only without an active
        // craft command, when the definition has salvageAt and the salvage flow gate is open, and
        // it is enabled only when the player owns the item.
        if (!Manager<SelectionManager>.Instance.IsTactical())
        {
            if (storeCommand != null)
            {
                visitor.VisitSharedCommandProperty(storeCommand.type.name, null, storeCommand, true);
            }
            if (craftCommand != null)
            {
                visitor.VisitSharedCommandProperty(craftCommand.type.name, null, craftCommand, true);
            }
            else
            {
                if (item.type.definition.salvageAt != null)
                {
                    if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Salvage"))
                    {
                        visitor.VisitSharedCommandProperty("Salvage", item.GetOrIssueSalvageCommand, item.salvageCommand, playerOwns);
                    }
                }
            }
        }

        item.VisitProperties(visitor);
    }

    public override void VisitMicroInteractions(IMicroInteractionVisitor visitor)
    {
        base.VisitMicroInteractions(visitor);

        // Eat appears outside tactical mode for whole items whose definition gives positive
        // nutrition.
        if (!Manager<SelectionManager>.Instance.IsTactical())
        {
            if (!item.partial)
            {
                if (item.type.definition is INutrition nutritionDefinition)
                {
                    if (nutritionDefinition.NutritionPer() > 0)
                    {
                        visitor.VisitMicroInteraction("Eat", (owner) =>
                        {
                            return new EatCommand(owner, item, "Food");
                        });
                    }
                }
            }
        }

        if (!item.partial)
        {
            if (item.type.definition.equipmentSlot != null)
            {
                // Equip needs exactly one selected character. For an instanced item that is not
                // under faction ownership, ownership moves to that character when the interaction
                // runs, not when it is listed.
                if (Manager<SelectionManager>.Instance.selected.Count == 1)
                {
                    Character character = Manager<SelectionManager>.Instance.GetSelectedCharacter();

                    if(character != null)
                    {
                        if(item is StackedItem)
                        {
                            visitor.VisitMicroInteraction("Equip", (owner) =>
                            {
                                return new EquipItemCommand(owner, this);
                            });
                        }
                        else if(item is InstancedItem inst)
                        {
                            visitor.VisitMicroInteraction("Equip", (owner) =>
                            {
                                if (!inst.belonging.factionOwnership)
                                {
                                    inst.belonging.SetOwner(character.belongings, BelongingFacet.OwnerChangeReason.General);
                                }

                                return new EquipItemCommand(owner, this);
                            });
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// A whole item first tries to merge into carried stacks of its type that are below their
    /// limit. If the merge used up this actor, it stops; otherwise it is carried if the character
    /// has room.
    /// </summary>
    private void CarryMerged(Character character)
    {
        if (!item.partial)
        {
            foreach (var actor in character.carrying)
            {
                if (actor is ItemActor itemActor)
                {
                    if (itemActor.item.type == this.item.type)
                    {
                        if (!itemActor.item.partial)
                        {
                            if (itemActor.item is StackedItem existingCarryStack)
                            {
                                if (existingCarryStack.instances.Count < existingCarryStack.stackedType.stackLimit)
                                {
                                    StackedItem stackedItem = this.item as StackedItem;

                                    stackedItem.TransferInstances(existingCarryStack, stackedItem.instances.Count);

                                    if (destroyed)
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        if (character.carrying.Count < character.GetCarryLimit())
        {
            character.Carry(this);
        }
    }

    private void ThirdPersonCancelAndCarry(Character character)
    {
        // Carrying or equipping goes ahead only when CancelReservations returns true.
        if (CancelReservations())
        {
            CarryMerged(character);
        }
    }

    private void ThirdPersonCancelAndEquip(Character character)
    {
        if (CancelReservations())
        {
            if (item is StackedItem stackedItem)
            {
                // Ammo is taken only when the Secondary slot holds an item with a Damage stat. It
                // merges into equipped ammo of the same type, is equipped directly when the slot
                // is empty, and does nothing when ammo of another type is equipped.
                if (stackedItem.stackedType.equipmentSlot == "Ammo")
                {
                    if (character.inventory.GetEquipped("Secondary") is InstancedItem instancedItem)
                    {
                        if (instancedItem.HasStat("Damage"))
                        {
                            if (character.inventory.GetEquipped(stackedItem.stackedType.equipmentSlot) is StackedItem existingAmmo)
                            {
                                if (existingAmmo.type == stackedItem.type)
                                {
                                    stackedItem.TransferInstances(existingAmmo, stackedItem.instances.Count);
                                }
                            }
                            else
                            {
                                stackedItem.SetInInventory(character.inventory);
                                character.inventory.Equip(stackedItem.stackedType.equipmentSlot, stackedItem);
                            }
                        }
                    }
                }
            }
            else if (item is InstancedItem)
            {
                // For an instanced item, every belonging of the character in the same slot loses
                // its force-equip flag and is dropped from the inventory. The new item then takes
                // ownership, is force-equipped and is placed in the inventory.
                if(item.type.definition.equipmentSlot != null)
                {
                    foreach (var belonging in character.belongings.belongings)
                    {
                        if(belonging is ItemBelongingFacet itemBelonging)
                        {
                            if(itemBelonging.item.type.definition.equipmentSlot == item.type.definition.equipmentSlot)
                            {
                                itemBelonging.SetForceEquip(false);

                                if(itemBelonging.item.inInventory == character.inventory)
                                {
                                    character.inventory.Drop(itemBelonging.item, false, Log.None);
                                }
                            }
                        }
                    }

                    item.itemBel.SetOwner(character.belongings, BelongingFacet.OwnerChangeReason.General);
                    item.itemBel.SetForceEquip(true);
                    item.SetInInventory(character.inventory);
                    character.inventory.Equip(item.type.definition.equipmentSlot, item);
                }
            }
        }
    }

    public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
    {
        base.VisitThirdPersonInteractions(forCharacter, visitor);

        // Carry is offered for storable items when the character has a free carry place, or, for a
        // stack, when a carried stack of the same type is below its limit.
        if (item.CanStore())
        {
            bool addCarry = false;

            if(forCharacter.carrying.Count < forCharacter.GetCarryLimit())
            {
                addCarry = true;
            }
            else
            {
                if(item is StackedItem stackedItem)
                {
                    foreach (var actor in forCharacter.carrying)
                    {
                        if (actor is ItemActor itemActor)
                        {
                            if (itemActor.item is StackedItem carryItem)
                            {
                                if (carryItem.type == stackedItem.type)
                                {
                                    if (carryItem.instances.Count < carryItem.stackedType.stackLimit)
                                    {
                                        addCarry = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if(addCarry)
            {
                visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Carry",

                    () =>
                    {
                        ThirdPersonCancelAndCarry(forCharacter);
                    }

                , 50, true));
            }
        }

        // Ammo Equip is listed at priority 75 unless the item is partial. It is also left out when
        // a Damage weapon is in Secondary and the equipped ammo is of another type or already
        // full.
        if (item is StackedItem stackedItem2)
        {
            if(stackedItem2.stackedType.equipmentSlot == "Ammo")
            {
                bool addEquip = true;

                if(item.partial)
                {
                    addEquip = false;
                }
                else
                {
                    if (forCharacter.inventory.GetEquipped("Secondary") is InstancedItem autoEquipInst)
                    {
                        if (autoEquipInst.HasStat("Damage"))
                        {
                            if (forCharacter.inventory.GetEquipped(stackedItem2.stackedType.equipmentSlot) is StackedItem existingAmmo)
                            {
                                if (existingAmmo.type == stackedItem2.type)
                                {
                                    if (existingAmmo.instances.Count >= stackedItem2.stackedType.stackLimit)
                                    {
                                        addEquip = false;
                                    }
                                }
                                else
                                {
                                    addEquip = false;
                                }
                            }
                        }
                    }
                }

                if(addEquip)
                {
                    visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Equip",

                    () =>
                    {
                        ThirdPersonCancelAndEquip(forCharacter);
                    }

                    , 75, true));
                }
            }
        }
        else if (item is InstancedItem instancedItem)
        {
            if (!item.partial)
            {
                if (instancedItem.instancedType.equipmentSlot != null)
                {
                    // Non-partial instanced items with an equipment slot get Equip at priority 25,
                    // below the ammo entry.
                    visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Equip",

                    () =>
                    {
                        ThirdPersonCancelAndEquip(forCharacter);
                    }

                    , 25, true));
                }
            }
        }

        if (!item.partial)
        {
            if (item.type.definition is INutrition nutritionDefinition)
            {
                if (nutritionDefinition.NutritionPer() > 0)
                {
                    // Eating from third person makes the character carry the item first, then
                    // returns the upper-body eat verb for it.
                    visitor(new VerbThirdPersonInteraction(

                        ThirdPersonInteractionType.Secondary, this, "Eat", () =>
                        {
                            forCharacter.Carry(this);

                            return new EatUpperVerb(item);
                        }, 50, true));
                }
            }
        }
    }

    public override bool CanAddToSelection(Actor selected)
    {
        if (!base.CanAddToSelection(selected))
        {
            return false;
        }

        // Items without a belonging never join a selection. Another item actor joins only if
        // partial, ignored, junk, owner and type all match; when the other item has no belonging,
        // the owner check is skipped.
        if(item.belonging == null)
        {
            return false;
        }

        if(selected is ItemActor itemActor)
        {
            if(itemActor.item != null)
            {
                if(itemActor.item.partial != item.partial)
                {
                    return false;
                }

                if(itemActor.ignored != ignored)
                {
                    return false;
                }

                if(itemActor.item.junk != item.junk)
                {
                    return false;
                }

                if(itemActor.item.belonging != null)
                {
                    if(itemActor.item.belonging.owner != item.belonging.owner)
                    {
                        return false;
                    }
                }

                if(itemActor.item.type != item.type)
                {
                    return false;
                }

                return true;
            }
        }

        // Anything that is not an item actor with an item is refused.
        return false;
    }
}

using UnityEngine;

/// <summary>
/// Moves faction-owned items out of a character's inventory back to storage, one item per trip.
/// CastItemAndStockpile picks an item that is due for return, along with a storage that accepts it.
/// CanExecute uses that search to screen executors. Tick keeps a chosen item and storage until
/// either is lost, walks to the storage with GotoVerb and drops the item once within 0.25.
/// </summary>
public class ReturnItemsCommand : Command {
    private Item item;
    private IStorageProvider storage;
    
    public ReturnItemsCommand(Actor owner) : base(owner) {
        // Set only by this constructor.
        persistOnUnassign = true;
    }

    public ReturnItemsCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor)
    {
        if(storage != null) {
            visitor(storage.pos);
        }
    }

    public override string ToString() {
        return "Returning items";
    }

    /// <summary>
    /// Returnable means unequipped (slot -1), with a belonging that is faction-owned or owned by a
    /// Faction actor, and with the current time past returnAfter. An already chosen storage is
    /// tried first, with the first item it allows.
    /// </summary>
    private bool CastItemAndStockpile(out Item castedItem, out IStorageProvider castedStorage) {
        castedItem = null;
        castedStorage = null;
        if(this.storage != null) {
            castedStorage = this.storage;
            foreach(var item in assignee.character.inventory.items) {
                if(item.equippedInSlot == -1 && item.belonging != null) {
                    if(item.belonging.factionOwnership || item.belonging.owner.actor is Faction) {
                        if(Manager<TimeManager>.Instance.seconds > item.returnAfter && this.storage.settings.ItemIsAllowed(item)) {
                            castedItem = item;
                            return true;
                        }
                    }
                }
            }
        }
        // Fallback: for each returnable item in turn, ask for any storage that allows it. The
        // first pair found wins.
        foreach(var potItem in assignee.character.inventory.items) {
            if(potItem.equippedInSlot == -1 && potItem.belonging != null) {
                if(potItem.belonging.factionOwnership || potItem.belonging.owner.actor is Faction) {
                    if(Manager<TimeManager>.Instance.seconds > potItem.returnAfter) {
                        castedStorage = Manager<StockpileManager>.Instance.GetStorageByPred((IStorageProvider storage) => storage.settings.ItemIsAllowed(potItem));
                        if(castedStorage != null) {
                            castedItem = potItem;
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        Item tmpItem;
        IStorageProvider tmpStorage;
        if(!CastItemAndStockpile(out tmpItem, out tmpStorage)) {
            return false;
        }

        // CanExecute may run without a context; in that case the search only decides whether the
        // command can execute.
        if(castingContext != null) {
            castingContext.SetValue("item", tmpItem);
            castingContext.SetValue("storage", tmpStorage);
        }

        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        if(!base.Assigned(castingContext)) {
            return false;
        }
        
        item = castingContext.GetValue<Item>("item");
        storage = castingContext.GetValue<StockpileActor>("stockpile");

        return true;
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        item = null;
        storage = null;

        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        Character me = (Character)executor.actor;

        // An item that is destroyed, or no longer in any inventory (for example after the drop
        // below), is forgotten so a new pair is searched for.
        if(item != null) {
            if(item.destroyed) {
                item = null;
            } else if(item.inInventory == null) {
                item = null; 
            }
        }
        if(storage != null && storage.destroyed) {
            storage = null;
        }

        if(item == null || storage == null) {
            if(!CastItemAndStockpile(out item, out storage)) {
                Blocked();
                return;
            }
        }

        // A faction-owned item is only returned to storage with the same belonging owner; a
        // mismatch blocks the command.
        if(item.belonging.factionOwnership && item.belonging.owner != storage.belonging.owner) {
            Blocked();
            return;
        }

        if(bodyVerb != null) {
            if(bodyVerb.complete) {
                // A completed EquipItemVerb ends the command; any other completed verb is cleared.
                if(bodyVerb is EquipItemVerb) {
                    Complete();
                    return;
                } else {
                    bodyVerb = null;
                }
            } else if(bodyVerb.interrupted) {
                Blocked();
                return;
            } else if(bodyVerb.failed) {
                Blocked(bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
                return;
            }
        }

        if(bodyVerb == null) {
            // Dropping happens within 0.25 of the storage. Later ticks then pick the next
            // returnable item.
            if(storage.actor.GetPathingTargetDistance(executor.actor) <= 0.25f) {
                me.inventory.Drop(item);
            } else {
                AttemptTransitionToVerb(new GotoVerb(storage.actor, storage.pos));
            }
        }
    }
}

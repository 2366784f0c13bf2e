/// <summary>
/// Hauls a carried or misplaced item to a free quarter tile. CastTarget searches outward from the
/// item for a tile with no item and either a permitted stockpile slot, a storage prop with a free
/// permitted slot, or no breach and items allowed. Its result is cached for 15 real-time seconds,
/// and a cached Invalid tile fails without a new search. CanExecute puts the tile into the context,
/// and Assigned reads it back and reserves the item. Tick completes once the item is loose and not
/// Misplaced, prefers the item's storeCommand, and otherwise runs HaulItemCommand; non-path child
/// blocks trigger a new search.
/// </summary>
public class MoveItemCommand : Command
{
    public const int MOVE_ITEM_COMMAND_BLOCKED_CARRIED = 5000;
    public const int MOVE_ITEM_COMMAND_BLOCKED_NO_DEST = 5001;
    private ItemActor itemActor;
    [OctSaveIgnoreField]
    private float cachedAt;
    [OctSaveIgnoreField]
    private QtrTilePos cachedTarget = QtrTilePos.Invalid;
    private QtrTilePos targetQtr = QtrTilePos.Invalid;

    public MoveItemCommand(Actor owner, ItemActor itemActor) : base(owner)
    {
        this.itemActor = itemActor;
        if (!Manager<FactionManager>.Instance.IsPlayerFaction(owner as Faction))
            return;
        itemActor.SetMoveCommand(this);
    }

    public MoveItemCommand(OctSaveInitializer initializer) : base(initializer) { }

    public override string RelevantSkill() => "Hauling";

    protected override void Destroy()
    {
        if ((object) this.itemActor != (object) null && (object) this.itemActor.moveCommand == (object) this)
            this.itemActor.ClearMoveCommand();
        base.Destroy();
    }

    public override string ToString() => (object) this.itemActor != (object) null ? "Moving " + this.itemActor.item.type.definition.GetName() : "Moving Items";

    private bool CastTarget(CommandCharacterFacet forExecutor, ref QtrTilePos castedTarget)
    {
        bool Suitable(QtrTilePos pot)
        {
            if ((object) Manager<ItemManager>.Instance.GetActorsAt(pot) != null)
                return false;
            StockpileActor stockpileAt = Manager<StockpileManager>.Instance.GetStockpileAt((TilePos) pot);
            if ((object) stockpileAt != (object) null)
            {
                return stockpileAt.GetItem(pot.qtr) == null && stockpileAt.settings.ItemIsAllowed(this.itemActor.item);
            }
            StoragePropFacet storageFacet = Manager<PropManager>.Instance.StorageAt(pot);
            if (storageFacet != null)
            {
                int slot;
                return storageFacet.settings != null && storageFacet.GetFreeSlot(out slot) && storageFacet.settings.ItemIsAllowed(this.itemActor.item);
            }
            return !((object) Manager<BreachManager>.Instance.BreachAt((TilePos) pot) != (object) null) && Manager<PropManager>.Instance.ItemAllowedAt(pot);
        }
        if ((double) UnityEngine.Time.realtimeSinceStartup - (double) this.cachedAt < 15.0)
        {
            if (this.cachedTarget == QtrTilePos.Invalid)
                return false;
            if (!Suitable(this.cachedTarget))
            {
                this.cachedTarget = QtrTilePos.Invalid;
                this.cachedAt = 0.0f;
            }
            else
            {
                castedTarget = this.cachedTarget;
                return true;
            }
        }
        UnityEngine.Vector3 position;
        QtrTilePos start = this.itemActor.GetPathingTargetPos(forExecutor.character, this.itemActor.pos, out position) ? (QtrTilePos) position : (QtrTilePos) this.itemActor.pos;
        Manager<PathingManager>.Instance.FindSuitableQtrTile(forExecutor.actor, start, ref this.cachedTarget, BlockingQuery.Items, new PathingManager.SuitableQtr(Suitable));
        castedTarget = this.cachedTarget;
        this.cachedAt = UnityEngine.Time.realtimeSinceStartup;
        return castedTarget != QtrTilePos.Invalid;
    }

    public override string GetBlockedReason(int code) => code == MOVE_ITEM_COMMAND_BLOCKED_NO_DEST ? "No Destination Available" : base.GetBlockedReason(code);

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        if ((object) this.itemActor.reservedBy != (object) null && (object) this.itemActor.reservedBy != (object) forExecutor.actor)
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + this.itemActor.reservedBy.GetName());
            return false;
        }
        if ((object) this.itemActor.attachedTo == (object) null)
        {
            if (!this.itemActor.CanPathTo(forExecutor.actor))
            {
                this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
                return false;
            }
        }
        else if ((object) this.itemActor.attachedTo != (object) forExecutor.actor)
        {
            this.BlockedFor(forExecutor, 5000, "Carried by " + this.itemActor.attachedTo.GetName());
            return false;
        }
        QtrTilePos castedTarget = QtrTilePos.Invalid;
        if (!this.CastTarget(forExecutor, ref castedTarget))
        {
            this.BlockedFor(forExecutor, MOVE_ITEM_COMMAND_BLOCKED_NO_DEST);
            return false;
        }
        if (castingContext != null)
            castingContext.SetValue("target", castedTarget);
        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        if (!base.Assigned(castingContext))
            return false;
        this.targetQtr = castingContext.GetValue<QtrTilePos>("target");
        return !(this.targetQtr == QtrTilePos.Invalid) && this.executor.actor.TryReserve((Actor) this.itemActor, new System.Action<Actor>(this.BlockToCancelReservation));
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        if (fromExecutor.character.carrying.Contains(this.itemActor))
            fromExecutor.character.Drop((Actor) this.itemActor);
        fromExecutor.actor.ReleaseIfReserved((Actor) this.itemActor, new System.Action<Actor>(this.BlockToCancelReservation));
        base.Unassigned(fromExecutor);
    }

    public override void ChildBlocked(int code = 0, string reason = null)
    {
        if (code == COMMAND_BLOCKED_PATH_FAILED)
        {
            base.ChildBlocked(code, reason);
        }
        else
        {
            if (this.CastTarget(this.executor, ref this.targetQtr))
                return;
            this.Blocked(code, reason);
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        Character character = (Character) this.executor.actor;
        if ((object) this.itemActor == (object) null || this.itemActor.destroyed)
            this.Complete();
        else if ((object) this.itemActor.attachedTo == (object) null && this.itemActor.storageState != ItemActor.StorageState.Misplaced)
        {
            this.Complete();
        }
        else
        {
            if (this.itemActor.storeCommand != null && this.AttemptExecuteChild(this.itemActor.storeCommand))
                return;
            if (this.targetQtr == QtrTilePos.Invalid && !this.CastTarget(this.executor, ref this.targetQtr))
            {
                this.Blocked();
            }
            else
            {
                if (this.AttemptExecuteChild((Command) new HaulItemCommand((Actor) this.executor.character, this.itemActor, new ItemTargetPos(this.targetQtr), "Hauling")))
                    return;
                this.Blocked();
            }
        }
    }
}

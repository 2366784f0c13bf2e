/*
 * Abstract base for items. It tracks where an item is (an inventory, a world actor or a
 * projectile), who owns it, crafting and salvage progress, sale and junk flags, and decay.
 * SetInInventory and Destroyed keep the containers consistent. Entering an inventory destroys any
 * world or projectile actor, and destruction detaches the item from whichever container holds it.
 * Items whose definition is cosmeticOnly are not registered with ItemManager and get no belonging
 * facet, so code that touches belonging or decay checks that flag first. Subclasses supply
 * behaviour through the virtual hooks such as Damage, TickDecay and the icon getters.
 */
using UnityEngine;

public abstract class Item : IPawnValuable {
    public IItemType type { get; protected set; }

    public ItemBelongingFacet itemBel { get { return belonging; } }

    public abstract string GetDecayTimeframe();

    public InventoryFacet inInventory { get; private set; }
    /// <summary>
    /// The order matters. The item leaves its old inventory before inInventory is reassigned and it
    /// is added to the new one. Only when it enters an inventory is its world actor or projectile
    /// destroyed, with the belonging detached from the actor first. Passing null just removes it.
    /// </summary>
    public virtual void SetInInventory( InventoryFacet inventory ) {
        if (destroyed) {
            Debug.LogError("PUTTING DESTROYED ITEM IN INV");
            return;
        }

        if (inInventory != null) {
            inInventory.RemoveItem(this);
        }

        inInventory = inventory;

        if (inInventory != null) {
            inInventory.AddItem(this);

            if (inActor != null) {
                if (belonging != null) {
                    belonging.SetActor(null);
                }
                inActor.Destroy();
                inActor = null;
            }
            else if (inProjectile != null) {
                inProjectile.Destroy();
                inProjectile = null;
            }
        }

        UpdateReturnAfter();
    }

    public TimeStamp returnAfter { get; private set; }
    public void ClearReturnAfter() {
        returnAfter = TimeStamp.Zero;
    }

    public void ReturnAfter(float after = TimeManager.SecondsPerDay) {
        returnAfter = Manager<TimeManager>.Instance.seconds + after;
    }

    /// <summary>
    /// A return deadline one day ahead is set only for unequipped items in a character inventory
    /// that are faction-owned or whose owner's actor is a Faction. In every other case the deadline
    /// is cleared to TimeStamp.Zero.
    /// </summary>
    public void UpdateReturnAfter() {
        bool set = false;

        if (inInventory is CharacterInventoryFacet && equippedInSlot == -1 && belonging != null) {
            if (belonging.factionOwnership) {
                set = true;
            } else if (belonging.owner != null && belonging.owner.actor is Faction) {
                set = true;
            }
        }

        if (set) {
            ReturnAfter();
        } else {
            ClearReturnAfter();
        }
    }

    public ItemBelongingFacet belonging { get; private set; }

    public int equippedInSlot { get; private set; } = -1;

    /// <summary>
    /// A slot of -1 means unequipped. Equipping clears the return deadline, and unequipping
    /// recomputes it.
    /// </summary>
    public void SetEquippedInSlot( int slot ) {
        equippedInSlot = slot;

        if (slot != -1) {
            Equipped();
        } else {
            Unequipped();
        }
    }

    public bool indoors { get; private set; } = false;
    public TimeStamp lastDecayTick { get; private set; }
    
    /// <summary>
    /// The id is not saved. Both constructors draw a fresh one from the static counter, so ids
    /// restart from 0 each run.
    /// </summary>
    [field: OctSaveIgnoreField]
    public int id { get; private set; }

    static int nextId = 0;

    public ItemActor inActor { get; private set; }
    public virtual void SetInActor( ItemActor actor ) {
        inActor = actor;
        belonging.SetActor(actor);
    }

    public ProjectileActor inProjectile { get; private set; }
    public virtual void SetInProjectile( ProjectileActor projectile ) {
        inProjectile = projectile;
    }

    /// <summary>
    /// Position follows the first container found, in the order world actor, projectile, then the
    /// inventory's actor. With none of these it logs a warning and returns TilePos.Invalid. pos
    /// below does the same, returning negative infinity.
    /// </summary>
    public TilePos tilePos {
        get {
            if (inActor != null) {
                return inActor.tilePos;
            }

            if (inProjectile != null) {
                return inProjectile.tilePos;
            }
            
            if (inInventory != null) {
                return inInventory.actor.tilePos;
            }

            Debug.LogWarning("Item without an actor or inventory!");
            return TilePos.Invalid;
        }
    }

    public Vector3 pos {
        get {
            if (inActor != null) {
                return inActor.pos;
            }

            if (inProjectile != null) {
                return inProjectile.pos;
            }

            if (inInventory != null) {
                return inInventory.actor.pos;
            }

            Debug.LogWarning("Item without an actor or inventory!");
            return Vector3.negativeInfinity;
        }
    }

    public int craftBatch { get; private set; }
    public ItemRecipe recipe { get; private set; } = null;
    public float craftProgress { get; private set; } = 0f;
    public float craftPrecision { get; private set; } = 0f;
    public bool partial { get; private set; }
    public virtual void BeginCrafting( ItemRecipe recipe, int batch ) {
        crafted = true;
        partial = true;
        SetJunk(false);
        this.recipe = recipe;
        craftBatch = batch;
    }

    public bool crafted { get; private set; }

    /// <summary>
    /// Precision is weighted by progress, so craftPrecision divided by craftProgress gives the
    /// average. For example, 0.5 progress at 0.8 and then 0.5 at 0.6 gives progress 1.0 and
    /// precision 0.7, which completes the craft.
    /// </summary>
    public virtual void ProgressCraft( float progress, float precision ) {
        craftProgress += progress;
        craftPrecision += progress * precision;

        if (craftProgress >= 1f) {
            CraftingComplete();
        }

        if (inActor != null) {
            var itemBhv = inActor.behavior as ItemBehavior;
            if (itemBhv != null) {
                itemBhv.ToggleSubObjects();
                itemBhv.UpdateMats(null);
            }
        }
    }

    public virtual void CraftingComplete() {
        partial = false;
        recipe = null;
        craftBatch = 0;
    }

    public float salvageProgress { get; private set; }
    public float salvageYield { get; private set; }
    /// <summary>
    /// A partial item is destroyed on its first salvage step. Yield accumulates, and each salvage
    /// entry drops only the change in floor(yield × count). With count 4, yield going from 0.2 to
    /// 0.3 moves the floor from 0 to 1, so one unit drops. A destroyed item's zero count is raised
    /// to 1.
    /// </summary>
    public virtual void ProgressSalvage( Actor salvager, Vector3 from, float progress, float yield ) {
        var lastYield = salvageYield;
        if (partial) {
            Destroy();
        }
        salvageYield += yield * progress;
        
        foreach (var salvage in type.definition.salvage) {
            var lastCount = OctoberMath.FloorToInt(lastYield * salvage.count);
            var count = OctoberMath.FloorToInt(salvageYield * salvage.count);
            if (destroyed && count == 0) {
                count = 1;
            }
            var delta = count - lastCount;
            
            if (delta > 0) {
                var salvageType = salvage.ResolveType(this);
                if (salvageType != null) {
                    Manager<ItemManager>.Instance.DropStack(from, salvageType, delta, 0.5f, Ignored.No, Log.Added, "salvaged");
                }
            }
        }
    }
    
    public bool forSale { get; private set; }
    /// <summary>
    /// For sale and junk exclude each other. Setting either one to true clears the other, and a
    /// world actor is told to recheck storage.
    /// </summary>
    public void SetForSale( bool forSale ) {
        this.forSale = forSale;

        if (forSale) {
            junk = false;
        }

        if (inActor != null) {
            inActor.StorageStatusChanged();
        }
    }
    public bool junk { get; private set; }
    public void SetJunk( bool junk ) {
        this.junk = junk;

        if (junk) {
            forSale = false;
        }

        if (inActor != null) {
            inActor.StorageStatusChanged();
        }
    }

    public SalvageItemCommand salvageCommand { get; private set; }
    /// <summary>
    /// The command is created lazily for the player faction. It clears itself through onDestroy, so
    /// a new one can be issued after it ends.
    /// </summary>
    public Command GetOrIssueSalvageCommand() {
        if (salvageCommand == null) {
            salvageCommand = new SalvageItemCommand(Manager<FactionManager>.Instance.playerFaction, this);

            salvageCommand.onDestroy += ClearSalvageCommand;
        }

        return salvageCommand;
    }
    public void CancelSalvageCommand() {
        if (salvageCommand != null) {
            salvageCommand.Cancel();
        }
    }
    void ClearSalvageCommand( Command command ) {
        salvageCommand = null;
    }

    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public Item(OctSaveInitializer initializer) {
        id = nextId++;
    }

    /// <summary>
    /// Cosmetic-only items skip ItemManager registration, the decay timestamp and the belonging
    /// facet entirely.
    /// </summary>
    public Item(IItemType type) {
        id = nextId++;

        this.type = type;

        if (!type.definition.cosmeticOnly) {
            Manager<ItemManager>.Instance.AddItem(this);

            lastDecayTick = Manager<TimeManager>.Instance.seconds;

            belonging = new ItemBelongingFacet(this, null, 
                Manager<FactionManager>.Instance.playerFaction != null ? Manager<FactionManager>.Instance.playerFaction.belongings : null
            );

            belonging.SetFactionOwnership(type.UseFactionOwnership());
            belonging.onOwnerChanged += OwnerChanged;
        }
    }
    
    /// <summary>
    /// A type change is allowed only within the same itemClass. A null or cross-class type is
    /// ignored, and a world actor's behaviour is rebuilt.
    /// </summary>
    public void ChangeType(IItemType newType) {
        if (newType == null) {
            return;
        }

        if (newType.definition.itemClass != type.definition.itemClass) {
            return;
        }

        type = newType;

        if (inActor != null) {
            Manager<ItemManager>.Instance.RefreshItemBehavior(inActor);
        }
    }

    /// <summary>
    /// A pending salvage is cancelled once the owner is no longer the player faction's belongings.
    /// A world actor then updates its storage state.
    /// </summary>
    public void OwnerChanged() {
        if (salvageCommand != null && belonging.owner != Manager<FactionManager>.Instance.playerFaction.belongings) {
            salvageCommand.Cancel();
        }

        if (inActor == null) {
            return;
        }

        var storageSlot = inActor.storageSlot;
        inActor.UpdateStorageState();
    }

    public virtual bool CanStore() {
        return type.definition.canStore;
    }

    public virtual void Damage( float damage, bool decay = false, bool drops = true ) {
        // No-op by default
    }

    public virtual void InitBehavior( OctBehavior behavior ) {

    }

    public virtual void Equipped() {
        ClearReturnAfter();
    }

    public virtual void Unequipped() {
        UpdateReturnAfter();
    }
    
    /// <summary>
    /// The timestamp and indoors flag are updated before the early returns, so partial and cosmetic
    /// items don't build up elapsed time. Damage per tick is maxDurability × dt ÷ decayAfter: 100
    /// durability with a 10-day timer loses 10 per elapsed day. A zero timer means no decay.
    /// </summary>
    public virtual void TickDecay( float dt, bool indoors ) {
        lastDecayTick = Manager<TimeManager>.Instance.seconds;
        this.indoors = indoors;

        if (partial) {
            return;
        }

        if (type.definition.cosmeticOnly) {
            return;
        }

        // If the item is stored in an inventory, use the item decay timer unless the item does not
        // decay when stored
        if (inInventory != null) {
            if (!type.definition.indoorDecayAfter.IsZero()) {
                Damage(type.definition.maxDurability * (dt / type.definition.indoorDecayAfter.Seconds()), decay: true);
            }
            return;
        }

        // Otherwise, if the item is indoors, use the item decay timer if indoorDecay is enabled
        if (indoors) {
            if (!type.definition.indoorDecayAfter.IsZero()) {
                Damage(type.definition.maxDurability * (dt / type.definition.indoorDecayAfter.Seconds()), decay: true);
            }
        } else {
            // Last fallback: if outdoors, use the item decay timer if outdoorDecay is enabled
            if (!type.definition.outdoorDecayAfter.IsZero()) {
                Damage(type.definition.maxDurability * (dt / type.definition.outdoorDecayAfter.Seconds()), decay: true);
            }
        }
    }

    public virtual void VisitProperties( IActorPropertyVisitor visitor ) {

    }

    public virtual void RainHit() {
        if (!type.definition.cosmeticOnly) {
            Damage(type.definition.rainDropDecay, decay: true);
        }
    }

    public virtual string GetRarityColoredName() {
        return GetName();
    }

    public virtual string GetName() {
        if (partial) {
            return "Partial " + type.GetName();
        }
        return type.GetName();
    }
    
    /*
     * Icons
     */
    public virtual string GetIconText() {
        return "";
    }
    public virtual Color GetIconColor() {
        return Color.white;
    }
    public virtual Color GetIconShadowColor() {
        return Color.clear;
    }
    public virtual string GetIconValueText() {
        return "";
    }
    public virtual Color GetDurabilityColor( Color defaultColor ) {
        return defaultColor;
    }
    public virtual string GetSlotText() {
        if (inInventory != null && equippedInSlot != -1) {
            return ((CharacterInventoryFacet)inInventory).equipmentSlots[equippedInSlot].name;
        }
        return null;
    }
    public virtual string GetIconSlotText() {
        if (inInventory != null && equippedInSlot != -1) {
            return ((CharacterInventoryFacet)inInventory).equipmentSlots[equippedInSlot].abbreviation;
        }
        return null;
    }

    public virtual void VisitContextFunctions( IContextFunctionVisitor visitor ) {
        // No-op by default
    }

    /// <summary>
    /// The item is detached from exactly one container, checked in the order inventory, actor,
    /// projectile. Cosmetic-only items have no belonging or registration to undo.
    /// </summary>
    protected virtual void Destroyed() {
        // Don't put this back in inventory
        if (inInventory != null) {
            inInventory.RemoveItem(this);
            inInventory = null;
        } else if (inActor != null) {
            inActor.Destroy();
            inActor = null;
        }
        else if (inProjectile != null) {
            inProjectile.Destroy();
            inProjectile = null;
        }

        if (!type.definition.cosmeticOnly) {
            if (salvageCommand != null) {
                salvageCommand.Cancel();
            }

            belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General, true);
            belonging.Destroy();
            belonging = null;

            Manager<ItemManager>.Instance.RemoveItem(this);
        }
        destroyed = true;
    }

    /// <summary>
    /// The destroying flag makes repeated or re-entrant calls return at once, so Destroyed runs
    /// only once.
    /// </summary>
    public void Destroy() {
        if (destroying) return;
        destroying = true;
        Destroyed();
    }
}

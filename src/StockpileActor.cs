/*
 * Represents a player stockpile as a set of tiles, each split into four quarter tiles that serve
 * as storage slots, and implements IStorageProvider over them so StockpileManager can route items
 * in. A slot number packs a quarter-tile position into one int, and GetItem, GetSlotPos and the
 * command lookups all decode it back. The first constructor and AddTile bind items already lying
 * on new quarter tiles to slots. Tile removal and destruction unbind them and cancel pending store
 * commands. AddTile and RemoveTile queue the stockpile with StockpileManager for a tile and value
 * refresh.
 */
using System.Collections.Generic;
using UnityEngine;

public class StockpileActor : OutlineActor, IStorageProvider
{
    public BelongingFacet belonging { get; private set; }
    public int indoorTiles { get; private set; }
    public StorageSettings settings { get; private set; }

    public bool snapToSurface { get { return true; } }

    public override string VisibilityCategory { get { return "Stockpiles"; } }

    public override void AddTile(TilePos tile)
    {
        base.AddTile(tile);

        // Each tile has quarter tiles 0–3; an item already resting on one is bound to the slot
        // encoded from that quarter tile and re-evaluates its storage state.
        for (var i = 0; i < 4; i++) {
            var qtrTile = new QtrTilePos(tile, i);
            var item = Manager<ItemManager>.Instance.GetActorStoredAt(qtrTile);
            if (item != null) {
                item.SetStorageSlot(new StorageSlot(this, QtrToSlot(qtrTile)));
                item.UpdateStorageState();
            }
        }

        // Queues this stockpile so the manager's next Tick recounts indoor tiles and refreshes its
        // behavior.
        Manager<StockpileManager>.Instance.MarkDirty(this);
    }

    public override void RemoveTile(TilePos tile)
    {
        base.RemoveTile(tile);

        for (var i = 0; i < 4; i++) {
            var qtrTile = new QtrTilePos(tile, i);

            var item = Manager<ItemManager>.Instance.GetActorStoredAt(qtrTile);
            if (item != null) {
                // Items left on a removed quarter tile lose their slot and any command aimed at it
                // is cancelled, so nothing stays bound to ground outside the stockpile.
                item.SetStorageSlot(StorageSlot.None);
                item.UpdateStorageState();
            }

            StoreItemCommand storeItemCommand;
            if (storeItemCommands.TryGetValue(qtrTile, out storeItemCommand)) {
                storeItemCommand.Cancel();
            }
        }

        // A destroyed stockpile is not queued again; Destroyed already takes it off the manager's
        // dirty list.
        if (!destroyed) {
            Manager<StockpileManager>.Instance.MarkDirty(this);
        }
    }

    /// <summary>
    /// Runs when the settings change and, through the handlers hooked in the constructor, when the
    /// belonging's owner or parent changes. Faction ownership follows whether the settings have any
    /// rules, then every bound item re-evaluates its storage state.
    /// </summary>
    public void SettingsChanged()
    {
        if (belonging != null) {
            belonging.SetFactionOwnership(settings.HasRules());
        }

        // Skipped while the stockpile is being destroyed. Only a command's first target is checked
        // here; the manager's per-slot pass prunes other disallowed targets later.
        if (!destroying) {
            foreach (var tile in tileIndex) {
                for (var i = 0; i < 4; i++) {
                    var qtrTile = new QtrTilePos(tile, i);

                    var item = Manager<ItemManager>.Instance.GetActorStoredAt(qtrTile);
                    if (item != null) {
                        item.UpdateStorageState();
                    }

                    StoreItemCommand storeItemCommand;
                    if (storeItemCommands.TryGetValue(qtrTile, out storeItemCommand)) {
                        if (storeItemCommand.targetItems.Count > 0 && !settings.ItemIsAllowed(storeItemCommand.targetItems[0].item)) {
                            storeItemCommand.Cancel();
                        }
                    }
                }
            }
        }
    }

    public Actor actor { get { return this; } }

    public override IOutlineManager Manager { get { return global::Manager<StockpileManager>.Instance; } }

    /// <summary>
    /// Keyed by quarter tile, not by slot number; callers pass slots, which are decoded with
    /// SlotToQtr before each lookup.
    /// </summary>
    private Dictionary<QtrTilePos, StoreItemCommand> storeItemCommands = new Dictionary<QtrTilePos, StoreItemCommand>();

    public StockpileActor(TilePos tile)
        : base(tile)
    {
        // The belonging facet starts under the player faction's belongings, and its owner and
        // parent events call SettingsChanged so ownership and bound items are rechecked.
        this.belonging = new StockpileBelongingFacet(this, Manager<FactionManager>.Instance.playerFaction.belongings);
        this.belonging.onOwnerChanged += SettingsChanged;
        this.belonging.onParentChanged += SettingsChanged;

        this.settings = new StorageSettings(this);

        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Stockpiles.Placed");

        // Binds items already lying on the starting tile, as AddTile does for tiles added later.
        for (var i = 0; i < 4; i++) {
            var qtrTile = new QtrTilePos(tilePos, i);

            var item = Manager<ItemManager>.Instance.GetActorStoredAt(qtrTile);
            if (item != null) {
                item.SetStorageSlot(new StorageSlot(this, QtrToSlot(qtrTile)));
                item.UpdateStorageState();
            }
        }

        var foliage = Manager<FoliageManager>.Instance.FoliageAt(tilePos);
        if (foliage != null) {
            foliage.GetOrIssueCutCommand();
        }
    }

    public StockpileActor(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    protected override void Destroyed()
    {
        foreach (var tile in tileIndex) {
            for (var i = 0; i < 4; i++) {
                var qtrTile = new QtrTilePos(tile, i);

                // During a game reset items keep their slots, but pending commands are still
                // cancelled.
                if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting) {
                    var item = Manager<ItemManager>.Instance.GetActorStoredAt(qtrTile);
                    if (item != null) {
                        item.SetStorageSlot(StorageSlot.None);
                        item.UpdateStorageState();
                    }
                }

                StoreItemCommand storeItemCommand;
                if (storeItemCommands.TryGetValue(qtrTile, out storeItemCommand)) {
                    storeItemCommand.Cancel();
                }
            }
        }

        // The owner is cleared before the facet is destroyed, and the field is nulled so
        // SettingsChanged skips its ownership step afterwards.
        if (belonging != null) {
            belonging.SetOwner(null, BelongingFacet.OwnerChangeReason.General, false);
            belonging.Destroy();
            belonging = null;
        }

        // Also drops this stockpile from the manager's dirty list.
        Manager<StockpileManager>.Instance.RemoveOutlineActor(this);

        base.Destroyed();
    }

    /// <summary>
    /// Called from the manager's Tick for each dirty stockpile: counts tiles whose room reports
    /// indoors, with tiles outside any room counted as outdoor, then asks the belonging to
    /// recompute its value, so belonging must be non-null here.
    /// </summary>
    public void UpdateTiles()
    {
        indoorTiles = 0;

        foreach (var tile in tileIndex) {
            var tileRoomManager = Manager<RoomManager>.Instance.GetRoomAt(tile);
            if (tileRoomManager != null) {
                if (tileRoomManager.indoors) {
                    indoorTiles++;
                }
            }
        }

        belonging.UpdateValue();
    }

    public override string GetName()
    {
        return "Stockpile";
    }

    /// <summary>
    /// Returns true without recording anything; which item occupies a slot is read from ItemManager
    /// by position in GetItem.
    /// </summary>
    public bool SetItem(int slot, ItemActor item)
    {
        return true;
    }

    public ItemActor GetItem(int slot)
    {
        return Manager<ItemManager>.Instance.GetActorStoredAt(SlotToQtr(slot));
    }

    /// <summary>
    /// Reverses QtrToSlot: the low 12 bits and bits 12–23 each lose their 2048 bias and the top 8
    /// bits lose 128. The arithmetic shift fills the top with sign bits, and the 0xff mask removes
    /// them.
    /// </summary>
    public static QtrTilePos SlotToQtr(int slot)
    {
        var z = (slot & 0xfff) - 2048;
        var y = ((slot >> 24) & 0xff) - 128;
        var x = ((slot >> 12) & 0xfff) - 2048;
        return new QtrTilePos(z, y, x);
    }

    /// <summary>
    /// Packs qx+2048 into bits 0–11, qz+2048 into bits 12–23 and y+128 into bits 24–31, so qx and
    /// qz must lie in -2048..2047 and y in -128..127 to decode unchanged. With all three zero, 128
    /// &lt;&lt; 24 sets the sign bit: 2048 + 8388608 + int.MinValue gives -2139092992, and
    /// SlotToQtr still recovers 0, 0, 0.
    /// </summary>
    public static int QtrToSlot(QtrTilePos qtr)
    {
        var z = qtr.qx + 2048;
        var y = qtr.y + 128;
        var x = qtr.qz + 2048;
        return z | (y << 24) | (x << 12);
    }

    /// <summary>
    /// Height comes from the pathing floor under the quarter tile, queried with items as blockers;
    /// ConsiderSlot also uses this position to find items dropping into the slot.
    /// </summary>
    public Vector3 GetSlotPos(int slot)
    {
        var tile = ((Vector3)SlotToQtr(slot));
        BlockingResult result;
        tile.y = Manager<PathingManager>.Instance.GetFloorAt(null, tile, out result, BlockingQuery.Items);
        return tile;
    }

    /// <summary>
    /// Stockpile slots impose no rotation.
    /// </summary>
    public Rotator? GetSlotRot(int slot)
    {
        return null;
    }

    /// <summary>
    /// Keeps the first command registered for a quarter tile; a later one for the same slot is
    /// ignored.
    /// </summary>
    public void SetStoreItemCommand(int slot, StoreItemCommand command)
    {
        StoreItemCommand sic;
        if (!storeItemCommands.TryGetValue(SlotToQtr(slot), out sic)) {
            storeItemCommands[SlotToQtr(slot)] = command;
        }
    }

    /// <summary>
    /// Removes the entry only if it still holds this command, so a stale command cannot remove
    /// another command's registration.
    /// </summary>
    public void RemoveStoreItemCommand(StoreItemCommand command)
    {
        StoreItemCommand sic;
        if (storeItemCommands.TryGetValue(SlotToQtr(command.targetSlot.slot), out sic)) {
            if (sic == command) {
                storeItemCommands.Remove(SlotToQtr(command.targetSlot.slot));
            }
        }
    }

    public StoreItemCommand GetStoreItemCommand(int slot)
    {
        StoreItemCommand command;
        if (storeItemCommands.TryGetValue(SlotToQtr(slot), out command)) {
            return command;
        }
        return null;
    }

    public void VisitStoreItemCommands(StoreItemCommandVisitor visitor)
    {
        foreach (var kvp in storeItemCommands) {
            visitor(kvp.Value);
        }
    }

    /// <summary>
    /// Only other stockpiles can join the selection, and only when
    /// StorageSettings.CanAddToSelection accepts the pair of settings.
    /// </summary>
    public override bool CanAddToSelection(Actor selected)
    {
        if (!base.CanAddToSelection(selected)) {
            return false;
        }

        var selectedStockpileActor = selected as StockpileActor;
        if (selectedStockpileActor != null) {
            if (!settings.CanAddToSelection(selectedStockpileActor.settings)) {
                return false;
            }
        } else {
            return false;
        }

        return true;
    }

    public override bool UseCustomPropertiesWindow()
    {
        return true;
    }

    private void AddStockpiles()
    {
        Manager<ToolsManager>.Instance.ActivateKey("Oct.Tools.Stockpiles.Add");
    }

    private void RemoveStockpiles()
    {
        Manager<ToolsManager>.Instance.ActivateKey("Oct.Tools.Stockpiles.Remove");
    }

    /// <summary>
    /// Walks the selection from the end, which stays correct if destroying an actor removes it from
    /// that list.
    /// </summary>
    private void DestroyStockpiles()
    {
        for (int i = Manager<SelectionManager>.Instance.selected.Count - 1; i >= 0; i--) {
            var stockpileBehavior = Manager<SelectionManager>.Instance.selected[i] as StockpileBehavior;
            if (stockpileBehavior != null) {
                stockpileBehavior.actor.Destroy();
            }
        }
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        // Copy is bound to this stockpile's settings, while Paste calls a static that takes no
        // reference to this instance.
        visitor.VisitSharedIconButtonProperty("Copy Settings", StorageUIAssets.Instance.copy, settings.Copy, true);
        visitor.VisitSharedIconButtonProperty("Paste Settings", StorageUIAssets.Instance.paste, StorageSettings.PasteAll, true);

        visitor.VisitSharedIconButtonProperty("Add", OutlineUIAssets.Instance.add, AddStockpiles, true);
        visitor.VisitSharedIconButtonProperty("Remove", OutlineUIAssets.Instance.remove, RemoveStockpiles, true);
        visitor.VisitSharedIconButtonProperty("Destroy", OutlineUIAssets.Instance.destroy, DestroyStockpiles, true);
    }

    public override UIWindowBehavior ShowCustomPropertiesWindow(UIElementBaseBehavior parent)
    {
        var window = Manager<UIManager>.Instance.AddWindow(parent);
        window.InstanceContents<UIStorageSettingsWindowContents>();
        return window;
    }
}

/*
 * Keeps the registries for the item system: item instances, their world actors and behaviors, item
 * types, categories, recipes, rarities and buff definitions, plus a short-lived log of items
 * gained and lost. At initialization it prepares each type's prefab and renders an icon for each
 * ItemType. It then links types and recipes to categories and builds a flat, sorted type
 * hierarchy. Actors are indexed by QtrTilePos in a dictionary that is not saved, so PostLoad
 * rebuilds it from each actor's storage state. The drop helpers create actors, decide whether they
 * are ignored, build their visuals through RefreshItemBehavior and write log entries. Tick expires
 * old log entries, ticks actors, rebuilds the hierarchy when it is flagged, and spawns debug items
 * on click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Each lifecycle override here (BeginInitialization, ResetGame, NewGame, Tick, LevelChanged,
/// PostLoad, FloorShifted) calls its base version. ResetGame calls it last; the others call it
/// first.
/// </summary>
public class ItemManager : Manager<ItemManager> {
    /// <summary>
    /// Plain append with no duplicate check, so adding the same item twice lists it twice.
    /// </summary>
    public void AddItem(Item item) {
        items.Add(item);
    }

    /// <summary>
    /// List.Remove drops only the first matching entry and does nothing when the item is absent.
    /// </summary>
    public void RemoveItem(Item item) {
        items.Remove(item);
    }

    public void AddBehavior(ItemBehavior behavior) {
        behaviors.Add(behavior);
    }

    public void RemoveBehavior(ItemBehavior behavior) {
        behaviors.Remove(behavior);
    }

    /// <summary>
    /// Master list of live items. ResetGame and PostLoad walk it from the end when destroying
    /// entries, so the loop stays valid if Destroy shrinks the list.
    /// </summary>
    public List<Item> items { get; private set; } = new List<Item>();
    public List<ItemBehavior> behaviors { get; private set; } = new List<ItemBehavior>();
    public const bool ItemsDecay = true;

    /// <summary>
    /// Merged add/remove records shown in the item list. Tick prunes entries whose notify flag is
    /// off once they are older than LogDisplayLength seconds.
    /// </summary>
    public List<ItemLogEntry> logEntries { get; private set; } = new List<ItemLogEntry>();
    /// <summary>
    /// Also used when merging log entries: Append is told to flag an entry when fewer than 5 of
    /// these seconds remain before it would expire.
    /// </summary>
    public const float LogDisplayLength = 120f;

    /// <summary>
    /// UI counter that Tick sets each frame to the number of log entries that still notify.
    /// </summary>
    private UIUpdatesBehavior logUpdates;

    /// <summary>
    /// Index from QtrTilePos to the actors there. It is excluded from saves, so PostLoad rebuilds
    /// it from each actor's storageState. RemoveActorAt deletes a key when its list empties, so any
    /// key present maps to at least one actor.
    /// </summary>
    [OctSaveIgnoreField]
    private Dictionary<QtrTilePos, List<ItemActor>> qtrTileActors = new Dictionary<QtrTilePos, List<ItemActor>>();
    /// <summary>
    /// Every world actor. Tick updates them from the end, and the search helpers below scan this
    /// list linearly.
    /// </summary>
    public List<ItemActor> actors { get; private set; } = new List<ItemActor>();
    [field: OctSaveIgnoreField]
    public List<ItemRecipe> recipes { get; private set; } = new List<ItemRecipe>();

    /// <summary>
    /// Holds both loaded definitions and generated types. It is excluded from saves, so PostLoad
    /// re-adds the generated ones from generatedTypes.
    /// </summary>
    [field: OctSaveIgnoreField]
    public List<IItemType> types { get; private set; } = new List<IItemType>();

    /// <summary>
    /// Unlike types this list is saved. It is the only record from which PostLoad can restore
    /// generated types into types.
    /// </summary>
    public List<GeneratedItemType> generatedTypes { get; private set; } = new List<GeneratedItemType>();

    [field: OctSaveIgnoreField]
    public List<ItemCategory> categories { get; private set; } = new List<ItemCategory>();
    [field: OctSaveIgnoreField]
    public List<InstancedItemBuffDefinition> buffTypes { get; private set; } = new List<InstancedItemBuffDefinition>();
    [field: OctSaveIgnoreField]
    public List<ItemRarity> rarities { get; private set; } = new List<ItemRarity>();

    /// <summary>
    /// Creates the list lazily and skips an actor that is already present, so calling this twice
    /// for the same tile is harmless.
    /// </summary>
    public void AddActorAt(QtrTilePos qtrTile, ItemActor actor) {
        List<ItemActor> curActors;
        if (!qtrTileActors.TryGetValue(qtrTile, out curActors)) {
            curActors = new List<ItemActor>();
            qtrTileActors[qtrTile] = curActors;
        }
        if (!curActors.Contains(actor)) {
            curActors.Add(actor);
        }
    }
    /// <summary>
    /// Removing the last actor removes the key as well, so GetActorsAt returns null, not an empty
    /// list, for a vacated tile.
    /// </summary>
    public void RemoveActorAt(QtrTilePos qtrTile, ItemActor actor) {
        List<ItemActor> curActors;
        if (qtrTileActors.TryGetValue(qtrTile, out curActors)) {
            curActors.Remove(actor);
            if (curActors.Count == 0) {
                qtrTileActors.Remove(qtrTile);
            }
        }
    }
    /// <summary>
    /// Returns the earliest-added actor still on that tile: the loop returns on its first element.
    /// Returns null when the tile has no entry.
    /// </summary>
    public ItemActor GetActorStoredAt(QtrTilePos qtrTile) {
        List<ItemActor> curActors;
        if (qtrTileActors.TryGetValue(qtrTile, out curActors)) {
            foreach (var item in curActors) {
                return item;
            }
        }
        return null;
    }
    /// <summary>
    /// Returns the index's own list, not a copy. Callers that drop actors while iterating should
    /// walk it backwards, as RedropItems does.
    /// </summary>
    public List<ItemActor> GetActorsAt(QtrTilePos qtrTile) {
        List<ItemActor> curActors;
        if (qtrTileActors.TryGetValue(qtrTile, out curActors)) {
            return curActors;
        }
        return null;
    }
    public void AddActor(ItemActor actor) {
        actors.Add(actor);
    }
    public void RemoveActor(ItemActor actor) {
        actors.Remove(actor);
    }

    public void AddRecipe(ItemRecipe recipe) {
        recipes.Add(recipe);
    }

    public void AddType(IItemType type) {
        types.Add(type);
    }

    /// <summary>
    /// Registers the type in four places: generatedTypes, types, its definition's generatedTypes,
    /// and its category when one is set. ResetGame undoes the same four steps. The hierarchy is
    /// only flagged here and is rebuilt on the next Tick.
    /// </summary>
    public void AddGeneratedType(GeneratedItemType type) {
        generatedTypes.Add(type);
        types.Add(type);
        type.definition.generatedTypes.Add(type);
        if (type.definition.category != null) {
            type.definition.category.AddType(type);
        }
        typeHierarchyDirty = true;
    }

    public void AddCategory(ItemCategory category) {
        categories.Add(category);
    }

    /// <summary>
    /// Linear search that returns the first category with this name, or null. Lookups match exactly
    /// and are case-sensitive.
    /// </summary>
    public ItemCategory GetCategory(string name) {
        foreach (var category in categories) {
            if (category.name == name) {
                return category;
            }
        }
        return null;
    }

    /// <summary>
    /// Same linear first-match search as GetCategory, but keyed on id.
    /// </summary>
    public ItemCategory GetCategoryById(string id) {
        foreach (var category in categories) {
            if (category.id == id) {
                return category;
            }
        }
        return null;
    }

    public void AddBuffType(InstancedItemBuffDefinition buffType) {
        buffTypes.Add(buffType);
    }

    public void AddRarity(ItemRarity rarity) {
        rarities.Add(rarity);
    }

    /// <summary>
    /// First rarity with a matching name, or null when none matches.
    /// </summary>
    public ItemRarity GetRarity(string name) {
        foreach (var rarity in rarities) {
            if (rarity.name == name) {
                return rarity;
            }
        }
        return null;
    }

    /// <summary>
    /// Name templates grouped by how many buffs they suit. NameItem draws only from groups whose
    /// buffs count equals the number of usable buffs on the item.
    /// </summary>
    [field: OctSaveIgnoreField]
    public List<BuffedItemNames> buffedItemNames { get; private set; }

    /// <summary>
    /// Sets the global _StitchTex shader texture at construction, so ManagerBehavior.Instance must
    /// already exist when this manager is created.
    /// </summary>
    public ItemManager() {
        Shader.SetGlobalTexture("_StitchTex", ManagerBehavior.Instance.StitchTexture);
    }

    public override void BeginInitialization() {
        base.BeginInitialization();

        this.logUpdates = Manager<UIManager>.Instance.AddUpdates("Oct.UI.Lists.Items");

        // Instantiates an entry from ManagerBehavior's prefab list and keeps it inactive. Only the
        // reference is stored here.
        this.iconCam = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[20]);
        this.iconCam.SetActive(false);

        // For each type, prepares its prefab first. Instanced types then get their sub-object
        // visibility and colours set, and every material of a bit's secondary substances is
        // stamped with that substance's colour index.
        for (int t = this.types.Count - 1; t >= 0; --t) {
            IItemType type = this.types[t];

            this.SetupItemPrefab(type.definition);

            if (type.definition is InstancedItemType) {
                var definition = type.definition as InstancedItemType;
                foreach (var subobject in definition.prefabSubObjects) {
                    var found = type.definition.prefab.transform.FindInChildren(subobject.name);
                    if (found != null) {
                        found.gameObject.SetActive(subobject.visible);

                        // Color.clear means "leave the material's colour alone". Any other colour
                        // is written into the sharedMaterial, which changes every renderer that
                        // shares that material.
                        if (subobject.color != Color.clear) {
                            found.GetComponent<Renderer>().sharedMaterial.color = subobject.color;
                        }
                    }
                }
                foreach (var bitSlot in definition.bitSlots) {
                    foreach (var bit in bitSlot.bits) {
                        // Indices start at 2 because RefreshItemBehavior fills _InstanceColor0 and
                        // _InstanceColor1 with a bit's primary and secondary colours, then writes
                        // _InstanceColor{i+2} for the i-th secondary substance. For example, the
                        // first secondary substance's materials all get 2 and the second's get 3.
                        // GenerateIcon reads the same _InstanceColor integer.
                        int i = 2;
                        foreach (var secondary in bit.secondarySubstances) {
                            foreach (var mat in secondary.materials) {
                                var trueMat = bit.prefab.GetInstancedMaterial(mat);
                                if (trueMat != null) {
                                    trueMat.SetInt("_InstanceColor", i);
                                }
                            }
                            ++i;
                        }
                    }
                }
            }
        }
        GC.Collect();

        // Only entries that are ItemType get an icon. Any other IItemType in the list keeps a null
        // iconTexture.
        foreach (IItemType itemType in types) {
            ItemType type = itemType as ItemType;
            if (type != null) {
                type.iconTexture = this.GenerateIcon(type);
            }
        }

        UIWindowBehavior window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.upperRight);
        this.foodRemaining = window.InstanceContents<UIFoodRemainingWindowContents>();

        // The gate's boolean drives the food-remaining window's active state directly.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.FoodForecast", (value) => {
            this.foodRemaining.window.SetActive(value);
        });
        
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.ItemLog");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Salvage");

        Manager<PropManager>.Instance.AddVisibileCategory("Locked Recipes", false);
        // Toggling the "Item Stats" category calls StatsVisibilityChanged, which asks every
        // behavior to refresh its UI.
        Manager<PropManager>.Instance.AddVisibileCategory("Item Stats", false, StatsVisibilityChanged);

        foreach (var itemType in this.types) {
            if (itemType.definition.category != null) {
                itemType.definition.category.AddType(itemType);
            }
        }
        // Each child is appended to its parent's children, and the parent's list is re-sorted by
        // name after every append, so it ends up alphabetical whatever order categories were
        // registered in.
        foreach (var category in this.categories) {
            if (category.parent != null) {
                category.parent.children.Add(category);
                category.parent.children.Sort(delegate (ItemCategory a, ItemCategory b) {
                    return a.name.CompareTo(b.name);
                });
            }
        }
        // Sorting the full list by name fixes the order of root categories in RebuildTypeHierarchy
        // and in the debug tool tree.
        this.categories.Sort(delegate (ItemCategory a, ItemCategory b) {
            return a.name.CompareTo(b.name);
        });

        // Builds the debug tool tree. For the given category it adds a child entry for each
        // sub-category and recurses into it. It then adds one entry per ItemType filed directly
        // under that category, skipping noBehavior and cosmeticOnly types. Activating an entry
        // selects that type for click-spawning in Tick; deactivating it clears the selection. When
        // started with null, types that have no category appear at the root.
        void AddDebugItemCategoryTools(ItemCategory category, TabToolEntry parent) {
            foreach (var child in this.categories) {
                if (child.parent == category) {
                    TabToolEntry tool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, parent, null, child.name);
                    AddDebugItemCategoryTools(child, tool);
                }
            }
            foreach (var itemType in this.types) {
                ItemType type = itemType as ItemType;
                if (type != null && type.category == category) {
                    if (type.noBehavior ||
                        type.cosmeticOnly) {
                        continue;
                    }
                    TabToolEntry tool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, parent, type.iconTexture, itemType.GetName());
                    tool.AddActivatedCallback(delegate () {
                        this.SelectDebugItemType(type);
                    });
                    tool.AddDeactivatedCallback(delegate () {
                        this.SelectDebugItemType(null);
                    });
                }
            }
        }

        // Runs after the children lists are sorted, so the hierarchy follows alphabetical category
        // order.
        this.RebuildTypeHierarchy();

        // Recipes without a type are skipped. The rest are added to their type's recipes list,
        // with no check for duplicates.
        foreach (var recipe in this.recipes) {
            if (recipe.type != null) {
                recipe.type.recipes.Add(recipe);
            }
        }
        // Budgets count a pawn's coins by this type.
        this.coinsType = this.GetItemType("Coins");
        this.foodTool = new TabTool(this.foodAndDrinkIcon, "Food", "Oct.Flow.FoodList", false, -650);
        this.foodTool.AddActivatedCallback(this.ShowFoodList);
        this.foodTool.AddDeactivatedCallback(this.HideFoodList);

        // The root "Items" entry under the debug tools. Passing null as the category starts the
        // recursion at the top-level categories.
        var itemsDurability = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Items");
        AddDebugItemCategoryTools(null, itemsDurability);
    }

    public GameObject iconCam {
        get; private set;
    }
    
    /// <summary>
    /// Destroys every item, then removes each generated type from all four registrations made by
    /// AddGeneratedType. It rebuilds the hierarchy, resets each ItemType, clears the log, and calls
    /// the base reset last.
    /// </summary>
    public override void ResetGame() {
        for (int i = this.items.Count - 1; i >= 0; --i) {
            this.items[i].Destroy();
        }

        // Walks backwards and removes by value, so indices still to be visited are unaffected by
        // each removal.
        for (int i = this.generatedTypes.Count - 1; i >= 0; --i) {
            GeneratedItemType type = this.generatedTypes[i];
            this.generatedTypes.Remove(type);
            this.types.Remove(type);
            type.definition.generatedTypes.Remove(type);
            if (type.definition.category != null) {
                type.definition.category.RemoveType(type);
            }
        }
        RebuildTypeHierarchy();

        for (int i = 0; i < this.types.Count; ++i) {
            ItemType itemType = this.types[i] as ItemType;
            if (itemType != null) {
                itemType.ResetGame();
            }
        }
        this.logEntries.Clear();
        base.ResetGame();
    }

    /// <summary>
    /// Calls the base first, then NewGame on every entry of types that is an ItemType.
    /// </summary>
    public override void NewGame() {
        base.NewGame();
        for (int i = 0; i < this.types.Count; ++i) {
            ItemType itemType = this.types[i] as ItemType;
            if (itemType != null) {
                itemType.NewGame();
            }
        }
    }

    public void StatsVisibilityChanged() {
        for (int i = 0; i < this.behaviors.Count; ++i) {
            var behavior = this.behaviors[i];
            behavior.RefreshUI();
        }
    }

    /// <summary>
    /// Sets the global _RarityDisplay shader float to 1 when the "Item Rarity" prop category is
    /// visible, otherwise 0.
    /// </summary>
    public void RarityVisibilityChanged() {
        Shader.SetGlobalFloat("_RarityDisplay", Manager<PropManager>.Instance.IsVisible("Item Rarity") ? 1 : 0);
    }

    /// <summary>
    /// A null reason means "do not log". Otherwise the item is routed by its runtime class. Stacked
    /// items log their stackedType and current instance count; other Item subclasses are ignored.
    /// The owner is read from item.belonging.owner.
    /// </summary>
    public void ItemRemoved(string reason, Item item) {
        if (reason == null) {
            return;
        }
        if (item is InstancedItem) {
            this.ItemRemoved(reason, item as InstancedItem, ((InstancedItem)item).belonging.owner);
        }
        else if (item is StackedItem) {
            this.ItemRemoved(reason, ((StackedItem)item).stackedType, ((StackedItem)item).instances.Count, ((StackedItem)item).belonging.owner);
        }
    }
    /// <summary>
    /// Logs only when the owner belongs to the player faction. An existing ItemRemovedLogEntry with
    /// the same reason, owning character and type absorbs the quantity through Append; otherwise a
    /// new entry is added and the list window is refreshed.
    /// </summary>
    public void ItemRemoved(string reason, IItemType type, int quantity, BelongingsFacet owner = null) {
        if (reason == null) {
            return;
        }

        if (owner != null && Manager<FactionManager>.Instance.IsPlayerFaction(owner.Faction())) {
            // A null result is allowed. Such removals then merge only with entries whose owner is
            // also null.
            var owningActor = owner.actor as Character;
            for (int i = 0; i < this.logEntries.Count; ++i) {
                var existingLog = this.logEntries[i] as ItemRemovedLogEntry;
                if (existingLog != null) {
                    var itemCountLog = existingLog;

                    if (itemCountLog.reason == reason &&
                        itemCountLog.owner == owningActor && itemCountLog.type == type) {
                        // The second Append argument is true when the matching entry sits past
                        // index 11, or when it has under 5 seconds left. For example, timestamp
                        // 100 at current time 216 gives 100 + 120 − 216 = 4, which is under 5, so
                        // it is true.
                        itemCountLog.Append(quantity, (i > 11 || (float)(existingLog.timestamp + LogDisplayLength - Manager<TimeManager>.Instance.seconds) < 5.0f));
                        return;
                    }
                }
            }
            // The break sound plays only when a new entry is created, at volume 0.25. Merged
            // removals returned above, and the instanced overload plays the sound at its default
            // volume.
            if (reason == "decayed") {
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("ItemBreak"), 0.25f);
            }
            this.logEntries.Add(new ItemRemovedLogEntry(reason, type, quantity, owningActor));

            // The items list window resets its log view only if it is open and showing item
            // contents. ResetLogIfNotHovering decides whether a reset happens.
            var listWindow = Manager<ListsManager>.Instance.listWindow;
            if (listWindow != null) {
                UIItemsListWindowContents items = listWindow.contents as UIItemsListWindowContents;
                if (items != null) {
                    items.ResetLogIfNotHovering();
                }
            }
        }
    }
    /// <summary>
    /// The instanced overload never merges. Each removed player-owned item gets its own entry,
    /// attributed to the owner's actor as a Character (null if it is not one).
    /// </summary>
    public void ItemRemoved(string reason, InstancedItem item, BelongingsFacet owner = null) {
        if (reason == null) {
            return;
        }

        if (owner != null && Manager<FactionManager>.Instance.IsPlayerFaction(owner.Faction())) {
            if (reason == "decayed") {
                Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("ItemBreak"));
            }
            this.logEntries.Add(new ItemRemovedLogEntry(reason, item, owner.actor as Character));

            var listWindow = Manager<ListsManager>.Instance.listWindow;
            if (listWindow != null) {
                UIItemsListWindowContents items = listWindow.contents as UIItemsListWindowContents;
                if (items != null) {
                    items.ResetLogIfNotHovering();
                }
            }
        }
    }
    /// <summary>
    /// Stacked items log their type and current instance count. Items that are neither instanced
    /// nor stacked are not logged.
    /// </summary>
    public void ItemAdded(string reason, Item item) {
        if (item is InstancedItem) {
            this.ItemAdded(reason, item as InstancedItem);
        }
        else if (item is StackedItem) {
            this.ItemAdded(reason, ((StackedItem)item).type, ((StackedItem)item).instances.Count);
        }
    }
    /// <summary>
    /// Additions are not filtered by faction or owner. Any earlier ItemAddedLogEntry with the same
    /// reason and type absorbs the quantity, using the same flag rule as the removal log.
    /// </summary>
    public void ItemAdded(string reason, IItemType type, int quantity) {
        if (reason == null) {
            return;
        }
        for (int i = 0; i < this.logEntries.Count; ++i) {
            var existingLog = this.logEntries[i] as ItemAddedLogEntry;
            if (existingLog != null) {
                var itemCountLog = existingLog;

                if (itemCountLog.reason == reason &&
                    itemCountLog.type == type) {
                    itemCountLog.Append(quantity, (i > 11 || (float)(itemCountLog.timestamp + LogDisplayLength - Manager<TimeManager>.Instance.seconds) < 5.0f));
                    return;
                }
            }
        }
        this.logEntries.Add(new ItemAddedLogEntry(reason, type, quantity));

        var listWindow = Manager<ListsManager>.Instance.listWindow;
        if (listWindow != null) {
            UIItemsListWindowContents items = listWindow.contents as UIItemsListWindowContents;
            if (items != null) {
                items.ResetLogIfNotHovering();
            }
        }
    }
    /// <summary>
    /// Like the instanced removal overload, this always appends a separate entry and never merges.
    /// </summary>
    public void ItemAdded(string reason, InstancedItem item) {
        if (reason == null) {
            return;
        }
        this.logEntries.Add(new ItemAddedLogEntry(reason, item));

        var listWindow = Manager<ListsManager>.Instance.listWindow;
        if (listWindow != null) {
            UIItemsListWindowContents items = listWindow.contents as UIItemsListWindowContents;
            if (items != null) {
                items.ResetLogIfNotHovering();
            }
        }
    }

    /// <summary>
    /// Set by AddGeneratedType and cleared by Tick, which then rebuilds once. Several generated
    /// types added in one frame therefore cost a single rebuild.
    /// </summary>
    [OctSaveIgnoreField]
    private bool typeHierarchyDirty;

    /// <summary>
    /// Mixed list of ItemCategory and IItemType objects in display order, so readers must type-test
    /// each entry.
    /// </summary>
    [field: OctSaveIgnoreField]
    public List<object> typeHierarchy { get; private set; } = new List<object>();

    public override void Tick(float dt) {
        base.Tick(dt);

        if (this.typeHierarchyDirty) {
            this.typeHierarchyDirty = false;
            this.RebuildTypeHierarchy();
        }

        // Walking from the end keeps the loop valid if an actor's Tick removes it from the list.
        for (int i = this.actors.Count - 1; i >= 0; --i) {
            this.actors[i].Tick(dt);
        }

        // Entries that still notify are counted and never expire here. The others are removed once
        // the current time passes timestamp + LogDisplayLength; for example, an entry stamped at
        // 30 goes after 150 seconds.
        int num = 0;
        for (int i = this.logEntries.Count - 1; i >= 0; --i) {
            if (this.logEntries[i].notify) {
                num++;
            }
            else if (Manager<TimeManager>.Instance.seconds > this.logEntries[i].timestamp + LogDisplayLength) {
                this.logEntries.RemoveAt(i);
            }
        }
        this.logUpdates.SetCount(num);

        // iterate all behaviors
        Vector3 cameraPosition = CameraController.Instance.transform.parent.position;

        for (int i = this.behaviors.Count - 1; i >= 0; --i) {
            var behavior = this.behaviors[i];

            // A behavior shows its in-world UI only when it is closer than 10 units to that point.
            behavior.SetInWorldUI((behavior.transform.position - cameraPosition).magnitude < 10.0f);
        }

        // Debug spawning needs a selected type, a left-click press this frame that is not over UI,
        // and a hit on a ground tile. Spawned items are logged as "cheated".
        if (debugItemType != null && !EventSystem.current.IsPointerOverGameObject() && Input.GetMouseButtonDown(0)) {
            TilePos tile = TilePos.Invalid;
            Vector3 point = Vector3.zero;

            if (Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref tile, ref point, null, false, false)) {
                InstancedItemType instTypeDef = debugItemType as InstancedItemType;
                if (instTypeDef != null) {
                    // Squaring a uniform value biases quality low: a roll of 0.5 gives quality
                    // 0.25.
                    DropItem(point, instTypeDef, Mathf.Pow(UnityEngine.Random.value, 2f), Ignored.No, Log.Added, "cheated");
                }
                else {
                    StackedItemType stackTypeDef = debugItemType as StackedItemType;
                    if (stackTypeDef != null) {
                        // Random.Range with int arguments excludes its maximum, so the + 1 allows
                        // counts from 1 up to stackLimit inclusive. Quality is fixed at 1.
                        DropStack(point, stackTypeDef, UnityEngine.Random.Range(1,stackTypeDef.stackLimit+1), 1, Ignored.No, Log.Added, "cheated");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-runs RefreshItemBehavior on every actor, which also reapplies layer hidden or shown state
    /// for each tile.
    /// </summary>
    public override void LevelChanged() {
        base.LevelChanged();
        this.RefreshVisible();
    }

    /// <summary>
    /// Restores generated types into types, rebuilds the hierarchy, and destroys items whose type
    /// did not resolve. It then re-indexes actors by QtrTilePos, which is not saved, and rebuilds
    /// every actor's visuals.
    /// </summary>
    public override void PostLoad() {
        base.PostLoad();

        foreach (var type in this.generatedTypes) {
            type.PostLoad();
            this.types.Add(type);
        }

        this.RebuildTypeHierarchy();

        for (int i = this.items.Count - 1; i >= 0; --i) {
            if (this.items[i].type == null) {
                this.items[i].Destroy();
            }
        }

        // Stored, Misplaced and Loose actors are indexed at their own qtrTile, and Dropping actors
        // at their drop target. Actors in any other state stay out of the index.
        foreach (ItemActor item in this.actors) {
            switch (item.storageState) {
                case ItemActor.StorageState.Stored:
                case ItemActor.StorageState.Misplaced:
                case ItemActor.StorageState.Loose:
                    this.AddActorAt(item.qtrTile, item);
                    break;
                case ItemActor.StorageState.Dropping:
                    this.AddActorAt(item.dropTarget.qtr, item);
                    break;
            }
        }

        this.RefreshVisible();
    }

    /// <summary>
    /// For each of the four QtrTilePos positions of the shifted tile, only the first indexed actor
    /// is handled. It is re-placed at its current position if the tile is still walkable, otherwise
    /// dropped. Loose off-grid actors on the same tile get the same treatment, scanned backwards so
    /// the loop stays valid if Drop removes them from the list.
    /// </summary>
    public override void FloorShifted(TilePos tilePos) {
        base.FloorShifted(tilePos);

        for (int j = 0; j < 4; ++j) {
            QtrTilePos qtrTile = new QtrTilePos(tilePos, j);
            var actor = this.GetActorStoredAt(qtrTile);
            if (actor != null) {
                if (Manager<PathingManager>.Instance.IsWalkable(null, tilePos)) {
                    actor.SetPos(actor.pos);
                }
                else {
                    actor.Drop();
                }
            }
        }
        for (int i = this.looseOffGridActors.Count - 1; i >= 0; --i) {
            var actor = this.looseOffGridActors[i];
            if (actor.tilePos == tilePos) {
                if (Manager<PathingManager>.Instance.IsWalkable(null, tilePos)) {
                    actor.SetPos(actor.pos);
                }
                else {
                    actor.Drop();
                }
            }
        }
    }

    public void AddLooseOffGridActor(ItemActor actor) {
        this.looseOffGridActors.Add(actor);
    }
    public void RemoveLooseOffGridActor(ItemActor actor) {
        this.looseOffGridActors.Remove(actor);
    }

    /// <summary>
    /// Actors that are loose but not tied to a QtrTilePos entry. FloorShifted finds them by
    /// matching tilePos.
    /// </summary>
    public List<ItemActor> looseOffGridActors { get; private set; } = new List<ItemActor>();

    /// <summary>
    /// Rebuilds the list depth-first. Each root category comes in categories order, followed by all
    /// of its sub-categories (recursively), then its own concrete types sorted by GetName. Concrete
    /// types without a category come last, in types order and unsorted. Example: root A has child B
    /// and type x, and B has type y; the result is [A, B, y, x].
    /// </summary>
    private void RebuildTypeHierarchy() {
        typeHierarchy.Clear();
        void AddCategory(ItemCategory cat) {
            typeHierarchy.Add(cat);

            foreach (var child in cat.children) {
                AddCategory(child);
            }
            // ToList copies the types, so sorting does not reorder the category's own collection.
            var sortedChildTypes = cat.types.ToList();
            sortedChildTypes.Sort(delegate (IItemType a, IItemType b) {
                return a.GetName().CompareTo(b.GetName());
            });

            foreach (var type in sortedChildTypes) {
                if (type.IsConcrete()) {
                    typeHierarchy.Add(type);
                }
            }
        }

        foreach (var category in this.categories) {
            if (category.parent == null) {
                AddCategory(category);
            }
        }
        foreach (var type in this.types) {
            if (type.IsConcrete() && type.definition.category == null) {
                typeHierarchy.Add(type);
            }
        }

    }

    [OctSaveIgnoreField]
    public Texture foodAndDrinkIcon;

    public TabTool foodTool;

    [OctSaveIgnoreField]
    private UIFoodRemainingWindowContents foodRemaining;

    [field: OctSaveIgnoreField]
    public ItemType debugItemType { get; private set; }

    private void SelectDebugItemType(ItemType debug) {
        this.debugItemType = debug;
    }

    /// <summary>
    /// Prepares a type's prefabs once, at initialization. Bit prefabs share one union of bounds for
    /// auto-gradients, and cosmetic prefabs have their skinned meshes baked into static meshes. The
    /// combined bounds then pick the clip axis, whose extent and offset go into every material,
    /// while cosmetic prefabs' top-level renderers are rotated and recentred.
    /// </summary>
    private void SetupItemPrefab(ItemType type) {
        // Runs only for cosmeticPrefab types. If an animation is named it is sampled to pose the
        // mesh. Each SkinnedMeshRenderer is then replaced by a MeshRenderer, a MeshFilter and a
        // convex MeshCollider sharing the baked mesh. The root bone, the skin and the Animation
        // component are removed, and the renderers are marked dirty.
        void KillPrefabSkin(ItemBehavior prefab) {
            if (type.cosmeticPrefab) {
                var animation = prefab.GetComponent<Animation>();
                if (type.skinnedPrefabAnimation != null) {
                    animation.Play(type.skinnedPrefabAnimation, PlayMode.StopAll);
                    animation.Sample();
                }
                foreach (var renderer in prefab.renderers) {
                    var skin = renderer as SkinnedMeshRenderer;
                    if (skin != null) {
                        var meshInstance = new Mesh();
                        var meshRenderer = skin.gameObject.AddComponent<MeshRenderer>();
                        var meshFilter = skin.gameObject.AddComponent<MeshFilter>();
                        var meshCollider = skin.gameObject.AddComponent<MeshCollider>();

                        // BakeMesh captures the pose left by the sample above, so baking must come
                        // after the animation step.
                        skin.BakeMesh(meshInstance);
                        meshFilter.mesh = meshInstance;
                        meshRenderer.sharedMaterials = skin.sharedMaterials;

                        meshCollider.convex = true;
                        meshCollider.sharedMesh = meshInstance;
                        // DestroyImmediate removes the bone and skin within this call, whereas
                        // Destroy, used for the Animation, waits until the end of the frame.
                        if (skin.rootBone != null) {
                            UnityEngine.Object.DestroyImmediate(skin.rootBone.gameObject);
                        }
                        UnityEngine.Object.DestroyImmediate(skin);
                    }
                }
                if (animation != null) {
                    GameObject.Destroy(animation);
                }
                prefab.RenderersDirty();
            }
        }

        InstancedItemType instancedType = type as InstancedItemType;
        if (instancedType != null) {
            if (instancedType.bitSlots.Count > 0) {
                // modify the bounds of shared renderers to include all bits
                Bounds allBounds = new Bounds();
                foreach (var slot in instancedType.bitSlots) {
                    foreach (var bit in slot.bits) {
                        foreach (var renderer in bit.prefab.renderers) {
                            allBounds.Encapsulate(renderer.bounds);
                        }
                    }
                }
                foreach (var slot in instancedType.bitSlots) {
                    foreach (var bit in slot.bits) {
                        bit.prefab.UpdateAutoGradientBounds(allBounds);
                    }
                }
            }
        }

        // The type's own prefab is used unless the instanced type has variants; then the first
        // variant's prefab supplies the bounds.
        ItemBehavior behaviorPrefab = null;

        if (type.prefab != null) {
            KillPrefabSkin(type.prefab);
            behaviorPrefab = type.prefab;
        }
        if (instancedType != null) {
            if (instancedType.variants.Count > 0) {
                foreach (var variant in instancedType.variants) {
                    KillPrefabSkin(variant.prefab);
                }
                behaviorPrefab = instancedType.variants[0].prefab;
            }
        }
        else { // standard item type
            // Runs only for non-instanced types. A stacked prefab gets EnumerateNumObjects called
            // on it.
            StackedItemType stackType = type.definition as StackedItemType;
            if (stackType != null) {
                StackedItemBehavior stackedBehavior = type.prefab as StackedItemBehavior;
                if (stackedBehavior != null) {
                    stackedBehavior.EnumerateNumObjects();
                }
            }
        }

        if (behaviorPrefab != null && behaviorPrefab.renderers.Length > 0) {
            Bounds combinedBounds = behaviorPrefab.renderers[0].bounds;
            for (var i = 1; i < behaviorPrefab.renderers.Length; ++i) {
                combinedBounds.Encapsulate(behaviorPrefab.renderers[i].bounds);
            }

            // Bounds are moved into the same frame that the cosmetic rotation uses. Rotating the
            // extents can make components negative, which is why the axis choice below compares
            // absolute values.
            combinedBounds.center = Quaternion.Euler(-90f, 180f, 0f) * type.skinnedPrefabRotation * combinedBounds.center;
            combinedBounds.extents = Quaternion.Euler(-90f, 180f, 0f) * type.skinnedPrefabRotation * combinedBounds.extents;

            // SetupPrefab captures these two locals, and it is only called after the axis choice
            // assigns them, so it sees the final values.
            Vector3 clipExtent = Vector3.zero;
            float clipOffset = 0;

            void SetupPrefab(ItemBehavior prefab) {
                foreach (var renderer in prefab.renderers) {
                    // The clip extent is turned into each renderer's local frame with the inverse
                    // of its local rotation before it is written to that renderer's materials.
                    var inverseRotation = Quaternion.Inverse(renderer.transform.localRotation);
                    foreach (Material material in renderer.sharedMaterials) {
                        material.SetVector("_ClipExtent", (Vector4)(inverseRotation * clipExtent));
                        material.SetFloat("_ClipOffset", clipOffset);
                    }

                    // Only renderers that are direct children of the prefab root are rotated,
                    // moved by −center plus the floor height, and optionally scaled when
                    // squishPrefab is set.
                    if (type.cosmeticPrefab) {
                        if (renderer.transform.parent == prefab.transform) {
                            renderer.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f) * type.skinnedPrefabRotation * renderer.transform.localRotation;
                            renderer.transform.localPosition += -combinedBounds.center + Vector3.up * (type.cosmeticPrefabFloorHeight);
                            if (type.squishPrefab) {
                                renderer.transform.localScale = Vector3.one - (Quaternion.Inverse(renderer.transform.localRotation) * new Vector3(0f, 0.625f, 0f));
                            }
                        }
                    }
                }
            }

            // Picks the axis with the largest absolute extent. Ties favour x over y and z, and y
            // over z. Example: extents (0.2, −0.5, 0.3) select y, giving clipExtent (0, −0.5, 0)
            // and clipOffset center.y.
            if (Mathf.Abs(combinedBounds.extents.x) >= Mathf.Abs(combinedBounds.extents.y)) {
                if (Mathf.Abs(combinedBounds.extents.x) >= Mathf.Abs(combinedBounds.extents.z)) {
                    clipExtent = new Vector3(combinedBounds.extents.x, 0, 0);
                    clipOffset = combinedBounds.center.x;
                }
                else {
                    clipExtent = new Vector3(0, 0, combinedBounds.extents.z);
                    clipOffset = combinedBounds.center.z;
                }
            }
            else {
                if (Mathf.Abs(combinedBounds.extents.y) >= Mathf.Abs(combinedBounds.extents.z)) {
                    clipExtent = new Vector3(0, combinedBounds.extents.y, 0);
                    clipOffset = combinedBounds.center.y;
                }
                else {
                    clipExtent = new Vector3(0, 0, combinedBounds.extents.z);
                    clipOffset = combinedBounds.center.z;
                }
            }

            // The chosen extent is rotated 90° about x before it is written to any material.
            clipExtent = Quaternion.Euler(90f, 0f, 0f) * clipExtent;

            if (type.prefab != null) {
                SetupPrefab(type.prefab);
            }

            if (instancedType != null) {
                foreach (InstancedItemTypeVariant variant in instancedType.variants) {
                    SetupPrefab(variant.prefab);
                }
                if (instancedType.partialPrefab != null) {
                    SetupPrefab(instancedType.partialPrefab);
                }

                // RefreshItemBehavior adds this offset to each bit it places, so assembled bits
                // land where the recentred cosmetic prefab sits.
                instancedType.offset = -combinedBounds.center + Vector3.up * instancedType.cosmeticPrefabFloorHeight;

                // Bit prefabs get the same clip values, but not the rotation and recentring that
                // SetupPrefab applies to cosmetic renderers.
                foreach (InstancedItemBitSlot bitSlot in instancedType.bitSlots) {
                    foreach (InstancedItemBit bit in bitSlot.bits) {
                        foreach (Renderer renderer in bit.prefab.renderers) {
                            var inverseRotation = Quaternion.Inverse(renderer.transform.localRotation);
                            foreach (Material material in renderer.sharedMaterials) {
                                material.SetVector("_ClipExtent", (Vector4)(inverseRotation * clipExtent));
                                material.SetFloat("_ClipOffset", clipOffset);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opens the food list only if none is open. The window's onClose clears the reference, so the
    /// next call opens a fresh one.
    /// </summary>
    public void ShowFoodList() {
        if (this.foodList == null) {
            UIWindowBehavior window = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window;
            this.foodList = window.InstanceContents<UIFoodListWindowContents>();
            window.onClose += this.ClearFoodList;
        }
    }
    public void HideFoodList() {
        if (this.foodList != null) {
            this.foodList.window.Close();
        }
    }

    [field: OctSaveIgnoreField]
    public UIWindowScene goodsScene { get; private set; }
    
    [field: OctSaveIgnoreField]
    public UIFoodListWindowContents foodList { get; private set; }

    private void ClearFoodList() {
        this.foodList = null;
    }

    [field: OctSaveIgnoreField]
    public IItemType coinsType { get; private set; }

    /// <summary>
    /// First recipe whose type's name matches. Recipes with no type are skipped, and null is
    /// returned when nothing matches.
    /// </summary>
    public ItemRecipe GetItemRecipe(string name) {
        foreach (ItemRecipe recipe in this.recipes) {
            if (recipe.type != null && recipe.type.name == name) {
                return recipe;
            }
        }
        return null;
    }

    /// <summary>
    /// Linear first-match search on GetName. Generated types are included because they are also in
    /// types.
    /// </summary>
    public IItemType GetItemType(string name) {
        foreach (IItemType type in this.types) {
            if (type.GetName() == name) {
                return type;
            }
        }
        return null;
    }



    /// <summary>
    /// Uses only the first type in types order that the filter includes: its stackLimit if it is
    /// stacked, otherwise 1. Returns 0 when no type matches.
    /// </summary>
    public int StackLimit(IItemFilter filter) {
        foreach (var item in this.types) {
            if (filter.Includes(item)) {
                StackedItemType stackedDef = item.definition as StackedItemType;
                if (stackedDef != null) {
                    return stackedDef.stackLimit;
                }
                else {
                    return 1;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Iterates the live list with foreach, so the visitor must not add or remove actors;
    /// List&lt;T&gt; throws InvalidOperationException if it is modified during enumeration.
    /// </summary>
    public void VisitActors(ItemActorVisitor visitor) {
        foreach (ItemActor e in this.actors) {
            visitor.Invoke(e);
        }
    }
    /// <summary>
    /// Straight-line distance, with the range inclusive.
    /// </summary>
    public void VisitActorsNear(Vector3 pos, ItemActorVisitor visitor, float range) {
        foreach (ItemActor e in this.actors) {
            if ((pos - e.pos).magnitude <= range) {
                visitor.Invoke(e);
            }
        }
    }
    public void VisitItems(ItemVisitor visitor) {
        foreach (Item e in this.items) {
            visitor.Invoke(e);
        }
    }
    /// <summary>
    /// Walks the tile's actors from the end, so the loop stays valid if the visitor removes the
    /// current actor.
    /// </summary>
    public void VisitAt(QtrTilePos qtrTile, ItemActorVisitor visit) {
        List<ItemActor> curActors;
        if (this.qtrTileActors.TryGetValue(qtrTile, out curActors)) {
            if (curActors != null) {
                for (int i = curActors.Count - 1; i >= 0; --i) {
                    visit(curActors[i]);
                }
            }
        }
    }
    /// <summary>
    /// Visits the actors of all four QtrTilePos positions built from the tile, each list walked
    /// backwards.
    /// </summary>
    public void VisitAt(TilePos tilePos, ItemActorVisitor visit) {
        for (var i = 0; i < 4; ++i) {
            QtrTilePos qtrTile = new QtrTilePos(tilePos, i);
            List<ItemActor> curActors;
            if (this.qtrTileActors.TryGetValue(qtrTile, out curActors)) {
                if (curActors != null) {
                    for (int j = curActors.Count - 1; j >= 0; --j) {
                        visit(curActors[j]);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Total number of actors across the tile's four QtrTilePos positions. Index entries that are
    /// missing add nothing.
    /// </summary>
    public int CountAt(TilePos tilePos) {
        int num = 0;
        for (var i = 0; i < 4; ++i) {
            QtrTilePos qtrTile = new QtrTilePos(tilePos, i);
            List<ItemActor> curActors;
            if (this.qtrTileActors.TryGetValue(qtrTile, out curActors)) {
                if (curActors != null) {
                    foreach (var j in curActors) {
                        num++;
                    }
                }
            }
        }
        return num;
    }


    /// <summary>
    /// An actor matches only if it is not attached, not reserved, and its item type passes the
    /// filter. With forActor set, its pathing distance must also be below float.MaxValue. A null
    /// filter yields false.
    /// </summary>
    public bool HasActorOfFilter(Actor forActor, IItemFilter filter) {
        if (filter == null) {
            return false;
        }

        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            if (actor.attachedTo == null && actor.reservedBy == null && filter.Includes(actor.item.type)) {
                if (forActor != null) {
                    if (actor.GetPathingTargetDistance(forActor) < float.MaxValue) {
                        return true;
                    }
                }
                else {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Uses pathing distance from forActor when one is given, otherwise straight-line distance to
    /// the given point. The strict &lt; keeps the earlier actor on ties, and a distance of
    /// float.MaxValue can never win.
    /// </summary>
    public ItemActor ClosestActorOfFilter(Actor forActor, Vector3 to, IItemFilter filter) {
        if (filter == null) {
            return null;
        }
        ItemActor closestItem = null;
        float closestDist = float.MaxValue;

        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            if (actor.attachedTo == null && actor.reservedBy == null && filter.Includes(actor.item.type)) {
                float dist = 0;
                if (forActor != null) {
                    dist = actor.GetPathingTargetDistance(forActor);
                }
                else {
                    dist = (actor.pos - to).magnitude;
                }
                if (dist < closestDist) {
                    closestItem = actor;
                    closestDist = dist;

                }
            }
        }
        return closestItem;
    }
    /// <summary>
    /// Same selection as ClosestActorOfFilter, but matches on the item definition's Is(category)
    /// instead of a filter.
    /// </summary>
    public ItemActor ClosestActorOfCategory(Actor forActor, Vector3 to, ItemCategory category) {
        ItemActor closestItem = null;
        float closestDist = float.MaxValue;

        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            if (actor.attachedTo == null && actor.reservedBy == null && actor.item.type.definition.Is(category)) {
                float dist = 0;
                if (forActor != null) {
                    dist = actor.GetPathingTargetDistance(forActor);
                }
                else {
                    dist = (actor.pos - to).magnitude;
                }
                if (dist < closestDist) {
                    closestItem = actor;
                    closestDist = dist;

                }
            }
        }
        return closestItem;
    }
    public ItemActor FirstByItemPred(ItemPred pred, bool includeReserved = false) {
        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            // Bitwise | on bools gives the same result as ||, so reserved actors pass only when
            // includeReserved is true.
            if (actor.attachedTo == null && (includeReserved | actor.reservedBy == null) && pred(actor.item)) {
                return actor;
            }
        }
        return null;
    }
    /// <summary>
    /// Straight-line only. Unlike the other searches, this one also skips destroyed actors.
    /// </summary>
    public ItemActor ClosestActorByItemPred(Vector3 to, ItemPred pred) {
        ItemActor closestItem = null;
        float closestDist = float.MaxValue;

        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            if (!actor.destroyed && actor.attachedTo == null && actor.reservedBy == null && pred(actor.item)) {
                float dist = (actor.pos - to).magnitude;
                if (dist < closestDist) {
                    closestItem = actor;
                    closestDist = dist;

                }
            }
        }
        return closestItem;
    }

    /// <summary>
    /// The best score starts at 0, so only items scoring above zero can be returned. Ties keep the
    /// first actor found, and destroyed items are skipped.
    /// </summary>
    public ItemActor BestActorByItemScorePred(ItemScorePred pred) {
        ItemActor bestItem = null;
        float bestScore = 0;

        foreach (ItemActor actor in Manager<ItemManager>.Instance.actors) {
            if (actor.attachedTo == null && actor.reservedBy == null && !actor.item.destroyed) {
                float score = pred(actor.item);
                if (score > bestScore) {
                    bestItem = actor;
                    bestScore = score;
                }
            }
        }
        return bestItem;
    }

    /// <summary>
    /// Resolves the concrete type from the ingredients and assigns the item to the given owner or
    /// the player faction's belongings. Crafting starts with the recipe and batch, and an unignored
    /// actor is placed at the workbench. If the workbench holds no item, the actor goes into
    /// storage slot 0; otherwise it is dropped. Its visuals are built before it is returned.
    /// </summary>
    public ItemActor CreatePartial(WorkbenchPropActor workbench, ItemType type, ItemRecipe recipe, List<IItemType> ingredients, int batch = 1, BelongingsFacet owner = null) {
        Item item = type.ResolveType(ingredients).NewItem();
        item.belonging.SetOwner(owner == null ? Manager<FactionManager>.Instance.playerFaction.belongings : owner, BelongingFacet.OwnerChangeReason.General, false);
        item.BeginCrafting(recipe, batch);

        ItemActor actor = new ItemActor(item, workbench.ItemPosition());

        actor.SetIgnored(false);

        if (workbench.item == null) {
            actor.SetStorageSlot(new StorageSlot(workbench.storage, 0));
            actor.UpdateStorageState();
        }
        else {
            actor.Drop();
        }
        RefreshItemBehavior(actor);

        return actor;
    }

    /// <summary>
    /// Drops every actor indexed on the tile unless it sits in a StoragePropFacet whose actor is a
    /// WallAttachedPropActor. Each list is walked backwards so the loop stays valid if Drop removes
    /// the actor from it.
    /// </summary>
    public void RedropItems(TilePos tile) {
        for (var i = 0; i < 4; ++i) {
            QtrTilePos qtrTile = new QtrTilePos(tile, i);
            var actors = this.GetActorsAt(qtrTile);
            if (actors != null) {
                for (int j = actors.Count - 1; j >= 0; --j) {
                    var storage = actors[j].storageSlot.storage as StoragePropFacet;
                    if (storage == null || !(storage.actor is WallAttachedPropActor)) {
                        actors[j].Drop();
                    }
                }
            }
        }
    }
    public void RedropItems(QtrTilePos qtr) {
        var actors = this.GetActorsAt(qtr);
        if (actors != null) {
            for (int j = actors.Count - 1; j >= 0; --j) {
                var storage = actors[j].storageSlot.storage as StoragePropFacet;
                if (storage == null || !(storage.actor is WallAttachedPropActor)) {
                    actors[j].Drop();
                }
            }
        }
    }

    /// <summary>
    /// Returns false only for an ItemType marked cosmeticOnly. Otherwise the actor spawns half a
    /// unit above the given point and this returns true.
    /// </summary>
    public bool DropItem(Vector3 from, Item item, Ignored ignored = Ignored.No, Log log = Log.None, string logReason = null) {
        var type = item.type as ItemType;
        if (type != null && type.definition.cosmeticOnly) {
            return false; // fail
        }
        ItemActor actor = new ItemActor(item, from + Vector3.up * 0.5f);
        actor.Drop();
        // && binds tighter than ||, so this reads: Yes, or (AwayFromHome and the landing quarter
        // tile is not home). The drop target has to be known first, which is why Drop runs before
        // this.
        actor.SetIgnored(ignored == Ignored.Yes || ignored == Ignored.AwayFromHome && !Manager<ZoneManager>.Instance.IsAtHome(actor.dropTarget.qtr));
        RefreshItemBehavior(actor);
        // Ignored drops are never logged, and Log.None writes nothing. A null logReason is also
        // discarded by the log methods.
        if (!actor.ignored) {
            switch (log) {
                case Log.Added:
                    this.ItemAdded(logReason, item);
                    break;
                case Log.Removed:
                    this.ItemRemoved(logReason, item);
                    break;
            }
        }
        return true;
    }

    public bool DropItem(Vector3 from, InstancedItemType type, float quality, Ignored ignored = Ignored.No, Log log = Log.None, string logReason = null) {
        // Creates a fresh instanced item of this type. The initializer's second value is 0.25 plus
        // a uniform random value, so it falls between 0.25 and 1.25.
        var item = type.NewItem(type, new InstancedItemInitializer(quality, 0.25f + UnityEngine.Random.value) { }) as InstancedItem;
        ItemActor actor = new ItemActor(item, from + Vector3.up * 0.5f);
        actor.Drop();
        actor.SetIgnored(ignored == Ignored.Yes || ignored == Ignored.AwayFromHome && !Manager<ZoneManager>.Instance.IsAtHome(actor.dropTarget.qtr));
        this.RefreshItemBehavior(actor);
        if (!actor.ignored) {
            switch (log) {
                case Log.Added:
                    this.ItemAdded(logReason, item);
                    break;
                case Log.Removed:
                    this.ItemRemoved(logReason, item);
                    break;
            }
        }
        return true;
    }

    /// <summary>
    /// Splits count into stacks of at most stackLimit, each dropped as its own actor. For example,
    /// 25 with a limit of 10 drops stacks of 10, 10 and 5. Non-stacked types, a stackLimit of 0 and
    /// a quality of 0 are refused before anything is created. A count of 0 or less creates nothing
    /// but still returns true.
    /// </summary>
    public bool DropStack(Vector3 from, IItemType type, int count, float quality = 1.0f, Ignored ignored = Ignored.No, Log log = Log.None, string logReason = null, Action<ItemActor> callback = null) {
        var stackType = type.definition as StackedItemType;
        if (stackType == null) {
            return false;// fail
        }

        if (stackType.stackLimit == 0) {
            return false;
        }
        if (quality == 0) {
            return false;
        }

        while (count > 0) {
            StackedItem item = type.NewItem() as StackedItem;

            item.AddInstances(Mathf.Min(count, stackType.stackLimit), quality);

            // Subtracts the instances actually added, so the loop advances by what the item holds.
            count -= item.instances.Count;

            ItemActor actor = new ItemActor(item, from + Vector3.up * 0.5f);
            actor.Drop();
            actor.SetIgnored(ignored == Ignored.Yes || ignored == Ignored.AwayFromHome && !Manager<ZoneManager>.Instance.IsAtHome(actor.dropTarget.qtr));
            // The callback sees the actor after its drop and ignore state are set, but before its
            // visuals are built and any logging happens.
            if (callback != null) {
                callback(actor);
            }
            RefreshItemBehavior(actor);
            if (!actor.ignored) {
                switch (log) {
                    case Log.Added:
                        this.ItemAdded(logReason, item);
                        break;
                    case Log.Removed:
                        this.ItemRemoved(logReason, item);
                        break;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Wraps a single existing instance in a new stack and returns the dropped actor, or null when
    /// the type is not stacked.
    /// </summary>
    public ItemActor DropStackedItemInstance(Vector3 from, IItemType type, StackedItemInstance instance, Ignored ignored = Ignored.No, Log log = Log.None, string logReason = null) {
        if (!(type.definition is StackedItemType)) {
            return null;
        }
        var item = type.NewItem() as StackedItem;
        item.AddInstance(instance);
        ItemActor actor = new ItemActor(item, from + Vector3.up * 0.5f);
        actor.Drop();
        actor.SetIgnored(ignored == Ignored.Yes || ignored == Ignored.AwayFromHome && !Manager<ZoneManager>.Instance.IsAtHome(actor.dropTarget.qtr));
        this.RefreshItemBehavior(actor);
        if (!actor.ignored) {
            switch (log) {
                case Log.Added:
                    this.ItemAdded(logReason, item);
                    break;
                case Log.Removed:
                    this.ItemRemoved(logReason, item);
                    break;
            }
        }
        return actor;
    }
    /// <summary>
    /// Calls Land on each dropping actor repeatedly until it leaves the Dropping state, visiting
    /// actors from the end of the list.
    /// </summary>
    public void LandAll(bool audio = true) {
        for (var i = this.actors.Count - 1; i >= 0; --i) {
            while (this.actors[i].storageState == ItemActor.StorageState.Dropping) {
                this.actors[i].Land(audio);
            }
        }
    }

    public void RefreshVisible() {
        foreach (var item in this.actors) {
            RefreshItemBehavior(item);
        }
    }

    /// <summary>
    /// Chooses the prefab in this order. It starts with the definition's prefab; an instanced
    /// item's variant replaces it, and partialPrefab replaces that while the item is partial. Items
    /// with bits use no prefab and are assembled from their bits. An existing behavior built from a
    /// different prefab is detached and destroyed. A new one is built unless the type is
    /// noBehavior, and its layer visibility is then set.
    /// </summary>
    public void RefreshItemBehavior(ItemActor item) {
        ItemBehavior behaviorPrefab = item.item.type.definition.prefab;
        if (item.item is InstancedItem) {
            var instancedItem = item.item as InstancedItem;
            if (instancedItem.variant != null) {
                behaviorPrefab = instancedItem.variant.prefab;
            }
            if (item.item.partial && instancedItem.instancedType.partialPrefab != null) {
                behaviorPrefab = instancedItem.instancedType.partialPrefab;
            }
            if (instancedItem.bits != null) {
                behaviorPrefab = null;
            }
        }

        if (item.behavior != null && item.behavior.prefab != behaviorPrefab) {
            var behavior = item.behavior;
            item.SetBehavior(null);

            GameObject.Destroy(behavior.gameObject);
        }

        if (item.behavior == null && !item.item.type.definition.noBehavior) {
            ItemBehavior realizedBehavior = null;
            if (behaviorPrefab != null) {
                realizedBehavior = OctBehavior.InstantiatePrefab<ItemBehavior>(behaviorPrefab);
                realizedBehavior.transform.position = item.pos;
                realizedBehavior.transform.localRotation = item.rot;
                realizedBehavior.transform.parent = ManagerBehavior.Instance.transform;

                item.SetBehavior(realizedBehavior);
            }

            if (item.item is InstancedItem) {
                var instancedItem = item.item as InstancedItem;

                // Every material is swapped for the item's substance version, except materials
                // whose names appear in the type's nonSubstanceMaterials.
                if (realizedBehavior != null && instancedItem.substance != null) {
                    foreach (var renderer in realizedBehavior.renderers) {
                        Material[] mats = renderer.sharedMaterials;
                        for (int i = 0; i < mats.Length; ++i) {
                            if (!instancedItem.instancedType.nonSubstanceMaterials.Contains(mats[i].name)) {
                                mats[i] = instancedItem.substance.GetMaterialInstance(renderer, ManagerBehavior.Instance.ItemShader, mats[i]);
                            }
                        }
                        renderer.sharedMaterials = mats;
                    }
                }

                // With no prefab, an empty GameObject carrying an InstancedItemBehavior becomes
                // the root. Each bit prefab is added as a child, using the same rotation as
                // SetupItemPrefab plus the type's stored offset.
                if (instancedItem.bits != null) {
                    if (realizedBehavior == null) {
                        realizedBehavior = new GameObject().AddComponent<InstancedItemBehavior>();
                        realizedBehavior.transform.position = item.pos;
                        realizedBehavior.transform.localRotation = item.rot;
                        realizedBehavior.transform.parent = ManagerBehavior.Instance.transform;

                        item.SetBehavior(realizedBehavior);
                    }

                    foreach (var entry in instancedItem.bits) {
                        InstancedItemBitBehavior bitBehavior = OctBehavior.InstantiatePrefab<InstancedItemBitBehavior>(entry.Value.bit.prefab);
                        bitBehavior.transform.SetParent(realizedBehavior.transform, false);
                        bitBehavior.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f) * instancedItem.instancedType.skinnedPrefabRotation * bitBehavior.transform.localRotation;
                        bitBehavior.transform.localPosition += instancedItem.instancedType.offset;

                        if (entry.Value != null && entry.Value.substance != null) {
                            foreach (var renderer in bitBehavior.renderers) {
                                Material[] mats = renderer.sharedMaterials;
                                for (int i = 0; i < mats.Length; ++i) {
                                    InstancedItemSubstance substance = entry.Value.substance;
                                    InstancedItemBitInlay inlay = entry.Value.inlay;
                                    // Per material, a substance variant named by the bit takes
                                    // precedence, then a secondary substance, and otherwise the
                                    // bit's own substance. Only that last case keeps the bit's
                                    // inlay.
                                    if (entry.Value.bit.GetSubstanceVariant(mats[i].name) is string variant) {
                                        substance = substance.GetVariant(variant);
                                        inlay = null;
                                    }
                                    else if (entry.Value.bit.GetSecondarySubstance(mats[i].name) is InstancedItemSubstance secondary) {
                                        substance = secondary;
                                        inlay = null;
                                    }
                                    mats[i] = substance.GetMaterialInstance(renderer, ManagerBehavior.Instance.ItemShader, mats[i], inlay);
                                }
                                renderer.sharedMaterials = mats;

                                // Colour slot 0 is the bit's primary colour, 1 its secondary
                                // colour, and 2 onward its secondary substances' colours. These
                                // match the indices stamped on the materials in
                                // BeginInitialization.
                                OctBehavior.GetMatProps(renderer);
                                OctBehavior.matProps.SetColor($"_InstanceColor0", entry.Value.primaryColor);
                                OctBehavior.matProps.SetColor($"_InstanceColor1", entry.Value.secondaryColor);
                                if (entry.Value.secondarySubstances != null) {
                                    for (int i = 0; i < entry.Value.secondarySubstances.Count; ++i) {
                                        OctBehavior.matProps.SetColor($"_InstanceColor{i+2}", entry.Value.secondarySubstances[i].color);
                                    }
                                }
                                renderer.SetPropertyBlock(OctBehavior.matProps);
                            }
                        }

                    }
                    // Marks the renderers dirty after the bits are added as children.
                    realizedBehavior.RenderersDirty();
                }
            }

            if (realizedBehavior != null) {
                realizedBehavior.UpdateMats();
                realizedBehavior.ToggleSubObjects();
            }
        }

        // Runs whether or not the behavior was just rebuilt, so the actor's tile layer visibility
        // is always reapplied.
        if (item.behavior != null) {
            if (Manager<PropManager>.Instance.LayerHidden(item.tilePos)) {
                item.behavior.LayerHidden();
            }
            else {
                item.behavior.LayerShown();
            }
        }
    }

    /// <summary>
    /// Renders a 128×128 icon with a 32-bit depth buffer. It falls back to the first variant's
    /// prefab, and returns a blank texture when there is no prefab or it has no renderers. A
    /// temporary copy of the prefab gets the first substance and colour properties, is centred in
    /// the icon workspace at iconCaptureRotation, is rendered by the icon camera, and is then
    /// destroyed.
    /// </summary>
    public RenderTexture GenerateIcon(ItemType type) {
        RenderTexture tex = new RenderTexture(128, 128, 32);
        InstancedItemType instance = type as InstancedItemType;

        ItemBehavior behaviorPrefab = type.prefab;
        if (type.prefab == null) {
            if (instance != null && instance.variants.Count > 0) {
                behaviorPrefab = instance.variants[0].prefab;
            }
        }
        if (behaviorPrefab == null) {
            return tex;
        }

        Renderer[] renderers = behaviorPrefab.renderers;
        if (renderers.Length == 0) {
            Debug.LogWarning("Item with no meshes: " + type.id);
            return tex;
        }

        ItemBehavior behavior = OctBehavior.InstantiatePrefab<ItemBehavior>(behaviorPrefab);

        InstancedItemSubstance substance = null;

        if (instance != null && instance.substances.Count > 0) {
            substance = instance.substances[0];
        }

        foreach (var renderer in behavior.renderers) {
            var props = OctBehavior.GetMatProps(renderer);
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; ++i) {
                if (substance != null) {
                    mats[i] = substance.GetMaterialInstance(renderer, ManagerBehavior.Instance.ItemShader, mats[i]);
                }
                if (mats[i].HasProperty("_InstanceColor")) {
                    var colorIndex = mats[i].GetInt("_InstanceColor");
                    // Negative colour indices are skipped. Instanced types render those slots
                    // white, and other types use the material's own colour.
                    if (colorIndex >= 0) {
                        if (instance != null) {
                            props.SetColor("_InstanceColor" + colorIndex, Color.white);
                        }
                        else {
                            props.SetColor("_InstanceColor" + colorIndex, mats[i].color);
                        }
                    }
                }
            }
            renderer.sharedMaterials = mats;
            renderer.SetPropertyBlock(props);
        }

        if (type.name == "Hide Helmet") {
            Debug.Log("HIDE");
        }

        // Bounds come from the prefab's renderers, not the temporary copy's, so they reflect the
        // prefab's own placement.
        Bounds bounds = renderers[0].bounds;
        foreach (var renderer in renderers) {
            if (renderer != renderers[0]) {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        behavior.gameObject.SetLayer(11);

        behavior.gameObject.transform.SetParent(ManagerBehavior.Instance.IconWorkspace, false);
        behavior.gameObject.transform.localPosition = type.iconCaptureRotation * -bounds.center;
        behavior.gameObject.transform.localRotation = type.iconCaptureRotation;

        // The height component is dropped before sizing the orthographic camera. For example,
        // rotated extents of (0.3, 0.8, 0.4) give a size of √(0.09 + 0.16) = 0.5.
        Vector3 gross = behavior.gameObject.transform.rotation * bounds.extents;
        gross.y = 0;
        ManagerBehavior.Instance.ItemIconCamera.orthographicSize = gross.magnitude;

        ManagerBehavior.Instance.ItemIconCamera.targetTexture = tex;
        ManagerBehavior.Instance.ItemIconCamera.Render();

        GameObject.DestroyImmediate(behavior.gameObject);

        return tex;
    }

    /// <summary>
    /// Counts the buffs that have both verbs and nouns, storing a random verbN and nounN for each
    /// along with the type. It then picks one template uniformly from all name groups whose buffs
    /// count equals that number. Returns null when none qualifies. With no buffs the count is 0,
    /// and "type" is never set.
    /// </summary>
    public string NameItem(InstancedItem item) {
        string name = null;
        float bestScore = 0;

        OctScriptContext context = OctScriptContext.AllocateContext();
        int i = 0;
        if (item.buffs != null) {
            context.SetValue("type", item.type);
            foreach (var buff in item.buffs) {
                if (buff.definition.verbs != null && buff.definition.nouns != null) {
                    ++i;
                    context.SetValue($"verb{i}", buff.definition.verbs[UnityEngine.Random.Range(0, buff.definition.verbs.Count)]);
                    context.SetValue($"noun{i}", buff.definition.nouns[UnityEngine.Random.Range(0, buff.definition.nouns.Count)]);
                }
            }
        }
        foreach (var buffedName in this.buffedItemNames) {
            if (buffedName.buffs == i) {
                foreach (var buffName in buffedName.names) {
                    ++bestScore;
                    // This is reservoir sampling: the k-th candidate replaces the current pick
                    // with probability 1/k. With three candidates, the first is always taken, the
                    // second replaces it half the time and the third a third of the time, so each
                    // ends up with a chance of 1/3.
                    if (UnityEngine.Random.value * bestScore <= 1) {
                        name = context.ReplaceVars(buffName);
                    }
                }
            }
        }

        return name;
    }
}

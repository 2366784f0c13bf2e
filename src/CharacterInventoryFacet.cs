/*
 * Tracks a character's carried items and the equipment slots they occupy, using two parallel lists
 * where index a of one matches index a of the other and item.equippedInSlot stores that index. It
 * generates starting gear from a random, ambition-scaled budget. For player-faction characters it
 * re-evaluates gear on a randomized cooldown, issuing equip and return commands. It also keeps the
 * character model's cosmetic objects in step with what is equipped and which slot is drawn. Equip,
 * UnequipAt, Draw and Stow all end in InitBehavior, so visuals follow every state change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterInventoryFacet : InventoryFacet
{
    /// <summary>
    /// Resolves to null when the actor is not a Character.
    /// </summary>
    public Character character { get { return actor as Character; } }

    /// <summary>
    /// Parallel to equipment: AddSlot grows both lists together, so a slot index is valid for
    /// either list.
    /// </summary>
    public List<CharacterEquipmentSlot> equipmentSlots { get; private set; } = new List<CharacterEquipmentSlot>();
    List<Item> equipment = new List<Item>();

    /// <summary>
    /// Pending equip commands are kept so EvaluateEquipment and Tick can cancel them, and
    /// EquipCommandDestroyed removes each one when it is destroyed.
    /// </summary>
    List<EquipItemCommand> equipCommands = new List<EquipItemCommand>();
    /// <summary>
    /// Holds at most one return command; ReturnCommandDestroyed clears it so EvaluateEquipment can
    /// create a fresh one later.
    /// </summary>
    ReturnItemsCommand returnCommand;
    void EquipCommandDestroyed (Command command)
    {
        equipCommands.Remove(command as EquipItemCommand);
    }
    void ReturnCommandDestroyed (Command command)
    {
        returnCommand = null;
    }
    
    /// <summary>
    /// Game-time threshold that Tick compares against; the evaluation runs only once the current
    /// seconds exceed it.
    /// </summary>
    TimeStamp nextEquipmentEvaluation;

    public CharacterInventoryFacet(Character character) : base(character, Manager<CharacterManager>.Instance.inventoryFacetType)
    {
    }

    #region CONSTRUCTORS/SERIALIZERS/INITIALIZERS
    public CharacterInventoryFacet(OctSaveInitializer initializer) : base(initializer)
    {}
    #endregion

    /// <summary>
    /// Moves the threshold to the current time, so the first Tick after time advances runs
    /// EvaluateEquipment for a player-faction character.
    /// </summary>
    public void ResetEquipmentEvaluationCooldown ()
    {
        nextEquipmentEvaluation = Manager<TimeManager>.Instance.seconds;
    }
    /// <summary>
    /// Name of the one slot whose item is held in hand, or null when everything is stowed;
    /// InitBehavior reads it to choose hand bones.
    /// </summary>
    public string drawnSlot { get; private set; }
    public bool IsDrawn(string slot)
    {
        return drawnSlot == slot;
    }
    /// <summary>
    /// Does nothing when the slot is already drawn or empty; otherwise StowAll clears any previous
    /// drawn slot before the new one is set, and behaviour is rebuilt.
    /// </summary>
    public void Draw(string slot)
    {
        if (drawnSlot == slot)
            return;

        if (GetEquipped(slot) != null)
        {
            StowAll();
            
            drawnSlot = slot;
            
            if (actor.behavior != null)
                InitBehavior(actor.behavior);
        }
    }
    /// <summary>
    /// Only stows when the named slot is the drawn one; any other name is ignored.
    /// </summary>
    public void Stow(string slot)
    {
        if (drawnSlot == slot)
        {
            drawnSlot = null;

            if (actor.behavior != null)
                InitBehavior(actor.behavior);
        }
    }
    public void StowAll()
    {
        if (drawnSlot != null)
        {
            drawnSlot = null;

            if (actor.behavior != null)
                InitBehavior(actor.behavior);
        }
    }

    /// <summary>
    /// Unequips with refresh before the base removal, so the slot entry and cosmetics are cleared
    /// while the item is still known to this inventory.
    /// </summary>
    public override void RemoveItem(Item item)
    {
        if (item.equippedInSlot != -1)
            UnequipAt(item.equippedInSlot, true);

        base.RemoveItem(item);
    }

    /// <summary>
    /// Acts on the first slot with this name that holds an item. Non-player characters hand the
    /// item to the player faction and log it as "dropped" with Ignored.AwayFromHome, while the
    /// player's own characters drop it without a log.
    /// </summary>
    public void DropEquipment (string slotName)
    {
        for (int a = 0; a < equipmentSlots.Count; a++)
        {
            if (equipmentSlots[a].name == slotName && equipment[a] != null)
            {
                Item item = equipment[a];
                // The item leaves the inventory before DropItem places it at the actor's position.
                item.SetInInventory(null);

                if (character.faction != Manager<FactionManager>.Instance.playerFaction)
                {
                    if (item.belonging != null)
                        item.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);

                    Manager<ItemManager>.Instance.DropItem(actor.pos, item, Ignored.AwayFromHome, Log.Added, "dropped");
                }
                else
                {
                    Manager<ItemManager>.Instance.DropItem(actor.pos, item, Ignored.No, Log.None);
                }

                return;
            }
        }
    }

    /// <summary>
    /// Walks from the end, which stays correct if Destroy removes the item from items, then builds
    /// a new loadout.
    /// </summary>
    public void RegenerateEquipment ()
    {
        for (int a = items.Count - 1; a >= 0; a--)
            items[a].Destroy();
        GenerateEquipment();
    }
    /// <summary>
    /// Fills slots in a fixed order. Each call takes a share Limit(budget, 1/remaining--), where
    /// remaining counts slots still to be paid for, and subtracts the prestige actually spent from
    /// budget. Belonging morale rewards are suppressed for the whole run, and off-map prestige is
    /// cleared first and recomputed at the end.
    /// </summary>
    public void GenerateEquipment ()
    {
        character.belongings.SupressBelongingMoraleRewards(true);

        if (character.wants.offMapPrestige != null)
            character.wants.ClearOffMapPrestige();

        // Check if it is a raid.
        bool raiding = false;
        // A raid here means the pawn's party quest is a RaidQuest that targets a player-controlled
        // kingdom; it enables the raidFlowGate filter and changes the arrow count.
        if (character.pawn != null && character.pawn.party != null && character.pawn.party.quest is RaidQuest raid && Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(raid.targetKingdom))
        {
            raiding = true;
        }

        // Share of max scaled by a DistributedRandom(0.5f, 1.5f, 2f) factor; for example, budget
        // 56 with perc 1/7 and a factor of 1 gives 8.
        float Limit (float max, float perc)
        {
            return max * perc * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
        }
        // Returns the prestige spent on the slot, which the caller subtracts from budget. A
        // fitting current item is kept. Otherwise the current item is destroyed and one instanced
        // type is sampled, weighted by how well its value range fits the limit. A new item is then
        // created at a quality derived from the cost and equipped.
        float ChooseItemTypeForSlot (string slot, float limit, bool required, string exclusive, ItemCategory category)
        {
            IItemType selected = null;
            float selectedCost = 0f;
            float selectedValuation = 0f;

            float totalBias = 0f;

            // Optional slots with less than 1 to spend are skipped without touching what is
            // already there.
            if (!required && limit < 1f)
                return 0f;

            Item equipped = GetEquipped(slot);
            if (equipped is InstancedItem)
            {
                InstancedItem instanced = equipped as InstancedItem;

                // Items built for a different exclusive tag, such as the mage tag, are never
                // reused.
                if (instanced.instancedType.exclusive != exclusive)
                {
                    instanced.Destroy();
                    instanced = null;
                }

                if (instanced != null)
                {
                    float prestige = instanced.belonging.GetPrestige(null, false);
                    // Keeps the item only when its prestige lies in [limit, 1.25×limit) and
                    // durability exceeds 25; with limit 40, prestige 45 is kept, while 35 or 55
                    // triggers replacement.
                    if (limit <= prestige && instanced.durability > 25f && prestige < limit * 1.25f)
                        return prestige;

                    instanced.Destroy();
                }
            }

            for (int a = Manager<ItemManager>.Instance.types.Count - 1; a >= 0; a--)
            {
                IItemType type = Manager<ItemManager>.Instance.types[a];

                // During a raid, types whose flow gate is still closed are left out.
                if (type.definition.raidFlowGate != null && raiding && !Manager<FlowManager>.Instance.IsGateOpen(type.definition.raidFlowGate))
                    continue;

                if (type is InstancedItemType iit && (category == null || iit.Is(category)) && iit.equipmentSlot == slot && iit.exclusive == exclusive && iit.GetStat("Value") is InstancedItemStat valueStat)
                {
                    // bestCost is the type's minimum value scaled by this pawn's valuation, and
                    // worstCost is half of it; these bound the bias curve below.
                    float valuation = character.pawn.GetValuation(type);
                    float bestCost = valueStat.min * valuation;
                    float worstCost = bestCost * 0.5f;

                    // Bias estimations
                    float maxCost = Mathf.Min(limit, valueStat.max * valuation);

                    float bias = 0f;
                    // With a Value stat of min 20 and max 100 and valuation 1, bestCost is 20 and
                    // worstCost 10. A limit of 15 gives ((15−10)/10)^3 = 0.125. A limit of 60
                    // gives (1−40/80)^2 = 0.25. A limit of 100 or more gives 0, and so does any
                    // limit at or below 10.
                    if (maxCost > worstCost)
                    {
                        if (maxCost < bestCost)
                        {
                            // Low prestige gear available - avoid (at the exponent of its prestige, avoidance is very high for low values, and less pronounced for higher values).
                            bias = Mathf.Pow((maxCost - worstCost) / (bestCost - worstCost), 3f);
                        }
                        else
                        {
                            // High prestige gear available - push towards first half, avoiding equipping the highest.
                            bias = Mathf.Pow(1f - Mathf.Min((maxCost - bestCost) / (valueStat.max * valuation - bestCost), 1f), 2f);
                        }

                        // For valuable types, make bias stronger
                        bias *= valuation < 1f ? Mathf.Pow(valuation, 10f) : valuation;
                    }

                    // Selection
                    if (bias > 0f)
                    {
                        // Single-item weighted reservoir sampling: each biased type replaces the
                        // pick with probability bias/totalBias, so the final pick has probability
                        // proportional to its bias. The first biased type always wins its draw,
                        // which overrides any fallback pick.
                        totalBias += bias;

                        if (UnityEngine.Random.value * totalBias <= bias)
                        {
                            selected = type;
                            // A biased pick is costed at the full limit, so its quality is
                            // computed from the whole share.
                            selectedCost = limit;
                            selectedValuation = valuation;
                        }
                    }
                    else if (required && totalBias == 0f)
                    {
                        // Fallback for required slots while no type has positive bias: the type
                        // with the lowest bestCost/valuation, which equals its Value minimum, is
                        // chosen and costed at bestCost.
                        if (selected == null)
                        {
                            selected = type;
                            selectedCost = bestCost;
                            selectedValuation = valuation;
                        }
                        else
                        {
                            if (bestCost / valuation < selectedCost / selectedValuation)
                            {
                                selected = type;
                                selectedCost = bestCost;
                                selectedValuation = valuation;
                            }
                        }
                    }
                }
            }

            // For optional slots, types this pawn values at 0.5 or less are dropped;
            // selectedValuation also stays 0 when nothing was chosen.
            if (selectedValuation <= 0.5f && !required)
                selected = null;

            if (selected != null)
            {
                // Only instanced definitions produce an item; any other case falls through and
                // returns 0.
                if (selected.definition is InstancedItemType instancedType)
                {
                    // Abstract types are resolved to a concrete one using the pawn's item type
                    // preference.
                    if (!selected.IsConcrete())
                        selected = instancedType.ResolveType(null, new TypeResolutionScorer(character.pawn.ItemTypePreference));

                    // Divides the valuation back out to get a raw value for ValueToQuality; for
                    // example, cost 60 with valuation 1.5 gives 40.
                    float score = selectedCost / selectedValuation;
                    instancedType.ValueToQuality(score, out float itemMaterialPrestige, out float itemMaterialLuck);
                    InstancedItem item = instancedType.NewItem(selected, new InstancedItemInitializer(itemMaterialPrestige, itemMaterialLuck, new InstancedItemBuffInfluencer(character.pawn.ItemBuffPreference)));
                    // The item must be in this inventory and owned by the character before Equip
                    // places it in the slot.
                    item.SetInInventory(this);
                    item.belonging.SetOwner(character.belongings, BelongingFacet.OwnerChangeReason.General);
                    Equip(slot, item);

                    // The prestige of the created item, not the requested share, is what the
                    // caller deducts.
                    return item.belonging.GetPrestige();
                }
            }

            return 0f;
        }

        // Mages must fill the mage-tagged primary and cap; characters needing a crown must fill a
        // ruler-tagged cap.
        string forcedSlot = null;
        string exclusiveSlot = null;
        if (character.pawn.mage)
        {
            forcedSlot = "mage";
            exclusiveSlot = "mage";
        }
        else if (character.pawn.NeedsCrown())
            forcedSlot = "ruler";

        float ambition = character.pawn.GetClampedAmbition();
        // For example, a random 0.8 plus 0.5 for the player's party gives 1.3; multiplied by an
        // ambition of 50, that yields a budget of 65.
        float budget = OctoberMath.DistributedRandom(0.5f, 1f, 2f);
        if (character.pawn.party != null && character.pawn.party == Manager<KingdomManager>.Instance.playerParty)
            budget += 0.5f;
        budget *= ambition;

        float melee = character.stats.GetStatValue("Melee");
        float ranged = character.stats.GetStatValue("Ranged");

        // Baseline count of budget shares; the hat, the extra weapon slot and Outer each add one.
        // Since 1f / remaining-- reads the value before decrementing, with 8 shares the first slot
        // gets 1/8, the next 1/7, and so on.
        float remaining = 6f;
        bool hat = false;

        // A quarter of characters get a hat share, and every crown-needing character does.
        if (UnityEngine.Random.value < 0.25f || character.pawn.NeedsCrown())
        {
            hat = true;
            remaining += 1f;
        }

        ItemCategory bows = Manager<ItemManager>.Instance.GetCategoryById("Oct.Items.Categories.Gear.Weapons.Bows");

        // Budgets above 25 add a weapon share. Mages fill only Primary here, so one share is not
        // consumed and later slots receive smaller fractions.
        if (budget > 25f)
        {
            remaining += 1f;

            if (character.pawn.mage)
                budget -= ChooseItemTypeForSlot("Primary", Limit(budget, 1f / remaining--), true, exclusiveSlot, null);
            else if (ranged > melee)
            {
                // Ranged-leaning characters get a required bow in Secondary before their Primary.
                budget -= ChooseItemTypeForSlot("Secondary", Limit(budget, 1f / remaining--), true, null, bows);
                budget -= ChooseItemTypeForSlot("Primary", Limit(budget, 1f / remaining--), true, exclusiveSlot, null);
            }
            else
            {
                budget -= ChooseItemTypeForSlot("Primary", Limit(budget, 1f / remaining--), true, exclusiveSlot, null);
                // When ranged exceeds half of melee, the optional Secondary must be a bow;
                // otherwise any Secondary type may be chosen.
                if (ranged > melee * 0.5f)
                    budget -= ChooseItemTypeForSlot("Secondary", Limit(budget, 1f / remaining--), false, null, bows);
                else
                    budget -= ChooseItemTypeForSlot("Secondary", Limit(budget, 1f / remaining--), false, null, null);

            }
        }
        else
        {
            // Low budgets buy only a required Primary.
            budget -= ChooseItemTypeForSlot("Primary", Limit(budget, 1f / remaining--), true, exclusiveSlot, null);
        }

        // Since Random.value is at most 1, Outer is never considered at a budget of 200 or less,
        // and its chance grows with budget above that. It takes a fixed 16% share, and the added
        // share is not decremented.
        if (UnityEngine.Random.value * budget > 200f)
        {
            remaining += 1f;
            budget -= ChooseItemTypeForSlot("Outer", Limit(budget, 0.16f), false, null, null);;
        }

        // Lower, Upper and Feet are required, while Hands is optional.
        budget -= ChooseItemTypeForSlot("Lower", Limit(budget, 1f / remaining--), true, null, null);
        budget -= ChooseItemTypeForSlot("Upper", Limit(budget, 1f / remaining--), true, null, null);
        budget -= ChooseItemTypeForSlot("Feet", Limit(budget, 1f / remaining--), true, null, null);
        budget -= ChooseItemTypeForSlot("Hands", Limit(budget, 1f / remaining--), false, null, null);

        // The cap is required only when a forced tag applies; otherwise it is an optional slot for
        // the hat roll.
        if (hat || forcedSlot != null)
            budget -= ChooseItemTypeForSlot("Cap", Limit(budget, 1f / remaining--), forcedSlot != null, forcedSlot, null);

        // A bow in Secondary gets arrows owned by the faction's belongings. Unity's integer
        // Random.Range excludes its maximum, so the base is 3 or 4. A raid multiplies that by a
        // random factor of at least 1 that is bounded by difficulty, while other cases give 15 or
        // 20.
        if (!character.dead && GetEquipped("Secondary") is InstancedItem bow && bow.type.definition.Is(bows))
        {
            StackedItem ammo = Manager<ItemManager>.Instance.GetItemType("Wooden Arrows").NewItem() as StackedItem;
            ammo.belonging.SetOwner(character.faction.belongings, BelongingFacet.OwnerChangeReason.General);

            if (raiding)
                ammo.AddInstances(Mathf.RoundToInt(UnityEngine.Random.Range(3, 5) * Mathf.Max(1f, UnityEngine.Random.Range(1f, Manager<MomentManager>.Instance.difficulty))), 1f);
            else
                ammo.AddInstances(Mathf.RoundToInt(UnityEngine.Random.Range(3, 5)) * 5, 1f);

            ammo.SetInInventory(this);
            Equip("Ammo", ammo);
        }

        // Gear changed, so the portrait must be redrawn.
        character.portrait.MarkDirty();

        character.belongings.SupressBelongingMoraleRewards(false);

        character.wants.UpdateOffMapPrestige();
    }
    /// <summary>
    /// Keeps only items equipped in Upper, Lower, Hands or Feet. Every other item leaves the
    /// inventory: owned ones pass to the player faction and are dropped with a logged action, and
    /// ownerless ones are destroyed. Iteration runs backwards as items are removed.
    /// </summary>
    public void Imprisoned ()
    {
        for (int a = items.Count - 1; a >= 0; a--)
        {
            Item item = items[a];
            if (item.equippedInSlot != -1)
            {
                string slot = equipmentSlots[item.equippedInSlot].name;
                if (slot == "Upper" || slot == "Lower" || slot == "Hands" || slot == "Feet")
                    continue;
            }

            item.SetInInventory(null);

            if (item.belonging != null)
            {
                // The action label is decided before SetOwner changes the owning faction.
                string action = item.belonging.OwningFaction() != Manager<FactionManager>.Instance.playerFaction ? "siezed" : "abandoned";
                item.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                Manager<ItemManager>.Instance.DropItem(actor.pos, item, Ignored.No, Log.Added, action);
            }
            else
            {
                item.Destroy();
            }
        }
    }
    /// <summary>
    /// Unequipped items are dropped or destroyed as in Imprisoned; equipped items stay unless they
    /// have no belonging, in which case they are destroyed.
    /// </summary>
    public void DropSupplies ()
    {
        for (int a = items.Count - 1; a >= 0; a--)
        {
            Item item = items[a];
            if (item.equippedInSlot == -1)
            {
                item.SetInInventory(null);

                if (item.belonging != null)
                {
                    string action = item.belonging.OwningFaction() != Manager<FactionManager>.Instance.playerFaction ? "siezed" : "abandoned";
                    item.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General, true);
                    Manager<ItemManager>.Instance.DropItem(actor.pos, item, Ignored.No, Log.Added, action);
                }
                else
                {
                    item.Destroy();
                }
            }
            else if (item.belonging == null)
            {
                item.Destroy();
            }
        }
    }
    /// <summary>
    /// A duplicate slot is ignored; otherwise a null entry is appended so equipment stays
    /// index-aligned with equipmentSlots.
    /// </summary>
    public void AddSlot (CharacterEquipmentSlot slot)
    {
        if (equipmentSlots.Contains(slot))
            return;

        equipmentSlots.Add(slot);
        equipment.Add(null);
    }
    /// <summary>
    /// An item already in a slot is first unequipped there, with refresh. The first slot with the
    /// target name then has its occupant removed without refresh, because refresh happens once
    /// after the new item is placed. If no slot has that name, nothing is equipped.
    /// </summary>
    public void Equip(string slotName, Item item)
    {
        if (item.equippedInSlot != -1)
            Unequip(equipmentSlots[item.equippedInSlot].name);

        for (int a = 0; a < equipmentSlots.Count; a++)
        {
            CharacterEquipmentSlot slot = equipmentSlots[a];
            if (slot.name == slotName)
            {
                UnequipAt(a, false);
                equipment[a] = item;
                item.SetEquippedInSlot(a);

                if (character.charBeh != null)
                {
                    if (slot.refreshCosmetics)
                        character.charBeh.RefreshCosmetics();

                    InitBehavior(character.charBeh);
                }

                break;
            }
        }
    }
    /// <summary>
    /// Expects a valid index. It clears both the slot entry and the item's stored index, and
    /// optionally rebuilds behaviour and cosmetics. An item type the character is disallowed from
    /// holding is then dropped immediately, using the same ownership and log rules as
    /// DropEquipment.
    /// </summary>
    public void UnequipAt (int slotIndex, bool refresh = true)
    {
        if (equipment[slotIndex] != null)
        {
            Item removed = equipment[slotIndex];

            equipment[slotIndex].SetEquippedInSlot(-1);
            equipment[slotIndex] = null;

            if (refresh && character != null && character.charBeh != null)
            {
                InitBehavior(character.charBeh);
                if (equipmentSlots[slotIndex].refreshCosmetics)
                    character.charBeh.RefreshCosmetics();
            }

            if (character.IsDisallowedItemType(removed.type.definition.definition))
            {
                // Immediately drop it because it should not be there.
                removed.SetInInventory(null);

                if (character.faction != Manager<FactionManager>.Instance.playerFaction)
                {
                    if (removed.belonging != null)
                        removed.belonging.SetOwner(Manager<FactionManager>.Instance.playerFaction.belongings, BelongingFacet.OwnerChangeReason.General);

                    Manager<ItemManager>.Instance.DropItem(actor.pos, removed, Ignored.AwayFromHome, Log.Added, "dropped");
                }
                else
                {
                    Manager<ItemManager>.Instance.DropItem(actor.pos, removed, Ignored.No, Log.None);
                }
            }
        }
    }
    /// <summary>
    /// Unequips the first slot with this name, with refresh; an unknown name does nothing.
    /// </summary>
    public void Unequip(string slotName)
    {
        for (int a = 0; a < equipmentSlots.Count; a++)
        {
            if (equipmentSlots[a].name == slotName)
            {
                UnequipAt(a);
                return;
            }
        }
    }
    /// <summary>
    /// Returns null both for an empty slot and for an unknown slot name.
    /// </summary>
    public Item GetEquipped(string slotName)
    {
        for (int a = 0; a < equipmentSlots.Count; a++)
        {
            if (equipmentSlots[a].name == slotName)
            {
                return equipment[a];
            }
        }

        return null;
    }

    /// <summary>
    /// All pending equip commands are cancelled and rebuilt. For each evaluated slot, a scoring
    /// predicate picks the best candidate from world item actors and from this inventory. Inventory
    /// candidates are equipped directly, others get an EquipItemCommand, and when there is no
    /// candidate the current slot item is dropped. Afterwards a single return command is created or
    /// cancelled.
    /// </summary>
    public void EvaluateEquipment(bool micro = false)
    {
        // Walks from the end, which stays correct if cancelling removes the command through
        // EquipCommandDestroyed.
        for (int a = equipCommands.Count - 1; a >= 0; a--)
            equipCommands[a].Cancel();

        // Equip items.
        bool actionTaken = false;
        for (int a = 0; a < equipmentSlots.Count; a++)
        {
            CharacterEquipmentSlot slot = equipmentSlots[a];
            if (!slot.evaluateEquipment)
                continue;

            Item equipment = GetEquipped(slot.name);
            // The default of −10 lets a command run immediately; a priority of 5 only queues it.
            float priority = -10f;
            ItemScorePred pred;

            // Ammo is considered only when Secondary holds an instanced item with a Damage stat.
            if (slot.name == "Ammo")
            {
                if (!(GetEquipped("Secondary") is InstancedItem bow) || !bow.HasStat("Damage"))
                    continue;

                float currentAmount = 0f;
                if (equipment is StackedItem stacked)
                    currentAmount = stacked.instances.Count * 1f / stacked.stackedType.stackLimit;

                // Returning −1 rejects an item and 0 ignores it. Otherwise the score is 10×stack
                // value, plus 1 for each of being unequipped and being a full stack when held in
                // an inventory, or plus inverse distance for world items. A full, unequipped stack
                // of value 2 scores 22.
                pred = (item) =>
                {
                    if (item.destroyed)
                        Debug.Log("Destroyed");

                    if (item.partial)
                        return 0f;

                    if (item.type.definition.equipmentSlot != slot.name)
                        return 0f;

                    if (character.IsDisallowedItemType(item.type))
                        return -1f;

                    if (item.inActor != null && !item.inActor.CanPathTo(character))
                        return -1f;

                    if (!(item.type.definition is StackedItemType stack))
                        return 0f;

                    // Ammo counts only when owned by the character's faction.
                    if (item.belonging.owner != character.faction.belongings)
                        return -1f;

                    float score = 10f * stack.value;

                    if (item.inInventory != null)
                    {
                        if (item.equippedInSlot == -1)
                            score += 1f;

                        if ((item as StackedItem).instances.Count == stack.stackLimit)
                            score += 1f;
                    }
                    else
                    {
                        score += 1f / (item.inActor.pos - character.pos).magnitude;
                    }

                    return score;
                };

                equipment = BestEquipmentCandidate(pred);

                priority = currentAmount >= 0.5f ? 5f : -10f;
            }
            else
            {
                // Faction-owned gear must belong to this character's faction. With no world actor
                // it scores int.MaxValue, which beats any distance-based score; world items score
                // by inverse distance. Personally owned gear must belong to this character,
                // scoring 10000 when force-equipped and otherwise 1 plus the prestige this pawn
                // sees in it.
                pred = (item) =>
                {
                    if (item.destroyed)
                    {
                        Debug.Log("Destroyed");
                        return 0f;
                    }

                    if (item.partial)
                        return 0f;

                    if (item.type.definition.equipmentSlot != slot.name)
                        return 0f;

                    if (item.belonging == null)
                        return 0f;

                    if (character.IsDisallowedItemType(item.type))
                        return -1f;

                    if (item.inActor != null && !item.inActor.CanPathTo(character))
                        return -1f;

                    if (item.belonging.factionOwnership)
                    {
                        if (item.belonging.owner != character.faction.belongings)
                            return -1f;

                        if (item.inActor == null)
                            return int.MaxValue;

                        return 1f / (item.inActor.pos - character.pos).magnitude;
                    }
                    else
                    {
                        if (item.belonging.owner != character.belongings)
                            return -1f;

                        if (item.belonging.forceEquip)
                            return 10000f;

                        return 1 + item.belonging.GetPrestige(character.pawn);
                    }
                };

                equipment = BestEquipmentCandidate(pred);

                // A torch for a character with a Light stat is queued at priority 5 rather than
                // executed immediately.
                if (slot.name == "Torch" && character.stats.GetStatValue("Light") > 0f)
                    priority = 5f;
            }

            

            // An inventory candidate that already sits in some slot is left where it is; only an
            // unequipped one is equipped here.
            if (equipment != null)
            {
                if (equipment.inInventory == this)
                {
                    if (equipment.equippedInSlot == -1)
                        Equip(slot.name, equipment);
                }
                else
                {
                    EquipItemCommand cmd = new EquipItemCommand(character, equipment.inActor);
                    cmd.SetPriority(priority);
                    equipCommands.Add(cmd);
                    cmd.onDestroy += EquipCommandDestroyed;
                    // At most one command starts per evaluation, and only for characters not under
                    // direct control whose command has negative priority.
                    if (!actionTaken && !character.controlled && priority < 0f && character.commands.AttemptExecute(cmd, micro, false))
                        actionTaken = true;
                }
            }
            else
            {
                // With no acceptable candidate, whatever the slot holds is dropped.
                DropEquipment(slot.name);
            }
        }

        // Return items.
        bool needReturn = false;
        // A return is needed once any unequipped, faction-owned item has passed its returnAfter
        // time.
        foreach (Item item in items)
        {
            if (item.equippedInSlot == -1 && item.belonging != null && (item.belonging.factionOwnership || item.belonging.owner.actor is Faction))
            {
                if (Manager<TimeManager>.Instance.seconds > item.returnAfter)
                {
                    needReturn = true;
                    break;
                }
            }
        }

        // The return command is created lazily and only once; it is cancelled when no item is due.
        if (needReturn)
        {
            if (returnCommand == null)
            {
                returnCommand = new ReturnItemsCommand(character);
                returnCommand.onDestroy += ReturnCommandDestroyed;
            }
        }
        else if (returnCommand != null)
            returnCommand.Cancel();
    }

    /// <summary>
    /// For each slot, this syncs cosmetics on the character behaviour with the equipped item. A
    /// whole-item cosmetic (bitSlot null) that is stale is destroyed together with every cosmetic
    /// in that slot, including bit cosmetics, and rebuilt. A current one only has its bone updated
    /// for the drawn state.
    /// </summary>
    public override void InitBehavior(ActorBehavior behavior)
    {
        CharacterBehavior characterBehavior = behavior as CharacterBehavior;
        if (characterBehavior != null)
        {
            for (int a = 0; a < equipmentSlots.Count; a++)
            {
                CharacterEquipmentSlot slot = equipmentSlots[a];
                Item item = equipment[a];

                // Scan for existing behavior, destroy if it exists, but is outdated.
                CharacterCosmeticBehavior existingBeh = null;
                if (characterBehavior != null)
                {
                    // If several whole-item cosmetics match, the last one visited is used.
                    characterBehavior.VisitCosmetics((cosmeticBeh) =>
                    {
                        if (cosmeticBeh.slot == slot && cosmeticBeh.bitSlot == null)
                        {
                            existingBeh = cosmeticBeh;
                        }
                    });
                }

                if (existingBeh != null)
                {
                    // Destroy if outdated.
                    if (item == null || existingBeh.sourceItem != item)
                    {
                        characterBehavior.VisitCosmetics((cosmeticBeh) =>
                        {
                            if (cosmeticBeh.slot == slot)
                                GameObject.Destroy(cosmeticBeh.gameObject);
                        });

                        behavior.RenderersDirty();
                    }
                    // Handle drawn/undrawn.
                    else
                    {
                        characterBehavior.VisitCosmetics((cosmeticBeh) =>
                        {
                            if (cosmeticBeh.slot == slot)
                            {
                                if (cosmeticBeh is StaticCharacterCosmeticBehavior staticCosmeticBeh)
                                {
                                    string bone = slot.bone;
                                    // The drawn slot moves to a hand bone: the left hand for
                                    // Secondary and the right hand for anything else.
                                    if (slot.name == drawnSlot)
                                        bone = drawnSlot == "Secondary" ? "LeftHandSlot" : "RightHandSlot";

                                    if (staticCosmeticBeh.boneName != bone)
                                        staticCosmeticBeh.SetBone(bone);
                                }
                            }
                        });

                        // The cosmetic is still current, so the item re-initializes on the whole
                        // behaviour and the rebuild below is skipped.
                        item.InitBehavior(behavior);

                        continue;
                    }
                }

                if (item != null)
                {
                    // Prepare the cosmetics upon need.

                    CharacterCosmetic cosmetic = null;

                    InstancedItem instancedItem = item as InstancedItem;

                    // A variant's cosmetic takes precedence over the type's cosmetic.
                    if (item.type.definition.equipmentCosmetic != null)
                        cosmetic = item.type.definition.equipmentCosmetic;
                    
                    if (instancedItem != null && instancedItem.variant != null)
                        cosmetic = instancedItem.variant.equipmentCosmetic;

                    CharacterCosmeticBehavior newBeh = null;
                    if (cosmetic != null)
                        newBeh = OctBehavior.InstantiatePrefab<CharacterCosmeticBehavior>(cosmetic.prefab);

                    if (instancedItem != null)
                    {
                        // Each material is swapped for the substance's instance unless its name is
                        // listed in nonSubstanceMaterials; the copied sharedMaterials array must
                        // be assigned back to take effect.
                        if (newBeh != null && instancedItem.substance != null)
                        {
                            foreach (Renderer renderer in newBeh.renderers)
                            {
                                Material[] materials = renderer.sharedMaterials;
                                for (int b = 0; b < materials.Length; b++)
                                {
                                    if (!instancedItem.instancedType.nonSubstanceMaterials.Contains(materials[b].name))
                                        materials[b] = instancedItem.substance.GetMaterialInstance(renderer, ManagerBehavior.Instance.CharacterCosmeticShader, materials[b]);
                                }

                                renderer.sharedMaterials = materials;
                            }
                        }

                        if (instancedItem.bits != null)
                        {
                            // A bits-only item with no base cosmetic gets an empty object with a
                            // static cosmetic behaviour to parent its bits.
                            if (newBeh == null)
                            {
                                GameObject go = new GameObject(instancedItem.name);
                                newBeh = go.AddComponent<StaticCharacterCosmeticBehavior>();
                            }

                            foreach (KeyValuePair<string, InstancedItemBitInstance> kvp in instancedItem.bits)
                            {
                                // Bits with their own equipment cosmetic become separate slot
                                // cosmetics marked with bitSlot, so the whole-item scan above
                                // skips them while the slot-wide destroy still removes them.
                                if (kvp.Value.bit.equipmentCosmetic != null)
                                {
                                    CharacterCosmeticBehavior bitBeh = OctBehavior.InstantiatePrefab<CharacterCosmeticBehavior>(kvp.Value.bit.equipmentCosmetic.prefab);
                                    bitBeh.slot = slot;
                                    bitBeh.bitSlot = kvp.Value.bit.slot;
                                    bitBeh.cosmetic = kvp.Value.bit.equipmentCosmetic;
                                    bitBeh.sourceItem = item;

                                    if (bitBeh is StaticCharacterCosmeticBehavior staticBitBeh)
                                    {
                                        string bone = slot.bone;
                                        if (slot.name == drawnSlot)
                                            bone = equipment[a].type.definition.equipmentSlot == "Secondary" ? "LeftHandSlot" : "RightHandSlot";
                                        staticBitBeh.SetBone(bone);
                                    }

                                    bitBeh.SetCharacter(characterBehavior);
                                }
                                else
                                {
                                    // Other bits are parented under the item's cosmetic, and the
                                    // first collider found among them is removed.
                                    InstancedItemBitBehavior bitBeh = OctBehavior.InstantiatePrefab<InstancedItemBitBehavior>(kvp.Value.bit.prefab);

                                    bitBeh.transform.SetParent(newBeh.transform, false);

                                    Collider cldr = bitBeh.GetComponentInChildren<Collider>();
                                    if (cldr != null)
                                        GameObject.Destroy(cldr);

                                    if (kvp.Value.bit != null)
                                    {
                                        foreach (Renderer renderer in bitBeh.renderers)
                                        {
                                            if (kvp.Value.substance != null)
                                            {
                                                Material[] materials = renderer.sharedMaterials;

                                                for (int b = 0; b < materials.Length; b++)
                                                {
                                                    InstancedItemSubstance instancedItemSubstance = kvp.Value.substance;
                                                    InstancedItemBitInlay instancedItemBitInlay = kvp.Value.inlay;
                                                    // A per-material substance variant, or else a
                                                    // secondary substance, overrides the bit's
                                                    // substance, and either one disables the inlay.
                                                    string substanceVariant = kvp.Value.bit.GetSubstanceVariant(materials[b].name);
                                                    if (substanceVariant != null)
                                                    {
                                                        instancedItemSubstance = instancedItemSubstance.GetVariant(substanceVariant);
                                                        instancedItemBitInlay = null;
                                                    }
                                                    else
                                                    {
                                                        InstancedItemSubstance alway = kvp.Value.bit.GetSecondarySubstance(materials[b].name);
                                                        if (alway != null)
                                                        {
                                                            instancedItemSubstance = alway;
                                                            instancedItemBitInlay = null;
                                                        }
                                                    }

                                                    materials[b] = instancedItemSubstance.GetMaterialInstance(renderer, ManagerBehavior.Instance.CharacterCosmeticShader, materials[b], instancedItemBitInlay);
                                                }

                                                renderer.sharedMaterials = materials;
                                            }

                                            Color col = kvp.Value.primaryColor;
                                            MaterialPropertyBlock propBlock = OctBehavior.GetMatProps(renderer);
                                            // Colours go through a property block: primary in
                                            // _InstanceColor0, secondary in _InstanceColor1, and
                                            // secondary substances from _InstanceColor2 upward, so
                                            // two of them fill slots 2 and 3.
                                            propBlock.SetColor("_InstanceColor0", kvp.Value.primaryColor);

                                            col = kvp.Value.secondaryColor;
                                            propBlock.SetColor("_InstanceColor1", kvp.Value.secondaryColor);

                                            if (kvp.Value.secondarySubstances != null)
                                            {
                                                for (int c = 0; c < kvp.Value.secondarySubstances.Count; c++)
                                                    propBlock.SetColor("_InstanceColor" + (c + 2), kvp.Value.secondarySubstances[c].color);
                                            }

                                            renderer.SetPropertyBlock(propBlock);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (newBeh != null)
                    {
                        newBeh.slot = slot;
                        newBeh.cosmetic = cosmetic;
                        newBeh.sourceItem = item;

                        if (newBeh is StaticCharacterCosmeticBehavior staticNewBeh)
                        {
                            string bone = slot.bone;
                            // Here the hand is chosen from the item definition's own equipment
                            // slot rather than from the drawn slot's name.
                            if (slot.name == drawnSlot)
                                bone = equipment[a].type.definition.equipmentSlot == "Secondary" ? "LeftHandSlot" : "RightHandSlot";
                            staticNewBeh.SetBone(bone);
                        }

                        newBeh.SetCharacter(characterBehavior);

                        behavior.RenderersDirty();

                        // The item then initializes itself on its new cosmetic behaviour rather
                        // than on the character behaviour.
                        item.InitBehavior(newBeh);
                    }
                }
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (character.offMap)
            return;

        if (character.dead)
            return;

        if (character.faction == Manager<FactionManager>.Instance.playerFaction)
        {
            // Skipped during the intro, and also while any equip command has an executor. The next
            // check is scheduled 0–5 seconds later even when the evaluation was skipped.
            if (!ManagerBehavior.Instance.isIntro && Manager<TimeManager>.Instance.seconds > nextEquipmentEvaluation)
            {
                bool canEvaluateEquipment = true;
                foreach (EquipItemCommand cmd in equipCommands)
                {
                    if (cmd.executor != null)
                        canEvaluateEquipment = false;
                }

                if (canEvaluateEquipment)
                    EvaluateEquipment();

                nextEquipmentEvaluation = Manager<TimeManager>.Instance.seconds + UnityEngine.Random.value * 5f;
            }
        }
        else
        {
            // Non-player characters have any pending return and equip commands cancelled on every
            // tick.
            if (returnCommand != null)
                returnCommand.Cancel();

            for (int a = equipCommands.Count - 1; a >= 0; a--)
                equipCommands[a].Cancel();
        }
    }

    /// <summary>
    /// Scores the best world item actor and the best inventory item with the same predicate; the
    /// world item wins only with a strictly higher score, so ties keep the inventory item.
    /// </summary>
    Item BestEquipmentCandidate (ItemScorePred pred)
    {
        ItemActor bestActor = Manager<ItemManager>.Instance.BestActorByItemScorePred(pred);
        Item best = BestByItemScorePred(pred);
        if (best != null)
        {
            if (bestActor != null && pred(bestActor.item) > pred(best))
                best = bestActor.item;
        }
        else if (bestActor != null)
            best = bestActor.item;

        return best;
    }
}

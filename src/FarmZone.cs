/*
 * Runs a farm zone: it lays a staggered grid of slots over its tiles, keeps one plant and one
 * pending command per slot, and holds loose plants that stand on its tiles outside any slot.
 * Setting a type or adding or removing a tile marks the zone dirty with FarmingManager, which
 * later calls Clean. Clean adopts foliage on the tiles, drops slots that no longer fit or belong
 * to an old type, turns fitting loose plants into slots and adds empty slots. Tick, called by the
 * manager for zones not waiting on Clean, computes status and canPlant and issues or cancels cut,
 * till, plant and pick commands. The slots dictionary and the slotPoses list hold the same keys
 * and change together.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class FarmZone : Zone
{
    /// <summary>
    /// Slot state is a value type, so code that changes a slot copies it out of slots, edits the
    /// copy and stores it back, as SetFoliage and Tick do; editing the copy alone changes nothing.
    /// </summary>
    private struct FarmSlot
    {
        public Foliage foliage;
        public Command command;
        /// <summary>
        /// Jittered world position picked in Clean; Fits re-checks it on each Clean and
        /// GetSlotPosition hands it out.
        /// </summary>
        public Vector3 pos;
    }


    /// <summary>
    /// Crop grown here; while null, Tick reports No Type, Clean builds no slots and VisitProperties
    /// shows only the type choice, the status and Destroy.
    /// </summary>
    public FoliageType foliageType { get; private set; }
    /// <summary>
    /// Type the current slots were laid out for; when it differs from foliageType, Clean drops
    /// every slot, and it records the new type at its end.
    /// </summary>
    private FoliageType slotFoliageType = null;
    /// <summary>
    /// Null when the behavior is absent or is not a FarmZoneBehavior, which Tick checks before
    /// setting the icon.
    /// </summary>
    protected FarmZoneBehavior farmBeh { get { return behavior as FarmZoneBehavior; } }


    /// <summary>
    /// Marks the zone dirty so that Clean lays out the slots again on a later manager tick, and
    /// resets the harvest choice. The stage loop stops at a stage named Ripe and otherwise ends on
    /// the last stage: stages Flower, Green, Ripe, Dry give Ripe; stages Flower, Green give Green;
    /// no fruit type or no stages leave Never.
    /// </summary>
    public void SetFoliageType(FoliageType foliageType)
    {
        this.foliageType = foliageType;
        Manager<FarmingManager>.Instance.MarkDirty(this);

        // preselect latest stage
        harvest = "Never";
        if (foliageType != null && foliageType.fruitType != null)
            foreach (FruitStage stage in foliageType.fruitType.stages)
            {
                if (stage.name == "Ripe")
                {
                    harvest = stage.name;
                    break;
                }

                harvest = stage.name;
            }

        // Refreshes the details panel only when this zone is selected, so the new type and harvest
        // option show at once.
        if (Manager<SelectionManager>.Instance.selected.Contains(this.behavior))
            Manager<SelectionManager>.Instance.RefreshSelectedDetails();
    }


    /// <summary>
    /// Stage name chosen in ClickedHarvest or SetFoliageType; Tick picks fruit whose stage index is
    /// at least the index of this name.
    /// </summary>
    public string harvest { get; private set; } = "Never";


    public void SetHarvest(string option, object obj)
    {
        harvest = option;
    }


    private Dictionary<TilePos, FarmTileCommand> tileCommands = new Dictionary<TilePos, FarmTileCommand>();
    

    /// <summary>
    /// A tile holds one command; storing a new one cancels the one it replaces.
    /// </summary>
    public void SetTileCommand(TilePos tile, FarmTileCommand command)
    {
        FarmTileCommand oldCmd;
        if (tileCommands.TryGetValue(tile, out oldCmd))
            oldCmd.Cancel();
        tileCommands[tile] = command;
    }


    /// <summary>
    /// Drops the tile's entry, if any, without cancelling the stored command.
    /// </summary>
    public void ClearTileCommand(TilePos tile, FarmTileCommand command)
    {
        FarmTileCommand oldCmd;
        if (tileCommands.TryGetValue(tile, out oldCmd))
            tileCommands.Remove(tile);
    }


    /// <summary>
    /// Same keys as slots, kept as a list so Tick and Clean can walk it by index from the end while
    /// Clean removes entries; it is not saved and PostLoad rebuilds it.
    /// </summary>
    [OctSaveIgnoreField]
    private List<FarmSlotPos> slotPoses = new List<FarmSlotPos>();
    /// <summary>
    /// Plants on the zone's tiles that belong to this farm but to no slot; Tick may issue cut
    /// commands for them and Clean turns fitting ones into slots.
    /// </summary>
    private List<Foliage> looseFoliage = new List<Foliage>();
    private Dictionary<FarmSlotPos, FarmSlot> slots = new Dictionary<FarmSlotPos, FarmSlot>();


    /// <summary>
    /// Colored text computed in Tick, or null when there is nothing to report.
    /// </summary>
    public string status { get; private set; }
    /// <summary>
    /// Recomputed on each Tick; AddTile and RemoveTile clear it so no planting starts before the
    /// next Tick rechecks the tiles.
    /// </summary>
    public bool canPlant { get; private set; }


    /// <summary>
    /// New zones register with FarmingManager for ticks and cleaning.
    /// </summary>
    public FarmZone(ZoneType type) : base(type)
    {
        Manager<FarmingManager>.Instance.AddFarm(this);
    }


    public FarmZone(OctSaveInitializer initializer) : base(initializer)
    {
    }


    /// <summary>
    /// slotPoses is not saved, so it is rebuilt from the loaded slot keys before the base load step
    /// runs; its order then follows the dictionary, not the order in which slots were added.
    /// </summary>
    public override void PostLoad()
    {
        slotPoses = slots.Keys.ToList();
        base.PostLoad();
    }


    /// <summary>
    /// Releases every plant and command before the base teardown: loose plants lose their farm,
    /// slotted plants lose both slot and farm, slot and tile commands are cancelled and both slot
    /// collections are emptied.
    /// </summary>
    protected override void Destroyed()
    {
        Manager<FarmingManager>.Instance.RemoveFarm(this);

        foreach (Foliage folg in looseFoliage)
            folg.SetFarm(null);
        looseFoliage.Clear();

        foreach (FarmSlotPos slot in slotPoses)
        {
            FarmSlot slt = slots[slot];
            if (slt.foliage != null)
            {
                slt.foliage.SetFarmSlotPos(FarmSlotPos.Invalid);
                slt.foliage.SetFarm(null);
            }
            if (slt.command != null)
                slt.command.Cancel();
        }

        slots.Clear();
        slotPoses.Clear();

        // Iterates a copy of the commands, so the loop is not broken if a cancel changes
        // tileCommands.
        foreach (FarmTileCommand cmd in tileCommands.Values.ToList())
            cmd.Cancel();

        base.Destroyed();
    }


    /// <summary>
    /// True when the square of side farmingSpacing centered on pos, in x and z, is covered by zone
    /// tiles at height round(pos.y), checking every tile from the TilePos of the low corner to that
    /// of the high corner. With spacing 2 and pos (5.3, 0.2, 5.3) the corners are (4.3, 0.2, 4.3)
    /// and (6.3, 0.2, 6.3). Needs a non-null foliageType.
    /// </summary>
    private bool Fits(Vector3 pos)
    {
        TilePos a = (TilePos)(pos - new Vector3(foliageType.farmingSpacing * 0.5f, 0, foliageType.farmingSpacing * 0.5f));
        TilePos b = (TilePos)(pos + new Vector3(foliageType.farmingSpacing * 0.5f, 0, foliageType.farmingSpacing * 0.5f));
        for (int x = a.x; x <= b.x; ++x)
            for (int z = a.z; z <= b.z; ++z)
                if (!tiles.Contains(new TilePos(x, Mathf.RoundToInt(pos.y), z)))
                    return false;
        return true;
    }


    public override void AddTile(TilePos tile)
    {
        // A new tile may be untilled or may change which slots fit, so the zone is marked for a
        // rebuild and planting waits for the next Tick.
        base.AddTile(tile);
        Manager<FarmingManager>.Instance.MarkDirty(this);
        canPlant = false;
    }


    public override void RemoveTile(TilePos tile)
    {
        base.RemoveTile(tile);
        // After destruction only the base removal runs; no command is cancelled and the zone is
        // not marked dirty again.
        if (!destroyed)
        {
            FarmTileCommand cmd;
            if (tileCommands.TryGetValue(tile, out cmd))
                cmd.Cancel();

            Manager<FarmingManager>.Instance.MarkDirty(this);
            canPlant = false;
        }
    }


    /// <summary>
    /// Fills the details panel. With a type set, it counts slots and plants, lists harvest, cut,
    /// plant and till commands, and sums the expected items per fruit stage.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        visitor.VisitSharedChoiceProperty("Type", foliageType != null ? foliageType.farmName : "None", ClickedPlantType, true, true);
        if (status != null)
            visitor.VisitSingleTextProperty("Status", status);
        if (foliageType != null)
        {
            int[] harvested = null;
            if (foliageType.fruitType != null)
                harvested = new int[foliageType.fruitType.stages.Count];
            int plantCnt = 0;
            foreach (KeyValuePair<FarmSlotPos, FarmSlot> slotKvp in slots)
            {
                if (slotKvp.Value.foliage != null)
                {
                    ++plantCnt;
                    if (slotKvp.Value.foliage.fruit != null && slotKvp.Value.foliage.fruit.stage != null)
                    {
                        int ind = foliageType.fruitType.StageIndex(slotKvp.Value.foliage.fruit.stage.name);
                        if (ind >= 0 && ind < harvested.Length)
                        {
                            // Expected items for a stage are the fruit count times the faction's
                            // average Foraging yield at that stage's harvest difficulty, rounded:
                            // 3 fruit at an average yield of 1.4 add 4.
                            harvested[ind] += Mathf.RoundToInt(slotKvp.Value.foliage.fruit.fruit * Manager<FactionManager>.Instance.GetAverageYield("Foraging", slotKvp.Value.foliage.fruit.stage.harvestDifficulty));
                            // The Harvest entry appears only for stages with a positive yield.
                            if (slotKvp.Value.foliage.fruit.stage.yield > 0.0f)
                                visitor.VisitSharedCommandProperty("Harvest " + slotKvp.Value.foliage.fruit.stage.name, null, slotKvp.Value.foliage.fruit.pickCommand, true);
                        }
                    }
                    if (slotKvp.Value.foliage.cutCommand != null)
                        visitor.VisitSharedCommandProperty("Cut", null, slotKvp.Value.foliage.cutCommand, true);
                }
                else
                {
                    // An empty slot shows its command only when that command is a plant command.
                    PlantFoliageCommand cmd = slotKvp.Value.command as PlantFoliageCommand;
                    if (cmd != null)
                        visitor.VisitSharedCommandProperty("Plant", null, cmd, true);
                }
            }
            foreach (KeyValuePair<TilePos, FarmTileCommand> kvp in tileCommands)
            {
                TillSoilCommand cmd = kvp.Value as TillSoilCommand;
                if (cmd != null)
                    visitor.VisitSharedCommandProperty("Till", null, cmd, true);
            }
            // Slots counts empty slots too, so Slots minus Plants is the number still to plant.
            visitor.VisitSummedIntProperty("Slots", slots.Count);
            visitor.VisitSummedIntProperty("Plants", plantCnt);
            // Totals are shown only for stages that produce an item, the same stages that
            // ClickedHarvest offers.
            if (foliageType.fruitType != null)
                for (int i = 0; i < foliageType.fruitType.stages.Count; ++i)
                    if (foliageType.fruitType.stages[i].itemType != null)
                        visitor.VisitSummedIntProperty(foliageType.fruitType.stages[i].name, harvested[i], true);
            visitor.VisitSharedChoiceProperty("Harvest", harvest, ClickedHarvest, true, true);
        }
        visitor.VisitSharedButtonProperty("Destroy", Destroy, true);
    }


    public override string GetName()
    {
        if (foliageType != null)
            return foliageType.farmName + " Farm";
        return "Farm";
    }


    /// <summary>
    /// Order matters: canPlant starts true and each later check can only clear it. status keeps the
    /// first message set: season problems come first, then the first blocked slot command, then Too
    /// Late to Plant.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);

        canPlant = true;
        status = null;

        Texture icon = null;

        if (foliageType == null)
        {
            status = UIManager.ColorText("No Type", ManagerBehavior.Instance.badUIColor);
            icon = ItemUIAssets.Instance.errorIcon;
        }
        else
        {
            // A type without season data here and a type with no growth both read Out of Season
            // and stop planting.
            FoliageSeason season = Manager<FoliageManager>.Instance.GetFoliageSeason(foliageType);
            if (season == null)
            {
                status = UIManager.ColorText("Out of Season", ManagerBehavior.Instance.badUIColor);
                icon = ItemUIAssets.Instance.errorIcon;
                canPlant = false;
            }
            else if (season.growRate <= 0.0f)
            {
                status = UIManager.ColorText("Out of Season", ManagerBehavior.Instance.badUIColor);
                icon = ItemUIAssets.Instance.errorIcon;
                canPlant = false;
            }
            else
            {
                bool toLate = false;
                // toLate is set when a slot is still empty; the loop stops at the first slot whose
                // command is blocked and shows that command's status.
                foreach (KeyValuePair<FarmSlotPos, FarmSlot> slot in slots)
                {
                    if (slot.Value.foliage == null)
                        toLate = true;
                    if (slot.Value.command != null && slot.Value.command.blocked)
                    {
                        CommandStatus cmdStatus = slot.Value.command.GetStatus();
                        status = cmdStatus.status;
                        icon = ItemUIAssets.Instance.errorIcon;
                        break;
                    }
                }

                // With an empty slot while cycleYear equals CycleLength, planting stops if the
                // next season has no data for this type or no growth for it.
                if (toLate && Manager<TimeManager>.Instance.cycleYear == Manager<TimeManager>.Instance.CycleLength)
                {
                    Season nextSeason = Manager<TimeManager>.Instance.NextSeason();
                    FoliageSeason nextSaeasonData;
                    if ((nextSaeasonData = foliageType.GetSeason(nextSeason.name)) != null)
                    {
                        if (nextSaeasonData.growRate <= 0.0f)
                        {
                            canPlant = false;
                            if (status == null)
                            {
                                status = UIManager.ColorText("Too Late to Plant", ManagerBehavior.Instance.badUIColor);
                                icon = ItemUIAssets.Instance.errorIcon;
                            }
                        }
                    }
                    else
                    {
                        canPlant = false;
                        if (status == null)
                        {
                            status = UIManager.ColorText("Too Late to Plant", ManagerBehavior.Instance.badUIColor);
                            icon = ItemUIAssets.Instance.errorIcon;
                        }
                    }

                }
            }
        }

        // A null icon removes the world icon, so a farm with nothing to report shows none.
        if (farmBeh != null)
            farmBeh.SetIcon(icon);

        // A loose plant gets a cut command when its type has no plantItemFilter or when the farm
        // has a type, and each such plant blocks planting this tick; with no farm type, loose
        // plants of a plantable type are left standing.
        foreach (Foliage foliage in looseFoliage)
        {
            if (foliage.type.plantItemFilter == null || foliageType != null)
            {
                foliage.GetOrIssueCutCommand();
                canPlant = false;
            }
        }

        // Each tile needs tilledSoil in the tile below it. A tile that lacks it blocks planting; a
        // non-till command on it is cancelled and a TillSoilCommand is created unless one is
        // already stored. The new command is not stored in this method.
        foreach (TilePos pos in tiles)
        {
            TilePos soil = pos + TilePos.StepYNeg;
            if (Manager<TerrainManager>.Instance.TileSubstance(soil) != Manager<FarmingManager>.Instance.tilledSoil)
            {
                canPlant = false;
                FarmTileCommand cmd;
                if (tileCommands.TryGetValue(pos, out cmd) && !(cmd is TillSoilCommand))
                {
                    cmd.Cancel();
                    cmd = null;
                }
                if (cmd == null)
                    new TillSoilCommand(Manager<FactionManager>.Instance.playerFaction, this, pos);
            }
        }

        if (foliageType != null)
        {
            // Walks the slots by index from the end. An empty slot gets a plant command when
            // planting is allowed and it has none, and otherwise its plant command is cancelled. A
            // fruiting plant gets a pick command when it bears fruit at or past the harvest stage,
            // and otherwise its pick command is cancelled. A plant without fruit loses its cut
            // command when planting is allowed.
            for (int i = slotPoses.Count - 1; i >= 0; --i)
            {
                FarmSlotPos slotPos = slotPoses[i];
                FarmSlot slot = slots[slotPos];
                if (slot.foliage == null)
                {
                    if (canPlant)
                    {
                        if (slot.command == null)
                        {
                            // slot is a copy, so the new command is written back into slots.
                            slot.command = new PlantFoliageCommand(Manager<FactionManager>.Instance.playerFaction, this, slotPos);
                            slots[slotPos] = slot;
                        }
                    }
                    else
                    {
                        PlantFoliageCommand cmd = slot.command as PlantFoliageCommand;
                        if (cmd != null)
                            cmd.Cancel();
                    }
                }
                else if (slot.foliage.fruit != null)
                {
                    bool harvest = false;
                    // With stages Flower, Green, Ripe and harvest set to Green, a plant at Ripe
                    // with 2 fruit is picked and one at Flower is not.
                    if (slot.foliage.fruit.fruit > 0 && slot.foliage.fruit.stage != null && slot.foliage.fruit.fruitType.StageIndex(slot.foliage.fruit.stage.name) >= slot.foliage.fruit.fruitType.StageIndex(this.harvest))
                        harvest = true;
                    if (harvest)
                        slot.foliage.fruit.GetOrIssuePickCommand();
                    else if (slot.foliage.fruit.pickCommand != null)
                        slot.foliage.fruit.pickCommand.Cancel();
                }
                else if (canPlant)
                {
                    if (slot.foliage.cutCommand != null)
                        slot.foliage.cutCommand.Cancel();
                }
            }
        }
    }


    /// <summary>
    /// Rebuilds the layout in four steps whose order matters: adopt foliage on the tiles as loose,
    /// drop invalid slots, turn fitting loose plants into slots, then fill the remaining grid cells
    /// with empty slots. A plant freed from a dropped slot can be taken into the new grid in the
    /// same call.
    /// </summary>
    public void Clean()
    {
        foreach (TilePos pos in tiles)
            Manager<FoliageManager>.Instance.VisitFoliageAt(pos, fol =>
            {
                // Foliage already owned by this farm, loose or slotted, is skipped; foliage of
                // another farm is taken from that farm first.
                if (fol.farm != this)
                {
                    if (fol.farm != null)
                        fol.farm.RemoveFolaige(fol);

                    fol.SetFarm(this);
                    looseFoliage.Add(fol);
                }
            });

        for (int i = slotPoses.Count - 1; i >= 0; --i)
        {
            FarmSlotPos slotPos = slotPoses[i];
            FarmSlot slot = slots[slotPos];

            bool failed = false;
            // A type change fails every slot; otherwise a slot fails when its square no longer
            // lies on the zone's tiles.
            if (slotFoliageType != foliageType)
                failed = true;
            else if (!Fits(slot.pos))
                failed = true;

            if (failed)
            {
                // A failed slot's plant stays as a loose plant if it still stands on a zone tile,
                // and otherwise it leaves the farm.
                if (slot.foliage != null)
                {
                    slot.foliage.SetFarmSlotPos(FarmSlotPos.Invalid);
                    if (tiles.Contains(slot.foliage.tilePos))
                        looseFoliage.Add(slot.foliage);
                    else
                        slot.foliage.SetFarm(null);
                }
                if (slot.command != null)
                    slot.command.Cancel();

                slots.Remove(slotPos);
                slotPoses.Remove(slotPos);
            }
        }

        for (int i = looseFoliage.Count - 1; i >= 0; --i)
        {
            Foliage foliage = looseFoliage[i];
            // Existing plants of the right type are kept in place as slots, when their grid cell
            // has no slot yet, instead of being cut and replanted.
            if (foliage != null && foliage.type == foliageType && Fits(foliage.pos))
            {
                // If that key already has a slot, the plant stays loose, and since the farm has a
                // type, Tick later issues it a cut command.
                FarmSlotPos slotPos = new FarmSlotPos(foliageType, foliage.pos);
                if (slots.ContainsKey(slotPos))
                    continue;
                looseFoliage.RemoveAt(i);
                foliage.SetFarmSlotPos(slotPos);
                if (foliage.cutCommand != null)
                    foliage.cutCommand.Cancel();
                FarmSlot slot = new FarmSlot();
                slot.foliage = foliage;
                slot.pos = foliage.pos;
                slots[slotPos] = slot;
                slotPoses.Add(slotPos);
            }
        }

        // Grid bounds come from tile coordinates scaled by 1/farmingSpacing and rounded, using x+1
        // and z+1 for the far edges. With spacing 2 and tiles at x 0 to 3, first is 0 and last is
        // round(4 × 0.5) = 2. With no tiles the bounds stay at int.MaxValue and int.MinValue, the
        // loops do not run and ElementAt(0) is not reached.
        int first = int.MaxValue;
        int last = int.MinValue;
        int firstZ = int.MaxValue;
        int lastZ = int.MinValue;
        if (foliageType != null)
        {
            foreach (TilePos tile in tiles)
            {
                first = Mathf.Min(Mathf.RoundToInt(tile.x * (1.0f / foliageType.farmingSpacing)), first);
                firstZ = Mathf.Min(Mathf.RoundToInt(tile.z * (1.0f / foliageType.farmingSpacing)), firstZ);

                last = Mathf.Max(Mathf.RoundToInt((tile.x + 1) * (1.0f / foliageType.farmingSpacing)), last);
                lastZ = Mathf.Max(Mathf.RoundToInt((tile.z + 1) * (1.0f / foliageType.farmingSpacing)), lastZ);
            }

            for (int x = first; x <= last; ++x)
            {
                for (int z = firstZ; z <= lastZ; ++z)
                {
                    FarmSlotPos slotPos = new FarmSlotPos(x, z);
                    if (!slots.ContainsKey(slotPos))
                    {

                        // Odd columns shift by half a spacing in z, which staggers the rows: with
                        // spacing 2, x = 1 adds 1, while for x = -1 the remainder is -1 and the
                        // shift is -1.
                        float offset = (x % 2) * foliageType.farmingSpacing * 0.5f;
                        Vector3 pos = new Vector3(x * foliageType.farmingSpacing, tiles.ElementAt(0).y, z * foliageType.farmingSpacing + offset);
                        // A random offset within a radius of spacing/8, which is 0.25 for spacing
                        // 2, is added before the height is read from the floor at that point; a
                        // cell that does not fit gets a new roll on the next Clean.
                        Vector2 rng = Random.insideUnitCircle * foliageType.farmingSpacing * 0.125f;
                        pos.x += rng.x;
                        pos.z += rng.y;
                        pos.y = Manager<TerrainManager>.Instance.FloorHeight(pos, false);
                        if (Fits(pos))
                        {
                            FarmSlot slot = new FarmSlot();
                            slot.foliage = null;
                            slot.command = null;
                            slot.pos = pos;
                            slots[slotPos] = slot;
                            slotPoses.Add(slotPos);
                        }
                    }
                }
            }
        }

        // Recorded last, so the next Clean keeps these slots unless the type changes again.
        slotFoliageType = foliageType;
    }

    /// <summary>
    /// Returns Vector3.zero for a slot key that is not present.
    /// </summary>
    public Vector3 GetSlotPosition(FarmSlotPos slotPos)
    {
        FarmSlot slot;
        if (slots.TryGetValue(slotPos, out slot))
            return slot.pos;
        return Vector3.zero;
    }

    /// <summary>
    /// Adds the plant to the loose list only; its farm is not set here.
    /// </summary>
    public void AddFoliage(Foliage foliage)
    {
        looseFoliage.Add(foliage);
    }

    /// <summary>
    /// A slotted plant leaves its slot empty but in place, so a later Tick may plant there again; a
    /// loose plant is removed from the list. Either way the plant loses its farm and its slot.
    /// </summary>
    public void RemoveFolaige(Foliage foliage)
    {
        if (foliage.slotPos != FarmSlotPos.Invalid)
        {
            FarmSlot slot;
            if (slots.TryGetValue(foliage.slotPos, out slot))
            {
                slot.foliage = null;
                slots[foliage.slotPos] = slot;
            }
        }
        else
            looseFoliage.Remove(foliage);
        foliage.SetFarm(null);
        foliage.SetFarmSlotPos(FarmSlotPos.Invalid);
    }

    /// <summary>
    /// Does nothing for an unknown slot key; otherwise it stores the plant and points the plant at
    /// this farm and slot.
    /// </summary>
    public void SetFoliage(FarmSlotPos slotPos, Foliage foliage)
    {
        FarmSlot slot;
        if (slots.TryGetValue(slotPos, out slot))
        {
            slot.foliage = foliage;
            slots[slotPos] = slot;
            foliage.SetFarm(this);
            foliage.SetFarmSlotPos(slotPos);
        }
    }

    public Foliage GetFoliage(FarmSlotPos slotPos)
    {
        FarmSlot slot;
        if (slots.TryGetValue(slotPos, out slot))
            return slot.foliage;
        return null;
    }

    /// <summary>
    /// Visits the loose plants first, then each slot that holds a plant; empty slots are skipped.
    /// </summary>
    public void VisitFoliage(System.Action<Foliage> visitor)
    {
        foreach (Foliage foliage in looseFoliage)
            visitor(foliage);

        foreach (KeyValuePair<FarmSlotPos, FarmSlot> slotKvp in slots)
        {
            if (slotKvp.Value.foliage != null)
                visitor(slotKvp.Value.foliage);
        }
    }
    
    /// <summary>
    /// Clears the slot's command without cancelling it, so Tick may issue a new one.
    /// </summary>
    public void ClearSlotCommand(FarmSlotPos slotPos, FarmSlotCommand command)
    {
        FarmSlot slot;
        if (slots.TryGetValue(slotPos, out slot))
        {
            slot.command = null;
            slots[slotPos] = slot;
        }
    }


    /// <summary>
    /// Offers None and each foliage type with a plantItemFilter; choosing None passes null to
    /// SetFoliageType.
    /// </summary>
    private void ClickedPlantType()
    {
        UISelectionPopupWindowContents selection = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
        selection.AddOption("None", null);
        foreach (FoliageType type in Manager<FoliageManager>.Instance.foliageTypes)
            if (type.plantItemFilter != null)
                selection.AddOption(type.farmName, type, popup => UIFoliageTypeWindowContents.InstanceTooltip(popup, type, null, false));
        selection.AddCallback((option, value) => SetFoliageType((FoliageType)value));
    }


    /// <summary>
    /// Offers Never and each stage that yields an item; SetHarvest receives the chosen name.
    /// </summary>
    private void ClickedHarvest()
    {
        UISelectionPopupWindowContents selection = Manager<UIManager>.Instance.AddPopupWindow(true, false, false).InstanceContents<UISelectionPopupWindowContents>();
        selection.AddOption("Never", null);

        if (foliageType != null && foliageType.fruitType != null)
            foreach (FruitStage stage in foliageType.fruitType.stages)
            {
                if (stage.itemType != null)
                    selection.AddOption(stage.name, null, popup => UIFruitTypeWindowContents.InstanceTooltip(popup, foliageType, stage, null, false, false));
            }

        selection.AddCallback(SetHarvest);
    }
}

/*
 * Tracks a prop's fuel, held in the prop's inventory, and whether the burner is lit. Each Tick
 * rechecks whether the prop is indoors at most once every 60 seconds. For a built prop it then
 * totals the fuel with UpdateFuel, burns from the first matching stack while lit, updates lit from
 * the mode and WantsLit, and creates a refuel command when fuel falls under a quarter of a full
 * load. A change in lit, or fuel rising from zero, calls ApplyBuildProgress on the prop behavior.
 * That call swaps the fuel and flame materials between their instanced form and a null-shader
 * material. The mode is "Never", "As Needed" or "Always", chosen from a popup.
 */
using System;
using UnityEngine;

public class FuelBurnerPropFacet : PropFacet, IOctSavePostLoad
{
    /// <summary>
    /// Time of the last indoors check; it holds the room lookup in Tick to once every 60 seconds.
    /// </summary>
    private TimeStamp lastRoomCheck;
    /// <summary>
    /// True when the pathing target position lies in a room; WantsLit keeps lighting burners lit
    /// while indoors.
    /// </summary>
    private bool indoors;

    public FuelBurnerPropFacetType fuelBurnerType
    {
        get
        {
            return type as FuelBurnerPropFacetType;
        }
    }

    public RoomActor room
    {
        get;
        private set;
    }

    public string mode
    {
        get;
        private set;
    }

    /// <summary>
    /// Matches the popup callback signature. In "Always" mode lit is not set here; Tick lights the
    /// burner on its next pass while it is usable.
    /// </summary>
    public void SetMode(string mode, object obj)
    {
        this.mode = mode;
        if (mode != "Always")
        {
            SetLit(WantsLit());
        }
    }

    public float fuel
    {
        get;
        private set;
    }

    public bool lit
    {
        get;
        private set;
    }

    public void SetLit(bool lit)
    {
        // Only a real change refreshes the visuals, so repeated calls with the same value do
        // nothing.
        if (lit != this.lit)
        {
            this.lit = lit;
            if (prop != null && prop.propBeh != null)
            {
                prop.propBeh.ApplyBuildProgress();
            }
        }
    }

    public TimeStamp lastUse
    {
        get;
        private set;
    }

    public RefuelPropCommand refuelCommand
    {
        get;
        private set;
    }

    public void ClearRefuelCommand(Command command)
    {
        // Clears only when the given command is the current one, so an older command cannot clear
        // a newer one.
        if (refuelCommand == command)
        {
            refuelCommand = null;
        }
    }

    /// <summary>
    /// Checks in order: "Always" lights and "Never" does not. A lighting burner stays lit indoors,
    /// or when the hour is above 17 or below 6. Any burner stays lit for 15 seconds after its last
    /// use. For example, a lighting burner outdoors at hour 17 that has not been used in the last
    /// 15 seconds gives false.
    /// </summary>
    private bool WantsLit()
    {
        if (mode == "Always")
        {
            return true;
        }
        if (mode == "Never")
        {
            return false;
        }
        if (fuelBurnerType.forLighting)
        {
            if (indoors)
            {
                return true;
            }
            if (Manager<TimeManager>.Instance.hour > 17)
            {
                return true;
            }
            if (Manager<TimeManager>.Instance.hour < 6)
            {
                return true;
            }
        }
        if (Manager<TimeManager>.Instance.seconds < lastUse + 15)
        {
            return true;
        }
        return false;
    }

    public FuelBurnerPropFacet(PropActor prop, FuelBurnerPropFacetType type) : base(prop, type)
    {
        // A newly built burner starts in "As Needed".
        mode = "As Needed";
    }

    public FuelBurnerPropFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public void PostLoad()
    {
        // A refuel command that was destroyed is dropped after loading, so Tick can create a new
        // one.
        if (refuelCommand != null && refuelCommand.destroyed)
        {
            refuelCommand = null;
        }
    }

    public void ChooseLight()
    {
        // The chosen option string is passed to SetMode.
        UISelectionPopupWindowContents popup = Manager<UIManager>.Instance.AddPopupWindow(true).InstanceContents<UISelectionPopupWindowContents>();
        popup.AddOption("Never");
        popup.AddOption("As Needed");
        popup.AddOption("Always");
        popup.AddCallback(SetMode);
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        // Only the player's faction sees these properties. Fuel is shown rounded up, and the
        // Refuel command is hidden in tactical selection.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(prop.faction))
        {
            visitor.VisitSharedToggleProperty("Lit", lit);
            if (fuelBurnerType.fuelType != null)
            {
                visitor.VisitSingleIntProperty("Fuel", OctoberMath.CeilToInt(fuel));
                if (!Manager<SelectionManager>.Instance.IsTactical())
                {
                    visitor.VisitSharedCommandProperty("Refuel", null, refuelCommand, refuelCommand != null);
                }
            }
            visitor.VisitSharedChoiceProperty("Light", mode, ChooseLight, true);
        }
    }

    /// <summary>
    /// A burner without a fuel type needs only the mode and a usable prop; a fueled burner also
    /// needs fuel above zero.
    /// </summary>
    public bool IsUsable()
    {
        if (mode == "Never")
        {
            return false;
        }
        if (!prop.IsUsable())
        {
            return false;
        }
        if (fuelBurnerType.fuelType == null)
        {
            return true;
        }
        return fuel > 0;
    }

    /// <summary>
    /// Records the use time, which keeps WantsLit true for 15 seconds, and lights the burner at
    /// once. Returns false in "Never" mode or when the burner is unusable.
    /// </summary>
    public bool TryUse()
    {
        if (mode != "Never")
        {
            if (!IsUsable())
            {
                return false;
            }
            lastUse = Manager<TimeManager>.Instance.seconds;
            if (!lit)
            {
                SetLit(true);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Recomputes fuel as the sum of durability over every instance in the stacked inventory items
    /// of the fuel type. It returns the first such stack, which is the one Tick burns. Matching
    /// items that are not stacked add nothing.
    /// </summary>
    public StackedItem UpdateFuel()
    {
        float previousFuel = fuel;
        fuel = 0;
        StackedItem primaryFuel = null;
        if (fuelBurnerType.fuelType != null)
        {
            foreach (Item i in prop.inventory.items)
            {
                if (fuelBurnerType.fuelType.Includes(i.type))
                {
                    StackedItem stackedItem = i as StackedItem;
                    if (stackedItem != null)
                    {
                        if (primaryFuel == null)
                        {
                            primaryFuel = stackedItem;
                        }
                        foreach (StackedItemInstance instance in stackedItem.instances)
                        {
                            fuel += instance.durability;
                        }
                    }
                }
            }
        }
        // Only the step from empty to fueled refreshes the visuals here.
        if (prop.propBeh != null && previousFuel == 0 && fuel > 0)
        {
            prop.propBeh.ApplyBuildProgress();
        }
        return primaryFuel;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // A burner inside a crate does not update at all.
        if (prop.inCrate != null)
        {
            return;
        }

        if (Manager<TimeManager>.Instance.seconds > lastRoomCheck + 60)
        {
            Vector3 pathingTargetPos;
            // Indoors comes from the room at the pathing target tile; without a target the burner
            // counts as outdoors.
            if (actor.GetPathingTargetPos(null, actor.pos, out pathingTargetPos))
            {
                room = Manager<RoomManager>.Instance.GetRoomAt((TilePos)pathingTargetPos);
                indoors = room != null;
            }
            else
            {
                indoors = false;
            }
            lastRoomCheck = Manager<TimeManager>.Instance.seconds;
        }
        if (prop.buildComplete)
        {
            StackedItem primaryFuel = UpdateFuel();
            if (IsUsable())
            {
                if (lit && fuelBurnerType.fuelType != null)
                {
                    if (primaryFuel != null)
                    {
                        // Burns fuelPerHour × dt / 60 from the weakest instance; for example, the
                        // default 25 with dt 0.6 takes 0.25.
                        primaryFuel.DamageWeakest(fuelBurnerType.fuelPerHour * (dt / 60));
                    }
                    else
                    {
                        // A lit burner with a fuel type but no matching stack goes out.
                        SetLit(false);
                    }
                }
                if (lit)
                {
                    if (!WantsLit())
                    {
                        SetLit(false);
                    }
                }
                else
                {
                    if (WantsLit())
                    {
                        SetLit(true);
                    }
                }
            }
            else
            {
                if (lit)
                {
                    SetLit(false);
                }
            }
            // The threshold is a quarter of stackLimit × maxDurability; for example, a stack limit
            // of 10 and durability of 100 call for refuel below 250. Only one command exists at a
            // time.
            if (fuelBurnerType.fuelType != null && fuel < fuelBurnerType.fuelType.stackLimit * fuelBurnerType.fuelType.maxDurability * 0.25f)
            {
                if (refuelCommand == null)
                {
                    refuelCommand = new RefuelPropCommand(prop.faction, this);
                }
            }
        }
        else
        {
            // A prop whose build is not complete is never left lit.
            SetLit(false);
        }
    }

    public override void ApplyBuildProgress()
    {
        if (prop.propBeh != null)
        {
            // A preview always shows both fuel and flame. Fuel materials show when fueled and
            // flame materials when lit; other materials are left alone. A material is swapped only
            // when its shader disagrees with the wanted state.
            bool fueled = prop.preview || fuelBurnerType.fuelType == null || fuel > 0;
            bool lit = prop.preview || this.lit;
            foreach (Renderer r in prop.propBeh.renderers)
            {
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (fuelBurnerType.fuelMaterials.Contains(materials[i].name))
                    {
                        if (fueled)
                        {
                            if (materials[i].shader == ManagerBehavior.Instance.NullShader)
                            {
                                materials[i] = prop.propBeh.GetInstancedMaterial(materials[i].name);
                            }
                        }
                        else
                        {
                            if (materials[i].shader != ManagerBehavior.Instance.NullShader)
                            {
                                materials[i] = OctBehavior.NullMaterial(materials[i].name);
                            }
                        }
                    }
                    else if (fuelBurnerType.flameMaterials.Contains(materials[i].name))
                    {
                        if (lit)
                        {
                            if (materials[i].shader == ManagerBehavior.Instance.NullShader)
                            {
                                materials[i] = prop.propBeh.GetInstancedMaterial(materials[i].name);
                            }
                        }
                        else
                        {
                            if (materials[i].shader != ManagerBehavior.Instance.NullShader)
                            {
                                materials[i] = OctBehavior.NullMaterial(materials[i].name);
                            }
                        }
                    }
                }
                r.sharedMaterials = materials;
            }
            if (fuelBurnerType.flameTransform != null)
            {
                // A FlameBehavior is added only once to the named child, wired to that child's
                // Light and to the prop behavior.
                Transform flameOf = prop.propBeh.transform.FindInChildren(fuelBurnerType.flameTransform);
                if (flameOf != null && flameOf.GetComponent<FlameBehavior>() == null)
                {
                    var behavior = flameOf.gameObject.AddComponent<FlameBehavior>();
                    behavior.SetFlameLight(flameOf.GetComponentInChildren<Light>());
                    behavior.SetBaseBehavior(prop.propBeh);
                }
            }
        }
    }

    public override CommandStatus GetStatus()
    {
        if (refuelCommand != null)
        {
            // The status reflects the pending refuel command, if there is one.
            return refuelCommand.GetStatus();
        }
        return CommandStatus.None;
    }
}

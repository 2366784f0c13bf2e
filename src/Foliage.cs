/*
 * Models a plant actor. Each tick it ages, grows while immature, can burn, die and lose health,
 * and picks a visual stage from its maturity and fruit ripeness. It registers with
 * `FoliageManager` and, unless its type has no collision, blocks its pathing cell from creation
 * until `Destroyed`. Damage from a causer drops cut items in proportion to the health lost. Health
 * is capped by maturity and by how much of the plant has burned. Leaf states move through timed
 * Falling and Growing phases, which `FoliageManager` drives while the plant is in its changing
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class Foliage : Actor
{
    public FoliageBehavior folBeh => behavior as FoliageBehavior;
    public FoliageDecorationType decoration { get; private set; }

    public void SetDecoration(FoliageDecorationType decoration)
    {
        this.decoration = decoration;
        Manager<FoliageManager>.Instance.RefreshFoliageBehavior(this);
    }

    [field: OctSaveIgnoreField]
    public FoliageDecorationBehavior decorationBeh { get; private set; }

    public void SetDecorationBehavior(FoliageDecorationBehavior decorationBeh)
    {
        this.decorationBeh = decorationBeh;
    }

    public FoliageStage stage { get; private set; }

    public FoliageType type { get; private set; }
    public int identifier { get; private set; }
    public float health { get; private set; }
    public float yaw { get; private set; }
    public void SetYaw(float yaw)
    {
        SetRot(new Rotator(yaw, 0, 0));
    }

    public override bool SnapToSurface => true;

    /// <summary>
    /// The decoration is a separate object, so it has to be moved along with the plant.
    /// </summary>
    public override void SetPos(Vector3 pos)
    {
        base.SetPos(pos);

        if (decorationBeh != null)
        {
            decorationBeh.transform.position = this.pos;
        }
    }

    [field: OctSaveDeprecatedField]
    public TimeStamp birth { get; private set; }
    public float normalizedAge { get; private set; }
    public float maturity { get; private set; }
    public bool dead { get; private set; }
    public float burning { get; private set; }
    public float burned { get; private set; }

    public FarmZone farm { get; private set; }

    /// <summary>
    /// These are the centre of the plant plus eight neighbours 0.51 units away, in local space,
    /// tried as places to stand while interacting with it.
    /// </summary>
    public static Vector3[] InteractPositions = new Vector3[]
    {
        new Vector3(0, 0, 0),
        new Vector3(0.51f, 0, 0),
        new Vector3(-0.51f, 0, 0),
        new Vector3(0, 0, 0.51f),
        new Vector3(0, 0, -0.51f),
        new Vector3(0.51f, 0, 0.51f),
        new Vector3(0.51f, 0, -0.51f),
        new Vector3(-0.51f, 0, 0.51f),
        new Vector3(-0.51f, 0, -0.51f),
    };

    public void SetFarm(FarmZone farm)
    {
        this.farm = farm;
        // The selection overlay is redrawn when the farm is selected, so it shows the plant's new
        // membership.
        if (behavior != null && farm != null && farm.behavior != null)
        {
            if (Manager<SelectionManager>.Instance.selected.Contains(farm.behavior))
            {
                CameraController.Instance.selectedOverlay.MarkDirty();
            }
        }
    }

    public FarmSlotPos slotPos { get; private set; } = FarmSlotPos.Invalid;

    public void SetFarmSlotPos(FarmSlotPos slotPos)
    {
        this.slotPos = slotPos;
    }

    public float watered { get; private set; }
    public LeafState leafState { get; private set; }
    public float leafStateProgress { get; private set; }

    public void SetLeafState(LeafState state)
    {
        leafState = state;
        leafStateProgress = 0;

        // Only the Falling and Growing states stay in `FoliageManager`'s changing list. Empty and
        // Normal are resting states.
        if (leafState == LeafState.Empty)
        {
            Manager<FoliageManager>.Instance.RemoveFromLeafsChanging(this);
        }
        else if (leafState == LeafState.Normal)
        {
            Manager<FoliageManager>.Instance.RemoveFromLeafsChanging(this);
        }
        else
        {
            if (leafState == LeafState.Falling)
            {
                if (type.leavesFallAudio != null)
                {
                    Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle(type.leavesFallAudio), 1.0f);
                }
            }
            else if (leafState == LeafState.Growing)
            {
                if (type.leavesGrowAudio != null)
                {
                    Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle(type.leavesGrowAudio), 1.0f);
                }
            }

            // Once in the changing list, the plant is advanced by `TickLeaves` until it reaches a
            // resting state.
            Manager<FoliageManager>.Instance.AddToLeafsChanging(this);
        }

        if (folBeh != null)
        {
            folBeh.UpdateVisuals();
        }
    }

    public FruitFacet fruit { get; private set; }

    public CutFoliageCommand cutCommand { get; private set; }

    public Command GetOrIssueCutCommand()
    {
        if (cutCommand == null)
        {
            cutCommand = new CutFoliageCommand(Manager<FactionManager>.Instance.playerFaction, this);
            // `onDestroy` clears the cached command, so a later call makes a fresh one.
            cutCommand.onDestroy += ClearCutCommand;

            // Ordering a cut cancels any pending fruit pick on the same plant.
            if (fruit != null && fruit.pickCommand != null)
            {
                fruit.pickCommand.Cancel();
            }
        }

        return cutCommand;
    }
    void ClearCutCommand(Command command)
    {
        cutCommand = null;
    }

    public Foliage(FoliageType type, Vector3 pos, float yaw, float normalizedAge) : base(pos)
    {
        SetRot(new Rotator(yaw, 0, 0));
        this.type = type;
        // Starting water is between 0.75 and 1.0.
        watered = 0.75f + UnityEngine.Random.value * 0.25f;
        this.normalizedAge = normalizedAge;
        // Maturity is the plant's age in years divided by the years needed to mature, capped at 1.
        // For example, with a lifetime of 10 years, 2 years to mature and an age of 0.1, maturity
        // is 1/2, so starting health is 50.
        maturity = Mathf.Min((normalizedAge * type.lifetimeYears) / type.maturationYears, 1.0f);
        health = maturity * 100.0f;

        if(!type.noCollision)
        {
            // Items lying on the newly blocked cell are dropped again.
            Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
            Manager<ItemManager>.Instance.RedropItems(tilePos);
        }

        // `fruit` is not yet created at this point, so the stage is chosen with ripeness 0.
        stage = PickStage();

        if (type.fruitType != null)
        {
            fruit = new FruitFacet(this, type.fruitType);
        }

        Manager<FoliageManager>.Instance.AddFoliage(this);
    }

    public Foliage(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // Old saves hold a birth time, which is turned into a fraction of the lifetime. For
        // example, 5 years elapsed out of 10 gives 0.5.
        if (!birth.IsZero())
        {
            normalizedAge = (float)((Manager<TimeManager>.Instance.seconds - birth) / (type.lifetimeYears * TimeManager.SecondsPerYear));
        }

        if (!destroyed && !type.noCollision)
        {
            // Blocked cells are set up again after a load, for plants that still exist.
            Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
        }
    }

    public override void SetBehavior(ActorBehavior behavior)
    {
        base.SetBehavior(behavior);

        if (farm != null && farm.behavior != null)
        {
            if (Manager<SelectionManager>.Instance.selected.Contains(farm.behavior))
            {
                CameraController.Instance.selectedOverlay.MarkDirty();
            }
        }
    }

    public void TickLeaves(float dt)
    {
        switch (leafState)
        {
            case LeafState.Falling:
                {
                    leafStateProgress += dt / 1.5f;
                    if (leafStateProgress > 1)
                    {
                        SetLeafState(LeafState.Empty);
                    }
                }
                break;

            case LeafState.Growing:
                {
                    leafStateProgress += dt / 1.5f;
                    if (leafStateProgress > 1)
                    {
                        SetLeafState(LeafState.Normal);
                    }
                }
                break;
        }

        if (folBeh != null)
        {
            folBeh.UpdateVisuals();
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        float growRate = 0;
        // With no season for the type, `growRate` stays 0, so the plant ages but does not grow.
        FoliageSeason season = Manager<FoliageManager>.Instance.GetFoliageSeason(type);
        if (season != null)
        {
            growRate = season.growRate;
        }

        normalizedAge += dt * FoliageManager.FoliageRate / (type.lifetimeYears * TimeManager.SecondsPerYear);

        // A plant whose tile below lacks the required substance takes 1000 damage and stops
        // ticking for this frame.
        if (type.requireSubstance != null && Manager<TerrainManager>.Instance.TileSubstance(tilePos + TilePos.StepYNeg) != type.requireSubstance)
        {
            Damage(null, 1000);
            return;
        }

        // The season can be hostile (negative growth) or the plant can be past its lifetime. In
        // either case it is marked dead and loses 0.05 health per second.
        if (growRate < 0 || normalizedAge > 1)
        {
            dead = true;
            Damage(null, 0.05f * dt);
            if (destroyed) return;
        }

        if (burned > 0)
        {
            float burn = 0;
            if(burned < 1)
            {
                // The burning intensity weakens as `burned` approaches 1, through the square-root
                // factor. It eases toward this target instead of jumping there.
                burn = Manager<FireManager>.Instance.BurnRate(this) * type.burnRate * Mathf.Pow(1 - burned, 0.5f) * 5;
            }
            burning = Mathf.Lerp(burning, burn, dt);
        }
        else
        {
            burning = 0;
        }

        // A fully burned plant counts as dead and decays very slowly.
        if (burned >= 1)
        {
            dead = true;
            Damage(null, 0.001f * dt);
            if (destroyed) return;
        }

        if (burned < 1 && maturity < 1 && growRate > 0)
        {
            // Water scales growth by 0.5 plus `watered`. A fully watered plant grows at 1.5 times
            // the season rate.
            growRate *= 0.50f + watered;
            float growthPerSecond = (1 / (type.maturationYears * TimeManager.SecondsPerYear));
            Grow(dt * growthPerSecond * growRate * FoliageManager.FoliageRate);
        }

        FoliageStage newStage = PickStage();

        // When the stage changes, the behavior is rebuilt. Otherwise the current visuals are only
        // refreshed.
        if (newStage != stage)
        {
            stage = newStage;
            Manager<FoliageManager>.Instance.RefreshFoliageBehavior(this);
        }
        else
        {
            if (folBeh != null)
            {
                folBeh.UpdateVisuals();
            }
        }
    }

    public void Grow(float delta)
    {
        if (maturity < 1)
        {
            maturity += delta;

            if (maturity > 1)
            {
                maturity = 1;
            }
        }

        // The plant heals even at full maturity. `Heal` then limits health to the cap.
        Heal(delta * 100.0f);
    }

    protected override void Destroyed()
    {
        // Teardown reverses each link set up during the plant's life: the pathing block, the farm
        // slot, the cut command, the decoration and the manager entry.
        if(!type.noCollision)
        {
            Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
        }

        if (farm != null)
        {
            farm.RemoveFolaige(this);
            farm = null;
        }

        if (cutCommand != null)
        {
            cutCommand.Cancel();
        }

        if (decorationBeh != null)
        {
            Object.Destroy(decorationBeh.gameObject);
        }

        Manager<FoliageManager>.Instance.RemoveFoliage(this);
        base.Destroyed();
    }

    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
    {
        // The plant is invisible to debris, outline, room-boundary and indoor queries. Any other
        // query goes to the base class.
        if (query == BlockingQuery.Debris) return BlockingResult.Clear;
        if (query == BlockingQuery.Outlines) return BlockingResult.Clear;
        if (query == BlockingQuery.RoomBoundary) return BlockingResult.Clear;
        if (query == BlockingQuery.Indoors) return BlockingResult.Clear;
        return base.IsBlocking(actor, query, from, delta);
    }

    public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
        from = Manager<PathingManager>.Instance.ResolveNavPos(from);

        float bestDist = float.MaxValue;
        // If nothing qualifies, `interactPos` stays at negative infinity and the method returns
        // false.
        interactPos = Vector3.negativeInfinity;

        for (int i = 0; i < InteractPositions.Length; i++)
        {
            Vector3 checkInteractPos = Manager<PathingManager>.Instance.ResolveNavPos(LocalToWorld(InteractPositions[i]));
            TilePos checkInteractTP = checkInteractPos;

            if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, checkInteractTP))
            {
                // Distance ignores floor height, and a candidate is taken only if it is closer
                // than the best so far and has line of sight to the plant.
                float dist = OctoberMath.DiffIgnoreFloorHeight(checkInteractPos, from).magnitude;
                if (dist < bestDist && Manager<PathingManager>.Instance.LineOfSight(actor, checkInteractPos, pos, this))
                {
                    interactPos = checkInteractPos;
                    bestDist = dist;

                    // With `firstValid` set, the search stops at the first candidate that
                    // qualifies, even if a later one would be nearer.
                    if (firstValid)
                    {
                        break;
                    }
                }
            }
        }

        return bestDist < float.MaxValue;
    }

    public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
    {
        // Every reachable candidate tile with line of sight is collected, not just the nearest
        // one.
        for (int i = 0; i < InteractPositions.Length; i++)
        {
            Vector3 checkInteractPos = LocalToWorld(InteractPositions[i]);
            TilePos checkInteractTP = Manager<PathingManager>.Instance.ResolveNavPos(checkInteractPos);

            if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, checkInteractTP))
            {
                if (Manager<PathingManager>.Instance.LineOfSight(actor, checkInteractPos, pos, this))
                {
                    positions.Add(checkInteractTP);
                }
            }
        }
    }

    public override void RainHit()
    {
        base.RainHit();

        Manager<TerrainManager>.Instance.RainHit(tilePos + TilePos.StepYNeg, 1);
        // Rain wets the tile below and fully waters the plant.
        watered = 1.0f;
    }

    public override float Wetness()
    {
        return Manager<TerrainManager>.Instance.TileWetness(tilePos + TilePos.StepYNeg);
    }

    public override void Damage(Actor causer, float damage)
    {
        // The base class receives the unscaled damage. Only this plant's own health loss is cut to
        // 10% for projectiles.
        base.Damage(causer, damage);

        if (causer is ProjectileActor)
        {
            damage *= 0.1f;
        }

        float oldHealth = health;
        health = Mathf.Max(health - damage, 0);

        if (causer != null)
        {
            if (type.cutItemType != null)
            {
                // Without a working character, only a quarter of the cut items are dropped.
                float roll = 0.25f;
                bool doingWork = false;

                // A humanoid that is cutting uses its logging yield roll, and the drop counts as
                // work.
                if (causer is Character character && character.type.genus == CharacterType.Genus.Humanoid && character.bodyVerbs.verb is CutFoliageVerb)
                {
                    roll = character.DistributedYieldRoll("Logging");
                    doingWork = true;
                }

                // Items are counted by how many `healthPerCutItem` steps were crossed. For
                // example, with 25 per item, going from 100 to 60 health crosses ceil 4 to ceil 3,
                // which is one step. With a roll of 0.25 that rounds to 0 items, and with a roll
                // of 1 it gives 1 item.
                int amount = Mathf.RoundToInt((OctoberMath.CeilToInt(oldHealth / type.healthPerCutItem) - Mathf.Max(OctoberMath.CeilToInt(health / type.healthPerCutItem), 0)) * roll);

                if (amount > 0)
                {
                    if (doingWork)
                    {
                        Manager<ItemManager>.Instance.DropStack(pos, type.cutItemType, amount, 1, Ignored.No, Log.Added, "cut");
                    }
                    else
                    {
                        // Drops without a working character are logged differently and flagged as
                        // ignored while away from home.
                        Manager<ItemManager>.Instance.DropStack(pos, type.cutItemType, amount, 1, Ignored.AwayFromHome, Log.None);
                    }
                }
            }

            // A plant that survives a hit shakes away from the causer.
            if (folBeh != null && health > 0)
            {
                Vector3 dir = this.pos - causer.pos;
                dir.y = 0;
                folBeh.Shake(dir.normalized, 1);
            }
        }

        if (type.healthBasedMaturity)
        {
            // For these types, maturity follows health directly, so 40 health gives a maturity of
            // 0.4.
            maturity = health * 0.01f;
            if (behavior != null)
            {
                (behavior as FoliageBehavior).UpdateVisuals();
            }
        }

        if (health <= 0)
        {
            Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle(type.fallAudio), 1.0f);

            if (type.fallOnDestroy)
            {
                if (folBeh != null)
                {
                    // The plant falls away from the causer, or forward if there is none.
                    Vector3 dir = rot.forward;
                    if (causer != null)
                    {
                        dir = this.pos - causer.pos;
                        dir.y = 0;
                    }
                    folBeh.Fall(dir.normalized);
                }

                if (Manager<SelectionManager>.Instance.selected.Contains(folBeh))
                {
                    Manager<SelectionManager>.Instance.DeSelect(folBeh);
                }
                // The falling behavior is detached from the plant, after any selection of it has
                // been cleared.
                SetBehavior(null);
            }

            Destroy();
        }
    }

    public void Shake(Actor causer, float strength = 1)
    {
        Vector3 dir = this.pos - causer.pos;
        dir.y = 0;

        if (folBeh != null)
        {
            folBeh.Shake(dir.normalized, strength);
        }
    }

    public override void Heal(float amount)
    {
        base.Heal(amount);
        health += amount;

        // The health cap is `maturity * (10 + 90 * (1 - burned))`. For example, maturity 0.5 with
        // burned 0.5 gives a cap of 27.5.
        if (health > maturity * (10.0f + 90.0f * (1 - burned)))
        {
            health = maturity * (10.0f + 90.0f * (1 - burned));
        }
    }

    public FoliageStage PickStage()
    {
        // Returns null when the type has no stages or none of its thresholds are met.
        FoliageStage topStage = null;
        float ripe = fruit != null ? fruit.ripeness : 0;

        if (type.stages != null)
        {
            foreach (FoliageStage stage in type.stages)
            {
                // Only stages whose ripeness and maturation thresholds are both met are
                // considered. The first such stage becomes the starting pick.
                if (ripe >= stage.ripeness && maturity >= stage.maturation)
                {
                    if (topStage == null)
                    {
                        topStage = stage;
                        continue;
                    }
                    else if (stage.dead)
                    {
                        // A dead stage replaces a pick that is not dead. Between two dead stages,
                        // the later one wins if its ripeness is higher, or else if its maturation
                        // is higher.
                        if (!topStage.dead)
                        {
                            topStage = stage;
                        }
                        else if (stage.ripeness > topStage.ripeness)
                        {
                            topStage = stage;
                        }
                        else if (stage.maturation > topStage.maturation)
                        {
                            topStage = stage;
                        }
                    }
                    else if (stage.ripeness > topStage.ripeness)
                    {
                        // A later stage also replaces the pick when its ripeness is higher.
                        // Failing that, it replaces the pick when its maturation is higher, even
                        // if its ripeness is lower.
                        topStage = stage;
                    }
                    else if (stage.maturation > topStage.maturation)
                    {
                        topStage = stage;
                    }
                }
            }
        }

        return topStage;
    }

    public override string GetName()
    {
        return type.name;
    }
    public override string GetMultiselectName()
    {
        if (type.category != null)
        {
            foreach (ActorBehavior behavior in Manager<SelectionManager>.Instance.selected)
            {
                // If any selected plant has a different type, the shared category name is shown
                // instead of the type name.
                if (behavior is FoliageBehavior folBeh && folBeh.foliage.type != type)
                {
                    return type.category;
                }
            }
        }

        return base.GetMultiselectName();
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        if (type.cutItemType != null)
        {
            // The expected yield is health divided by health per item, scaled by the faction's
            // average logging yield.
            visitor.VisitSummedIntProperty(type.cutItemType.name, Mathf.RoundToInt((health / type.healthPerCutItem) * Manager<FactionManager>.Instance.GetAverageYield("Logging")), true);
        }

        // Age is shown by formatting the time from now until now plus the age in seconds.
        visitor.VisitSingleTextProperty("Age", Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + normalizedAge * type.lifetimeYears * TimeManager.SecondsPerYear));
        visitor.VisitSingleIntProperty("Maturity", OctoberMath.CeilToInt(maturity * 100));
        visitor.VisitSingleIntProperty("Health", OctoberMath.CeilToInt(health));
        visitor.VisitSingleIntProperty("Water", OctoberMath.CeilToInt(watered  * 100));

        if (burned > 0)
        {
            visitor.VisitSingleIntProperty("Burned", OctoberMath.CeilToInt(burned * 100));
        }

        if (!Manager<SelectionManager>.Instance.IsTactical())
        {
            // Cutting is the primary command unless the plant bears fruit.
            visitor.VisitSharedCommandProperty("Cut", GetOrIssueCutCommand, cutCommand, true, Manager<CommandManager>.Instance.GetCommandType("Oct.Commands.Types.Cut"), 0, true, fruit == null ? "Primary" : "Secondary");
        }

        base.VisitProperties(visitor);
    }

    public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
    {
        base.VisitThirdPersonInteractions(forCharacter, visitor);

        visitor(new VerbThirdPersonInteraction(ThirdPersonInteractionType.Attack, this, "Cut", () => { return new CutFoliageVerb(this); }, 50));
    }

    public override bool CanAddToSelection(Actor selected)
    {
        if (!base.CanAddToSelection(selected))
        {
            return false;
        }

        Foliage otherFol = (Foliage)selected;

        // Plants with a category can be grouped with anything in the same category. Plants without
        // one group only with the same type. Farm and non-farm plants are never mixed.
        if (otherFol.type.category != null)
        {
            if (otherFol.type.category != type.category)
            {
                return false;
            }
        }
        else if (otherFol.type != type)
        {
            return false;
        }

        if ((otherFol.farm == null) != (farm == null))
        {
            return false;
        }

        return true;
    }

    public override bool CanFireHit()
    {
        return true;
    }

    public override bool CanBurn()
    {
        return burned < 1;
    }

    public override void Burn(float delta)
    {
        if (burned >= 1)
        {
            return;
        }

        delta *= type.burnRate;

        // Immature plants burn faster: at maturity 0.5 the burn rate doubles.
        if (maturity > 0)
        {
            delta *= 1.0f / maturity;
        }

        burned += delta;
        if (burned >= 1)
        {
            burned = 1;
            // A plant with a leaves object survives full burning as a bare shell. Its leaves fall
            // and its fires are ejected. Any other plant is destroyed.
            if (type.leavesObject != null)
            {
                if (leafState != LeafState.Empty && leafState != LeafState.Falling)
                {
                    SetLeafState(LeafState.Falling);
                }

                Manager<FireManager>.Instance.EjectActorFires(this, 0.50f);
            }
            else
            {
                Destroy();
            }
        }

        if (!destroyed)
        {
            // Health is cut down to the new cap with no causer, so burning never drops cut items.
            float healthCap = maturity * (10.0f + 90.0f * (1 - burned));

            if (health > healthCap)
            {
                Damage(null, health - healthCap);
            }
        }
    }
}

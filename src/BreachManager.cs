/*
 * Keeps the list of breach actors, the spawn timer and lifetime survival totals. It also makes
 * sure each breach has a scene object whose visibility matches the prop layer view. When the timer
 * is due, Tick spawns a breach near home if no breach exists and the first-breach petition has
 * been heard; it then rearms the timer 15 years ahead, scaled by a random factor, and ticks every
 * breach. RefreshBreachBehavior runs on add, level change and load, so scene objects are created
 * the first time they are needed. In debug mode a left click on the ground places a breach at that
 * tile.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class BreachManager : Manager<BreachManager>
{
    /// <summary>
    /// Filled by AddBreach and emptied by RemoveBreach.
    /// </summary>
    public List<BreachActor> breaches { get; private set; } = new List<BreachActor>();
    public BreachBehavior prefab { get; private set; }

    public MomentType breachMoment { get; private set; }
    /// <summary>
    /// Changed only through IncrementMomentsSinceLast and ClearMomentsSinceLast, and reset to 0 by
    /// ResetGame.
    /// </summary>
    public int momentsSinceLast { get; private set; }

    public void AddBreach(BreachActor breach)
    {
        breaches.Add(breach);
        RefreshBreachBehavior(breach);
    }

    public void RemoveBreach(BreachActor breach)
    {
        breaches.Remove(breach);
    }

    public void IncrementMomentsSinceLast()
    {
        momentsSinceLast++;
    }

    public void ClearMomentsSinceLast()
    {
        momentsSinceLast = 0;
    }

    /// <summary>
    /// Not saved; it only gates click placement in Tick.
    /// </summary>
    [field: OctSaveIgnoreField]
    public bool debugPlace { get; private set; }

    public void SetDebugPlace(bool debugPlace)
    {
        this.debugPlace = debugPlace;
    }

    /// <summary>
    /// Kept so that older saves still load; PostLoad turns a non-zero value into nextBreach.
    /// </summary>
    [field: OctSaveDeprecatedField]
    public TimeStamp nextBreachCheck { get; private set; }
    public TimeFrame nextBreach { get; private set; }

    public int breachesSurvived { get; private set; }
    public int wavesSurvived { get; private set; }
    public int cyclesSurvived { get; private set; }
    public int demonsKilled { get; private set; }

    /// <summary>
    /// Adds one breach plus the given counts to the running totals; nothing in this class resets
    /// these totals, ResetGame included.
    /// </summary>
    public void BreachSurvivide(int cycles, int waves, int demons)
    {
        breachesSurvived++;
        wavesSurvived += waves;
        cyclesSurvived += cycles;
        demonsKilled += demons;
    }

    public override void Initialized()
    {
        base.Initialized();

        // Registers both breach flow gates with no callback and marks each as a non-tutorial gate.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Breaches.Discovered", null);
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Breaches.Discovered");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Breaches.Introduction", null);
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Breaches.Introduction");
    }

    public override void ResetGame()
    {
        base.ResetGame();

        // Walks the list backwards so the loop still works if Destroy removes the breach from this
        // list.
        for (int i = breaches.Count - 1; i >= 0; i--)
            breaches[i].Destroy();

        momentsSinceLast = 0;
        nextBreachCheck = TimeStamp.Zero;
        nextBreach = TimeFrame.Zero;
    }

    public override void LevelChanged()
    {
        base.LevelChanged();

        foreach (var breach in breaches)
            RefreshBreachBehavior(breach);
    }

    public override void StartPlaying()
    {
        base.StartPlaying();

        // Starting play makes the first breach check due at once.
        nextBreach = new TimeFrame(Manager<TimeManager>.Instance.seconds);
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // Transition nextBreachCheck to nextBreach -- this should only be necessary for saves from before this change.
        if (!nextBreachCheck.IsZero())
            nextBreach = new TimeFrame(nextBreachCheck);

        // A save with no timer, after the conversion above, gets a check on the next tick.
        if (nextBreach.IsZero())
            nextBreach = new TimeFrame(Manager<TimeManager>.Instance.seconds);

        foreach (var breach in breaches)
            RefreshBreachBehavior(breach);
    }

    /// <summary>
    /// Linear scan that returns the first breach on the tile, or null.
    /// </summary>
    public BreachActor BreachAt(TilePos tile)
    {
        foreach (var breach in breaches)
        {
            if (breach.tilePos == tile)
                return breach;
        }

        return null;
    }

    /// <summary>
    /// An explicit tile is used only if it passes Walkable. Otherwise the zone manager picks a
    /// walkable spot 3 to 5 tiles from home, and the home tile itself is allowed one time in four.
    /// Returns null when no spot qualifies; this method does not call AddBreach.
    /// </summary>
    public BreachActor SpawnBreach(TilePos? at = null)
    {
        var spot = TilePos.Invalid;
        
        if (at != null)
        {
            if (Walkable(at.Value))
                spot = at.Value;
        }
        else
        {
            spot = Manager<ZoneManager>.Instance.SpotNearHome(
                filter: Walkable,
                includeHome: Random.value <= 0.25f,
                minDistance: 3,
                maxDistance: 5
            );
        }
        
        if (spot == TilePos.Invalid)
            return null;

        return new BreachActor(spot);
    }

    /// <summary>
    /// Returns the open breach with the smallest pathing distance that is no greater than range, or
    /// null. When ignoreSealing is true, breaches being sealed are skipped. Because the test is
    /// &lt;=, a tie goes to the later breach in the list.
    /// </summary>
    public BreachActor GetNearestOpenBreach(Actor to, float range = 5f, bool ignoreSealing = true)
    {
        BreachActor nearest = null;
        float nearestDist = range;

        foreach (var breach in breaches)
        {
            if (breach.open && 
                (!ignoreSealing || breach.sealing == null))
            {
                var dist = breach.GetPathingTargetDistance(to);

                if (dist <= nearestDist)
                {
                    nearest = breach;
                    nearestDist = dist;
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// A spot qualifies only if it is walkable, holds no movement-blocking prop, is an empty
    /// terrain tile and has a full tile directly below it.
    /// </summary>
    static bool Walkable(TilePos spot)
    {
        if (!Manager<PathingManager>.Instance.IsWalkable(null, spot, BlockingQuery.Movement))
            return false;

        if (Manager<PathingManager>.Instance.GetProp(null, spot, BlockingQuery.Movement) != null)
            return false;

        if (Manager<TerrainManager>.Instance.TileType(spot) != TerrainTileType.Empty)
            return false;

        if (Manager<TerrainManager>.Instance.TileType(spot + TilePos.StepYNeg) != TerrainTileType.Full)
            return false;

        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // The pointer-over-UI check keeps clicks on interface elements from placing breaches.
        if (debugPlace && !EventSystem.current.IsPointerOverGameObject() && Input.GetMouseButtonDown(0))
        {
            TilePos tile = TilePos.Invalid;
            Vector3 point = Vector3.zero;

            if (Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref tile, ref point))
                SpawnBreach(tile);
        }

        
        // The timer is rearmed every time it fires, even when nothing spawns, so after the
        // petition is heard a spawn waits for the next due time.
        if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && Manager<TimeManager>.Instance.seconds >= nextBreach)
        {
            if (breaches.Count == 0 && Manager<PetitionManager>.Instance.HasHeardType(Manager<PetitionManager>.Instance.GetType("Oct.Petitions.FirstBreach")))
                SpawnBreach();

            nextBreach = new TimeFrame(Manager<TimeManager>.Instance.seconds, 15f * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f), TimeFrame.Units.Years);
        }

        // Ticks in reverse order so a breach can remove itself during its Tick without the next
        // one being skipped.
        for (int i = breaches.Count - 1; i >= 0; i--)
            breaches[i].Tick(dt);
    }

    /// <summary>
    /// Creates the scene object the first time it is needed, at the actor's rotation and position,
    /// then shows or hides it to match the prop layer. LayerShown and LayerHidden are called only
    /// when layerVisible actually changes. If instantiation returns null, the breach has no
    /// behaviour and the next refresh tries again.
    /// </summary>
    public void RefreshBreachBehavior(BreachActor breach)
    {
        if (breach.behavior == null)
        {
            var breachBehavior = OctBehavior.InstantiatePrefab(prefab);

            if (breachBehavior != null)
            {
                breach.SetBehavior(breachBehavior);

                breachBehavior.transform.rotation = breach.rot;
                breachBehavior.transform.position = breach.pos;
            }
        }

        if (breach.behavior != null)
        {
            if (!Manager<PropManager>.Instance.LayerHidden(breach.tilePos))
            {
                if (!breach.behavior.layerVisible)
                    breach.behavior.LayerShown();
            }
            else if (breach.behavior.layerVisible)
            {
                breach.behavior.LayerHidden();
            }
        }
    }
}

/*
 * A breach occupies one map tile: it flattens and blocks that tile and registers with the breach
 * manager. Once the breach introduction flow gate is open, it has 250 health and a time after
 * which it vanishes. Characters fighting it lower that health, and at zero TryOpen starts an
 * endless monster moment; if the moment cannot start, Tick keeps retrying. Tick also regenerates
 * health, destroys an unopened breach when its time is up, and places queued spawns when they are
 * due unless a sealing ability is set. Destroyed reverses the constructor's tile and manager
 * changes, and Sealed ends the breach through it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Pairs a character with the time after which it may be placed at the breach.
/// </summary>
public struct BreachSpawn
{
    public Character character;
    public TimeStamp at;

    public BreachSpawn(Character character, TimeStamp at)
    {
        this.character = character;
        this.at = at;
    }
}

public class BreachActor : Actor, IEndlessMonsterMomentStatsProvider
{
    /// <summary>
    /// Moment started by TryOpen; null while the breach is closed or after a failed open.
    /// </summary>
    private EndlessMonsterMoment moment;
    /// <summary>
    /// Script context handed to the moment; TryOpen frees it at once if the moment fails to start.
    /// </summary>
    private OctScriptContext context;

    public BreachBehavior breachBeh => behavior as BreachBehavior;

    public bool open { get; private set; }

    public Notification notification { get; private set; }

    /// <summary>
    /// Read from older saves; PostLoad turns a non-zero value into dissipateAfter.
    /// </summary>
    [field: OctSaveDeprecatedField]
    public TimeStamp dissipateAt { get; private set; }
    /// <summary>
    /// Zero until scheduled. While it is zero an unopened breach never dissipates, and Tick
    /// schedules it once the gate is open.
    /// </summary>
    public TimeFrame dissipateAfter { get; private set; }

    /// <summary>
    /// Health while closed; 250 is also the cap used by regeneration and by the health display.
    /// </summary>
    public float health { get; private set; } = 250;

    public List<BreachSpawn> spawns { get; private set; } = new List<BreachSpawn>();

    public EffectActor breachFx { get; private set; }
    /// <summary>
    /// Time of the last counted hit; regeneration waits one day after it.
    /// </summary>
    public TimeStamp lastHit { get; private set; } = TimeStamp.Zero;

    /// <summary>
    /// While this is set, Tick holds back all queued spawns.
    /// </summary>
    public Ability sealing { get; private set; }

    public void SetSealing(Ability sealing)
    {
        this.sealing = sealing;
    }

    public void QueueSpawn(Character character, TimeStamp at)
    {
        spawns.Add(new BreachSpawn(character, at));
    }

    /// <summary>
    /// Flattening, registration and pathing blocking here are all undone in Destroyed.
    /// </summary>
    public BreachActor(TilePos tile) : base(tile)
    {
        Manager<TerrainManager>.Instance.FlattenTile(tile);

        Manager<BreachManager>.Instance.AddBreach(this);
        Manager<PathingManager>.Instance.SetCellBlocked(tile, this, true);

        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction"))
        {
            // The lifetime is three years times a random factor from DistributedRandom(0.75, 1.5,
            // 2), counted from now.
            dissipateAfter = new TimeFrame(Manager<TimeManager>.Instance.seconds, 3f * OctoberMath.DistributedRandom(0.75f, 1.5f, 2), TimeFrame.Units.Years);
            // The notification's duration is the time left until dissipation.
            notification = new Notification(GetName() + " Discovered", this, (float)(dissipateAfter.At() - Manager<TimeManager>.Instance.seconds));
        }
        else
        {
            // Before the gate opens there is no countdown; Tick creates one later.
            notification = new Notification(GetName() + " Discovered", this, 0);
        }

        //If the breach is on any items, those items need to drop, otherwise they'll just teleport out but act like they're in the actor
        Manager<ItemManager>.Instance.RedropItems(this.tilePos);
    }

    /// <summary>
    /// The loading path does no tile work; PostLoad restores the pathing block.
    /// </summary>
    public BreachActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void PostLoad()
    {
        base.PostLoad();

        // Converts the deprecated absolute time into the current time frame.
        if (!dissipateAt.IsZero())
        {
            dissipateAfter = new TimeFrame(dissipateAt);
        }

        Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    }

    public EndlessMonsterMomentStats GetStats()
    {
        return moment?.stats;
    }

    /// <summary>
    /// Always succeeds and points at the breach's own position, whatever the interaction or
    /// starting point.
    /// </summary>
    public override bool GetPathingTargetPos(Actor actor, Vector3 from, out Vector3 interactPos, string interaction = null, bool firstValid = false)
    {
        interactPos = this.pos;
        return true;
    }

    public override void GetPathingTargetPositions(Actor actor, List<TilePos> positions, string interaction = null)
    {
        positions.Add((TilePos)this.pos);
    }

    public override void Damage(Actor causer, float damage)
    {
        base.Damage(causer, damage);

        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction") && causer != null)
        {
            // Only a character whose current command is a fight aimed at this breach lowers its
            // health; any other damage passes through base.Damage alone.
            if (causer as Character is Character character && character.commands.command as FightCommand is FightCommand fightCommand && fightCommand.target == this)
            {
                health -= damage;
                // Recording the hit time restarts the one-day wait before regeneration.
                lastHit = Manager<TimeManager>.Instance.seconds;
                if (breachBeh != null && !breachBeh.IsAnimating())
                {
                    breachBeh.Jostle(-0.25f);
                }
                // If opening fails here, Tick retries on every tick while health stays at or below
                // zero.
                if (health <= 0)
                {
                    TryOpen();
                }
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        //Regeneration
        if (!open)
        {
            //Damage can overshoot, so health may end up negative
            if (health <= 0)
            {
                TryOpen();
            }
            else
            {
                // Regeneration begins once more than 24 * 60 units have passed since the last
                // counted hit, and only below the 250 cap.
                if (Manager<TimeManager>.Instance.seconds > lastHit + 24 * 60 /*1 day*/
                    && health < 250)
                {
                    // The rate is 250 per 1440 units, so an empty breach refills in that span; a
                    // dt of 1 adds about 0.17.
                    health = Mathf.Min(health + dt * 250 / (1 * 24 * 60), 250);
                }
            }

            //Failsafe
            if (!open)
            {
                // A zero time frame means no countdown yet, which is the case for breaches created
                // before the introduction gate opened.
                if (dissipateAfter.IsZero())
                {
                    if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction"))
                    {
                        dissipateAfter = new TimeFrame(Manager<TimeManager>.Instance.seconds, 3f * OctoberMath.DistributedRandom(0.75f, 1.5f, 2), TimeFrame.Units.Years);
                        notification.SetNotification(GetName() + " Discovered");
                        notification.SetTimeFrame(dissipateAfter);
                    }
                }
                else
                {
                    if (Manager<TimeManager>.Instance.seconds > dissipateAfter)
                    {
                        // Returns right after destroying, so a destroyed breach places no spawns.
                        Destroy();
                        return;
                    }
                }
            }
        }
        else
        {
            // Once open, the notification shows the opened state with no time frame, so it stops
            // counting down.
            notification.SetNotification(GetName() + " Opened!");
            notification.SetTimeFrame(TimeFrame.Zero);
        }

        //Spawning
        if (sealing == null)
        {
            // Runs backwards so RemoveAt keeps the remaining indices valid. A spawn whose time has
            // not passed, or whose placement fails, stays queued for the next tick.
            for (int i = spawns.Count - 1; i >= 0; i--)
            {
                if (Manager<TimeManager>.Instance.seconds > spawns[i].at && spawns[i].character.TryPlaceOnMap(pos))
                {
                    new EffectActor(Manager<EffectsManager>.Instance.GetEffectTypeByName(("BreachEnemySpawned")), new EffectPositioning(this, "Portal"));
                    if (spawns[i].character.charBeh != null)
                    {
                        spawns[i].character.charBeh.FadeIn(0.5f);
                    }

                    //This only makes sense for deamons, go ahead and change this if necessary:
                    if (spawns[i].character.type.scale > 2)
                    {
                        // Characters with a type scale above 2 get the strong shake and the larger
                        // sound; smaller ones get the light shake below.
                        Manager<CameraManager>.Instance.TriggerCameraShake(pos, 0.25f, 257);
                        Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle("BreacherBreached"), 1, OctoberMath.DistributedRandom(0.75f, 1.25f, 2));
                    }
                    else
                    {
                        Manager<CameraManager>.Instance.TriggerCameraShake(pos, 0.0625f, 3);
                        Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle("ImpBreached"), 1, OctoberMath.DistributedRandom(0.75f, 1.25f, 2));
                    }

                    // A spawn leaves the queue only after it was placed.
                    spawns.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the constructor: effects stop, the moment ends, the notification is destroyed, and
    /// the tile is unblocked, unregistered and unflattened before the base teardown.
    /// </summary>
    protected override void Destroyed()
    {
        if (breachFx != null)
        {
            breachFx.Stop();
            breachFx = null;
        }

        if (moment != null)
        {
            moment.End();
        }

        if (notification != null)
        {
            notification.Destroy();
            notification = null;
        }

        Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
        Manager<BreachManager>.Instance.RemoveBreach(this);
        Manager<TerrainManager>.Instance.UnflattenTile(tilePos);
        base.Destroyed();
    }

    /// <summary>
    /// Returns true at once if already open. Otherwise it may fail and leave the breach closed, so
    /// callers can try again.
    /// </summary>
    public bool TryOpen()
    {
        if (open)
        {
            return true;
        }

        context = OctScriptContext.AllocateContext();
        moment = Manager<MomentManager>.Instance.TryTriggerMoment(Manager<BreachManager>.Instance.breachMoment, context) as EndlessMonsterMoment;
        // On failure the context is freed and nothing else changes, so the breach stays closed.
        if (moment == null)
        {
            context.Free();
            return false;
        }

        // The moment receives the breach before the open flag is set and the effects start.
        moment.SetBreach(this);

        open = true;

        new EffectActor(Manager<EffectsManager>.Instance.GetEffectTypeByName("BreachOpened"), new EffectPositioning(this));

        Manager<CameraManager>.Instance.TriggerCameraShake(pos, 0.5f, 257);

        // Kept in breachFx so Sealed and Destroyed can remove this effect.
        breachFx = new EffectActor(Manager<EffectsManager>.Instance.GetEffectTypeByName("Breach"), new EffectPositioning(this, "Portal"));

        Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle("BreachOpened"), 1, 1);

        if (breachBeh != null)
        {
            breachBeh.Opened();
        }

        Manager<CharacterManager>.Instance.KnockCharactersBack(pos, 3, 5);

        return true;
    }

    /// <summary>
    /// Ends the breach: it removes the effect, plays the sealed feedback, tells the moment, knocks
    /// nearby characters back, and destroys the actor, which runs Destroyed.
    /// </summary>
    public void Sealed()
    {
        // The effect is destroyed here only when a behavior exists; otherwise Destroyed stops it.
        if (breachBeh != null && breachFx != null)
        {
            breachFx.Destroy();
            breachFx = null;
        }

        Manager<AudioManager>.Instance.PlayOneShot(pos, Manager<AudioManager>.Instance.@global.GetHandle("BreachSealed"), 1, 1);
        new EffectActor(Manager<EffectsManager>.Instance.GetEffectTypeByName("BreachSealed"), new EffectPositioning(this, "Portal"));
        Manager<CameraManager>.Instance.TriggerCameraShake(pos, 0.5f, 257);
        if (moment != null)
        {
            moment.Sealed();
        }

        Manager<CharacterManager>.Instance.KnockCharactersBack(pos, 3, 5);

        Destroy();
    }

    public Command IssueFightCommandFor(Character owner)
    {
        return new FightCommand(owner, this);
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        // Health is rounded up for display, so 12.3 reads "13 / 250". It is shown only while the
        // breach is closed and the gate is open.
        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction") && !open)
        {
            visitor.VisitSingleTextProperty("Health", Mathf.CeilToInt(health) + " / 250");
        }

        if (moment != null && moment.stats != null)
        {
            moment.stats.VisitProperties(visitor);
        }
    }

    public override void VisitMicroInteractions(IMicroInteractionVisitor visitor)
    {
        base.VisitMicroInteractions(visitor);

        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction") && !open)
        {
            // Opening means issuing a fight command against the breach; the third argument is
            // passed only at full health and is null otherwise.
            visitor.VisitMicroInteraction("Open", IssueFightCommandFor, health == 250 ? "Oct.Crisis.OpenBreach" : null);
        }
    }

    public override void VisitContextFunctions(IContextFunctionVisitor visitor)
    {
        base.VisitContextFunctions(visitor);

        // Debug entries offer opening a closed breach or destroying an open one.
        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
        {
            if (!open)
            {
                visitor.VisitContextFunction("Debug: Open", () => TryOpen());
            }
            else
            {
                visitor.VisitContextFunction("Debug: Destroy", Destroy);
            }
        }
    }

    /// <summary>
    /// Pathing queries get a blocking result of 2 owned by this breach; every other query is clear.
    /// </summary>
    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos pos, TilePos delta)
    {
        if (query == BlockingQuery.Pathing)
        {
            return new BlockingResult(2, this);
        }
        else
        {
            return BlockingResult.Clear;
        }
    }

    /// <summary>
    /// The name depends on the gate and the open state, so it changes as the breach progresses and
    /// is read again each time the notification text is set.
    /// </summary>
    public override string GetName()
    {
        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Breaches.Introduction"))
        {
            return open ? "Demonic Breach" : "Demonic Carbuncle";
        }
        else
        {
            return ("Mysterious Artifact");
        }
    }
}

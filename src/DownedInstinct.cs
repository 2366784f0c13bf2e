/*
 * Drives a character's behaviour while hurt or incapacitated. Each Tick turns lost health into a
 * Pain modifier and a MoveSpeed multiplier, rerolls pain Tolerance now and then, and sets the
 * downed and unconscious flags by comparing Pain with Tolerance and by checking the Unconscious
 * status effect. Score returns 100 while either flag is set or while the character is attached to
 * a transport executor, and Execute then plays the downed or resting body verb and keeps transport
 * and soothe commands open for the character's faction. Each held command is nulled by its own
 * onDestroy handler, so it is created lazily and can be created again after it ends.
 */
using UnityEngine;

public class DownedInstinct : Instinct
{
    /// <summary>
    /// Creates the faction soothe command at most once while it lives; the onDestroy hook nulls the
    /// field, so the next call after the command ends makes a new one. The other three Issue
    /// methods follow the same pattern.
    /// </summary>
    private Command IssueFactionSootheCommand()
    {
        if (factionSootheCommand == null)
        {
            factionSootheCommand = new(instincts.character.faction, instincts.character);
            factionSootheCommand.onDestroy += ClearFactionSootheCommand;
        }
        return factionSootheCommand;
    }
    private void ClearFactionSootheCommand(Command command)
    {
        factionSootheCommand = null;
    }
    /// <summary>
    /// Uses the player faction instead of the character's own, so the player can offer care to a
    /// character of another faction; VisitProperties passes it as the issue callback.
    /// </summary>
    private Command IssuePlayerSootheCommand()
    {
        if (playerSootheCommand == null)
        {
            playerSootheCommand = new(Manager<FactionManager>.Instance.playerFaction, instincts.character);
            playerSootheCommand.onDestroy += ClearPlayerSootheCommand;
        }
        return playerSootheCommand;
    }
    private void ClearPlayerSootheCommand(Command command)
    {
        playerSootheCommand = null;
    }


    /// <summary>
    /// Readable from outside so other code can see a pending transport for the character's own
    /// faction; only the issue and clear handlers here change it.
    /// </summary>
    public TransportCharacterCommand factionTransportCommand { get; private set; }
    private Command IssueFactionTransportCommand()
    {
        if (factionTransportCommand == null)
        {
            factionTransportCommand = new(instincts.character.faction, instincts.character);
            factionTransportCommand.onDestroy += ClearFactionTransportCommand;
        }
        return factionTransportCommand;
    }
    private void ClearFactionTransportCommand(Command command)
    {
        factionTransportCommand = null;
    }
    private Command IssuePlayerTransportCommand()
    {
        if (playerTransportCommand == null)
        {
            playerTransportCommand = new(Manager<FactionManager>.Instance.playerFaction, instincts.character);
            playerTransportCommand.onDestroy += ClearPlayerTransportCommand;
        }
        return playerTransportCommand;
    }
    private void ClearPlayerTransportCommand(Command command)
    {
        playerTransportCommand = null;
    }

    /// <summary>
    /// Starting nextThreshold at the current time makes the first Tick after game time advances
    /// reroll Tolerance.
    /// </summary>
    public DownedInstinct()
    {
        nextThreshold = Manager<TimeManager>.Instance.seconds;
    }
    public DownedInstinct(OctSaveInitializer initializer) : base(initializer) { }

    /// <summary>
    /// Removes both stat effects so they do not outlive the instinct, then cancels all four held
    /// commands before the base cleanup.
    /// </summary>
    public override void Destroy()
    {
        if (bloodLoss != null)
        {
            instincts.character.stats.RemoveStatModifier(bloodLoss);
            bloodLoss = null;
        }
        if (moveSpeedHit != null)
        {
            instincts.character.stats.RemoveStatMultiplier(moveSpeedHit);
            moveSpeedHit = null;
        }
        if (factionTransportCommand != null)
        {
            factionTransportCommand.Cancel();
        }
        if (playerTransportCommand != null)
        {
            playerTransportCommand.Cancel();
        }
        if (factionSootheCommand != null)
        {
            factionSootheCommand.Cancel();
        }
        if (playerSootheCommand != null)
        {
            playerSootheCommand.Cancel();
        }
        base.Destroy();
    }
    /// <summary>
    /// Feeding is wanted only with a pawn and Food below -25, and then only while this instinct is
    /// the active one, or while the current RestCommand rests until healed or Pain exceeds three
    /// quarters of Tolerance (Pain 40 against Tolerance 50 qualifies, since 40 &gt; 37.5).
    /// </summary>
    private bool WantsFed()
    {
        if (instincts.character.pawn == null)
        {
            return false;
        }
        if (instincts.character.stats.GetStatValue("Food") < -25f)
        {
            if (instincts.instinct == this)
            {
                return true;
            }

            RestCommand restCommand = instincts.character.commands.command as RestCommand;
            if (restCommand != null)
            {
                if (restCommand.restUntilHealed)
                {
                    return true;
                }
                if (instincts.character.stats.GetStatValue("Pain") > instincts.character.stats.GetStatValue("Tolerance") * 0.75f)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Any of the cases below yields 100, otherwise 0. When a faction transport command exists only
    /// its executor is checked; the player transport command is consulted only when there is no
    /// faction one.
    /// </summary>
    public override float Score()
    {
        if (factionTransportCommand != null)
        {
            if (factionTransportCommand.executor != null && instincts.character.attachedTo == factionTransportCommand.executor.character)
            {
                return 100f;
            }
        }
        else if (playerTransportCommand != null && playerTransportCommand.executor != null && instincts.character.attachedTo == playerTransportCommand.executor.character)
        {
            return 100f;
        }
        if (downed)
        {
            return 100f;
        }
        if (unconscious)
        {
            return 100f;
        }
        return 0;
    }
    public override void Tick(float dt)
    {
        base.Tick(dt);

        // Take blood loss damage from injuries.
        float curHealth = instincts.character.stats.GetNormalizedStatValue("Health");
        // Below full health the Pain modifier is ceil((1 - health)^1.5 * 100): at half health
        // 0.5^1.5 ≈ 0.354 gives 36, at zero health 100. Each effect is created once and then
        // updated in place.
        if (curHealth < 1)
        {
            if (bloodLoss == null)
            {
                bloodLoss = instincts.character.stats.AddStatModifier("Pain", "Blood Loss", OctoberMath.CeilToInt(Mathf.Pow(1 - curHealth, 1.5f) * 100), -1);
            }
            else
            {
                bloodLoss.SetModifier(OctoberMath.CeilToInt(Mathf.Pow(1 - curHealth, 1.5f) * 100));
            }
            if (moveSpeedHit == null)
            {
                // The MoveSpeed multiplier is 0.25 + min(1.5 * health, 0.75): 1.0 at half health
                // or more, 0.55 at 0.2, 0.25 at zero.
                moveSpeedHit = instincts.character.stats.AddStatMultiplier("MoveSpeed", "Injured", 0.25f + Mathf.Min(0.75f * curHealth / 0.5f, 0.75f), 0);
            }
            else
            {
                moveSpeedHit.SetMultiplier(0.25f + Mathf.Min(0.75f * curHealth / 0.5f, 0.75f));
            }
        }
        else
        {
            // At full health both effects are removed and their fields nulled, so the next injury
            // creates them again.
            if (bloodLoss != null)
            {
                instincts.character.stats.RemoveStatModifier(bloodLoss);
                bloodLoss = null;
            }
            if (moveSpeedHit != null)
            {
                instincts.character.stats.RemoveStatMultiplier(moveSpeedHit);
                moveSpeedHit = null;
            }
        }
        // Get fed.
        if (WantsFed())
        {
            // A feed command whose faction differs from the character's current one is cancelled
            // first, so the following check can issue a fresh one for the current faction.
            if (instincts.character.factionFeedCommand != null && instincts.character.factionFeedCommand.faction != instincts.character.faction)
            {
                instincts.character.factionFeedCommand.Cancel();
            }
            if (instincts.character.faction != null && instincts.character.pawn != null && instincts.character.factionFeedCommand == null)
            {
                instincts.character.IssueFactionFeedCommand();
            }
        }

        if (Manager<TimeManager>.Instance.seconds > nextThreshold)
        {
            // Every so often, reset pain tolerance outside of knockdown pain so a long weekend doesn't make a character useless.
            instincts.character.stats.SetStat("Tolerance", 50 + OctoberMath.DistributedRandom(0, 50, 2));
            // Rerolls at most once per 60 seconds of game time.
            nextThreshold = Manager<TimeManager>.Instance.seconds + 60;
        }

        // Update downed/unconscious.
        StatusEffect effect = instincts.character.statusEffects.GetEffect("Unconscious");
        // Pain above Tolerance means downed and removes any Unconscious effect; every path through
        // this block leaves downed and unconscious not both true.
        if (instincts.character.stats.GetStatValue("Pain") > instincts.character.stats.GetStatValue("Tolerance"))
        {
            downed = true;
            unconscious = false;
            if (effect != null)
            {
                effect.Destroy();
            }
        }
        else
        {
            // Leaving the downed state, with Pain back at or below Tolerance, makes the character
            // unconscious for 60 * (0.5 + Random.value) seconds, 30 to 90, unless an Unconscious
            // effect already exists.
            if (downed)
            {
                downed = false;
                if (effect == null)
                {
                    effect = Manager<StatusEffectManager>.Instance.InstanceEffect(instincts.character.statusEffects, "Unconscious");
                    effect.ExpireAfter(60 * (0.5f + Random.value));
                }
            }
            else if (instincts.character.stats.GetStatValue("Inebriation") > 100 && effect == null)
            {
                // Inebriation above 100 knocks out a character who is not already unconscious, for
                // 180 seconds scaled by DistributedRandom(0.5, 1.5, 2).
                effect = Manager<StatusEffectManager>.Instance.InstanceEffect(instincts.character.statusEffects, "Unconscious");
                effect.ExpireAfter(60f * 3 * OctoberMath.DistributedRandom(0.5f, 1.5f, 2));
            }
            // unconscious follows whether the effect exists, so it clears by itself once the
            // effect expires.
            unconscious = effect != null;
        }
    }
    public override void Activate()
    {
        base.Activate();
        // Activate and Deactivate bracket the character's downed state through SetDowned.
        instincts.character.SetDowned(true);
    }
    /// <summary>
    /// Transport and soothe commands end with the instinct, but a feed command survives while its
    /// character is alive and someone is executing it; it is cancelled only on death or when nobody
    /// has taken it up.
    /// </summary>
    public override void Deactivate()
    {
        if (factionTransportCommand != null)
        {
            factionTransportCommand.Cancel();
        }
        if (playerTransportCommand != null)
        {
            playerTransportCommand.Cancel();
        }
        if (factionSootheCommand != null)
        {
            factionSootheCommand.Cancel();
        }
        if (playerSootheCommand != null)
        {
            playerSootheCommand.Cancel();
        }
        // Clean up feed commands depending on state.
        if (instincts.character.factionFeedCommand != null)
        {
            if (instincts.character.dead || instincts.character.factionFeedCommand.executor == null)
            {
                instincts.character.factionFeedCommand.Cancel();
            }
        }
        if (instincts.character.playerFeedCommand != null)
        {
            if (instincts.character.dead || instincts.character.playerFeedCommand.executor == null)
            {
                instincts.character.playerFeedCommand.Cancel();
            }
        }
        instincts.character.SetDowned(false);
        base.Deactivate();
    }
    public override NeedDeltaReason ComfortState()
    {
        return new("Downed", -30f);
    }
    public override void Execute()
    {
        base.Execute();
        // Actions the player should have to do themselves are not allowed for player characters.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(instincts.character.faction))
        {
            if (playerTransportCommand != null)
            {
                playerTransportCommand.Cancel();
            }
            if (playerSootheCommand != null)
            {
                playerSootheCommand.Cancel();
            }
            if (instincts.character.playerFeedCommand != null)
            {
                instincts.character.playerFeedCommand.Cancel();
            }
        }
        // If not yet resting, issue a transport command.
        if (instincts.character.inBed == null)
        {
            // A transport command issued for a previous faction is cancelled and replaced; no
            // transport is requested once the character is in a bed.
            if (factionTransportCommand != null && factionTransportCommand.faction != instincts.character.faction)
            {
                factionTransportCommand.Cancel();
            }
            if (instincts.character.faction != null && factionTransportCommand == null)
            {
                IssueFactionTransportCommand();
            }
        }
        // Do your own downed or resting animation.
        if (instincts.character.stats.GetStatValue("Pain") > instincts.character.stats.GetStatValue("Tolerance"))
        {
            if (factionSootheCommand != null && factionSootheCommand.faction != instincts.character.faction)
            {
                factionSootheCommand.Cancel();
            }
            if (instincts.character.faction != null && factionSootheCommand == null)
            {
                IssueFactionSootheCommand();
            }
            if (instincts.character.bodyVerbs.verb as DownedVerb == null && instincts.character.bodyVerbs.verb as ToDownedVerb == null)
            {
                if (instincts.character.resting)
                {
                    instincts.character.bodyVerbs.AttemptTransition(new DownedVerb(instincts.character.inBed));
                }
                else if (instincts.character.type.skipToDown)
                {
                    instincts.character.bodyVerbs.AttemptTransition(new DownedVerb(instincts.character.inBed));
                }
                else
                {
                    instincts.character.bodyVerbs.AttemptTransition(new ToDownedVerb(instincts.character.inBed));
                }
            }
        }
        else
        {
            // At or below the pain threshold no soothing is wanted, so both soothe commands are
            // cancelled.
            if (factionSootheCommand != null)
            {
                factionSootheCommand.Cancel();
            }
            if (playerSootheCommand != null)
            {
                playerSootheCommand.Cancel();
            }
            // If the direct RestVerb transition is refused, ToRestVerb is tried instead.
            if (instincts.character.bodyVerbs.verb as RestVerb == null && !instincts.character.bodyVerbs.AttemptTransition(new RestVerb(instincts.character.inBed)))
            {
                instincts.character.bodyVerbs.AttemptTransition(new ToRestVerb(instincts.character.inBed));
            }
        }
    }
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        // For the player's own characters the faction commands are listed with no issue callback
        // and enabled only while they exist. Other characters show care commands only when
        // ShowCareCommands allows; their player versions get issue callbacks and are enabled while
        // downed, while WantsFed holds, and while downed outside a bed.
        if (Manager<FactionManager>.Instance.IsPlayerFaction(instincts.character.faction))
        {
            visitor.VisitSharedCommandProperty("Soothe", default, factionSootheCommand, factionSootheCommand != null);
            if (instincts.character.pawn != null)
            {
                visitor.VisitSharedCommandProperty("Feed", default, instincts.character.factionFeedCommand, instincts.character.factionFeedCommand != null);
            }
            visitor.VisitSharedCommandProperty("Transport", default, factionTransportCommand, factionTransportCommand != null);
        }
        else
        {
            if (instincts.character.ShowCareCommands())
            {
                visitor.VisitSharedCommandProperty("Soothe", IssuePlayerSootheCommand, playerSootheCommand, instincts.character.downed);
                if (instincts.character.pawn != null)
                {
                    visitor.VisitSharedCommandProperty("Feed", instincts.character.IssuePlayerFeedCommand, instincts.character.playerFeedCommand, WantsFed());
                }
                visitor.VisitSharedCommandProperty("Transport", IssuePlayerTransportCommand, playerTransportCommand, instincts.character.downed && instincts.character.inBed == null);
            }
        }
    }


    /// <summary>
    /// Set by Tick from Pain against Tolerance; Score reads it.
    /// </summary>
    private bool downed;
    /// <summary>
    /// Mirrors whether the Unconscious effect existed at the end of the last Tick.
    /// </summary>
    private bool unconscious;
    /// <summary>
    /// Game time after which Tick next rerolls Tolerance.
    /// </summary>
    private TimeStamp nextThreshold;
    /// <summary>
    /// Stat effects owned by this instinct, non-null only while health is below full; Tick and
    /// Destroy remove them.
    /// </summary>
    private StatModifier bloodLoss;
    private StatMultiplier moveSpeedHit;
    private SootheCharacterCommand factionSootheCommand;
    private SootheCharacterCommand playerSootheCommand;
    private TransportCharacterCommand playerTransportCommand;
}

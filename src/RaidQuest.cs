/*
 * Runs one raid by a party against a target kingdom's home, as a quest with three states: Going,
 * then Attacking, then Returning. The constructor records the targets and sends the party off.
 * Tick moves the state forward each frame. When the target place is playing, Tick picks an
 * objective for each member and issues commands. Otherwise SimulateRaidDamage settles the fight in
 * rounds at random intervals. EvaluateTargetAndMaybeWithdrawOrRetreat sets `result`, and Left and
 * Ended read it to pick Victorious or Defeated. The catapult, fire-arrow and hook flags shape
 * ChooseCamp, ChooseSpawn, AllPlaced and Discovered.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Hooks into the Quest lifecycle by overriding its construction, Tick, Ended, Discovered, Left,
/// FailedToEnter, spawn and camp choice, and placement.
/// </summary>
public class RaidQuest : Quest {
    /// <summary>
    /// The base quest's action cast to RaidDiplomaticAction. It is null when there is no action or
    /// the action is of another type, which is why every use below checks it first.
    /// </summary>
    public RaidDiplomaticAction raidAction {
        get {
            return action as RaidDiplomaticAction;
        }
    }
    /// <summary>
    /// Set once in the constructor from the target pawn's kingdom and not changed by this class.
    /// </summary>
    public Kingdom targetKingdom {
        get; private set;
    }
    public Place targetPlace {
        get; private set;
    }
    /// <summary>
    /// The ruler at the moment the raid was created, not the kingdom's current ruler. A
    /// non-conquering raid withdraws once this pawn dies or loses the Ruler title, even if a new
    /// ruler has taken over.
    /// </summary>
    public Pawn targetRuler {
        get; private set;
    }
    public State state {
        get; private set;
    } = State.Going;
    /// <summary>
    /// Stays None until the raid withdraws (Withdrawing) or retreats (Retreating). Left reads it
    /// when the party leaves the target home: Withdrawing leads to Victorious, and anything else
    /// leads to Defeated.
    /// </summary>
    public Result result {
        get; private set;
    } = Result.None;
    public Battle battle {
        get; private set;
    }
    /// <summary>
    /// Fraction of healthStart. When the members' summed current Health drops to this fraction or
    /// below, a non-conquering raid retreats.
    /// </summary>
    public float retreatThreshold {
        get; private set;
    }
    /// <summary>
    /// Built in Discovered, or when an attack starts on a place that is not playing. Left settles
    /// the raid's outcome only when it exists.
    /// </summary>
    public RaidInformation raidInfo {
        get; private set;
    }
    public bool catapults {
        get; private set;
    } = false;
    /// <summary>
    /// Sets the flag, then marks this quest as the one introducing a new technique, but only when
    /// the target kingdom is the controlled player kingdom and its catapult gate is still closed.
    /// Discovered later opens the gate and calls IntroducedTech. Ended clears the marker if it
    /// still points at this quest.
    /// </summary>
    public void AddCatapults () {
        catapults = true;
        if (
            Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(targetKingdom) &&
            !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Catapults")
        ) {
            targetKingdom.SetIntroducingTech(this);
        }
    }
    public bool fireArrows {
        get; private set;
    } = false;
    /// <summary>
    /// Works the same way as AddCatapults, but for the fire-arrows gate. AllPlaced reads the flag
    /// to hand out bows and fire arrows.
    /// </summary>
    public void AddFireArrows () {
        fireArrows = true;
        if (
            Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(targetKingdom) &&
            !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.FireArrows")
        ) {
            targetKingdom.SetIntroducingTech(this);
        }
    }
    public bool grapplingHooks {
        get; private set;
    } = false;
    /// <summary>
    /// Works the same way as AddCatapults, but for the hooks gate. AllPlaced reads the flag to hand
    /// out grappling hooks, but only when fire arrows are not also set.
    /// </summary>
    public void AddGrapplingHooks () {
        grapplingHooks = true;
        if (
            Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(targetKingdom) &&
            !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Hooks")
        ) {
            targetKingdom.SetIntroducingTech(this);
        }
    }
    /// <summary>
    /// Set to ten seconds after discovery. On a playing place, RollTurn runs once after this time
    /// passes, and the timer is then reset to zero, which turns it off.
    /// </summary>
    private TimeStamp turnTimer;
    public const bool AlwaysRetreat = false;
    /// <summary>
    /// Sum of the members' maximum Health, added up in Discovered or at attack start on a place
    /// that is not playing. The retreat test compares current Health against it.
    /// </summary>
    private float healthStart;
    /// <summary>
    /// Makes the incoming-enemies check on arrival run only once.
    /// </summary>
    private bool checkedWarning;
    /// <summary>
    /// The job one raider chose in a given tick. Tick scores the candidates and turns the winner
    /// into a command.
    /// </summary>
    public enum TargetObjective {
        None, Kill, Free, Capture, Deposit, Defend, Build, FireCatapult, FlameArrow
    }
    /// <summary>
    /// On a playing place it is set to 15 seconds ahead when the attack starts, and pushed forward
    /// again whenever any member finds an objective. Once the time passes it, the raid withdraws. A
    /// zero value means it is not checked.
    /// </summary>
    private TimeStamp timeout;
    /// <summary>
    /// Display name for toasts: the leader's kingdom name, or the party's own name when the leader
    /// has no kingdom.
    /// </summary>
    private string name;
    /// <summary>
    /// Requires `target` to have a kingdom. Its home becomes the destination, and its current ruler
    /// becomes targetRuler.
    /// </summary>
    public RaidQuest (Pawn from, Pawn target, Party executor, DiplomaticAction action = null) : base(from, target, executor, action) {
        targetKingdom = target.title.kingdom;
        targetPlace = targetKingdom.home;
        targetRuler = targetKingdom.ruler;

        // A conquering raid on an unopened conquering gate introduces the technique to the player,
        // in the same way as the Add methods.
        if (
            raidAction != null && raidAction.conquering &&
            Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(targetKingdom) &&
            !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Conquering")
        ) {
            targetKingdom.SetIntroducingTech(this);
        }
        // Random threshold from DistributedRandom with bounds 0.25 and 0.75. For example, 0.5 with
        // a healthStart of 200 means retreating once the summed Health is 100 or less.
        retreatThreshold = OctoberMath.DistributedRandom(0.25f, 0.75f, 2.0f);
        // A lone raider attacking the player kingdom is pinned to the lowest threshold, so it
        // keeps fighting until it is down to a quarter of its starting health.
        if (Manager<KingdomManager>.Instance.IsPlayerKingdom(target.title.kingdom) && executor.members.Count == 1) {
            retreatThreshold = 0.25f;
        }
        if (executor.leader.title.kingdom != null) {
            name = executor.leader.title.kingdom.GetName();
        } else {
            name = executor.GetName();
        }
        // Travel starts at once. Tick stays in Going until the party's place equals targetPlace
        // and its arrival has finished.
        executor.GoTo(targetPlace);
    }
    /// <summary>
    /// Used when loading a save. It sets nothing itself, so every field here keeps its initializer
    /// value unless the base initializer restores it.
    /// </summary>
    public RaidQuest (OctSaveInitializer initializer) : base(initializer) {
    }

    /// <summary>
    /// Only a kingdom not yet at war with the target needs a reason. The justification comes from
    /// the source ruler's view of the target ruler, and the intensity is thrown away.
    /// </summary>
    public override void CastReason () {
        if (from.kingdom != null && ! from.kingdom.AtWar(to.kingdom)) {
            float intensity;
            Information reason;
            from.kingdom.ruler.GetJustification(to.kingdom.ruler, out reason, out intensity, true);
            this.reason = reason;
        }
    }

    /// <summary>
    /// Opinion-based transfers are blocked while going and attacking, and allowed again once the
    /// party is returning.
    /// </summary>
    public override bool PreventOpinionBasedTransfers () {
        return state != State.Returning;
    }

    /// <summary>
    /// Releases the introducing-tech marker if this quest still holds it, so a finished raid does
    /// not keep the kingdom waiting.
    /// </summary>
    protected override void Ended () {
        if (targetKingdom != null && targetKingdom.introducingTech == this) {
            targetKingdom.SetIntroducingTech(null);
        }

        // Read before the party can be disbanded, so the target-home check below still uses the
        // party's last location.
        Place place = executor.place;
        if (
            executor.leader != null && executor.leader.title.kingdom != null &&
            place == executor.leader.title.kingdom.home
        ) {
            // `executor` is set to null before SetQuest(null) and Disband, so code running after
            // this point sees the quest with no party.
            Party temp = executor;
            executor = null;
            temp.SetQuest(null);
            temp.Disband();
        }

        // A raid that ends while still at the target home counts as a defeat.
        if (place == targetKingdom.home) {
            Defeated();
        }

        // The base Ended runs last, after the raid's own outcome has been settled.
        base.Ended();
    }

    /// <summary>
    /// Called from Left when a withdrawing party leaves the target home. It enacts the action's
    /// victory outcome, if there is one, and informs the target place through information built on
    /// raidInfo.
    /// </summary>
    private void Victorious () {
        Manager<KingdomManager>.Instance.Log(
            "Raids", executor.GetLogName() + ": victorious!"
        );
        if (raidAction != null && raidAction.victoryOutcome != null) {
            raidAction.victoryOutcome.Enact(this, from, to);
        }

        RaidVictoriousInformation rvi = new RaidVictoriousInformation(raidInfo);
        rvi.InformPlace(targetPlace);
    }
    /// <summary>
    /// Called from Left for any result other than Withdrawing, and from Ended when the party is
    /// still at the target home.
    /// </summary>
    private void Defeated () {
        if (targetPlace.playing && !discovered) {
            // Happens when a slipped past a player party to a player place
            return;
        }
        Manager<KingdomManager>.Instance.Log(
            "Raids", executor.GetLogName() + ": defeated!"
        );

        // The defeat outcome is enacted before the information and toasts. The toasts below
        // therefore see any change it makes, such as the source kingdom dissolving.
        if (raidAction != null && raidAction.defeatOutcome != null) {
            raidAction.defeatOutcome.Enact(this, from, to);
        }

        Information rdi = new RaidDefeatedInformation(raidInfo);
        // The defeat information goes to each remaining member, if the party still exists, and
        // then to the target place.
        if (executor != null) {
            foreach (Pawn pawn in executor.members) {
                pawn.AddInformation(rdi);
            }
        }
        rdi.InformPlace(targetPlace);

        // Toasts and the player faction's celebration happen only when the target place is
        // playing.
        if (targetPlace.playing) {
            Manager<ToastManager>.Instance.QueueToast(
                name + " Raid Defeated!", ToastStinger.Positive
            );
            if (from.kingdom != null && from.kingdom.dissolved) {
                Manager<ToastManager>.Instance.QueueToast(
                    name + " Dissolved!", ToastStinger.Positive
                );
            }

            if (Manager<FactionManager>.Instance.playerFaction != null) {
                Manager<FactionManager>.Instance.playerFaction.Celebrate();
            }
        }
    }

    /// <summary>
    /// With catapults, the camp is the tile of the catapult that PropManager places for the party.
    /// If none could be placed it returns Invalid.
    /// </summary>
    public override TilePos ChooseCamp () {
        if (catapults) {
            PropActor catapult = Manager<PropManager>.Instance.PlaceCatapult(executor, null);
            if (catapult != null) {
                return catapult.tilePos;
            }
            return TilePos.Invalid;
        }
        return base.ChooseCamp();
    }
    private int catapultAttempts;
    /// <summary>
    /// Counts failed catapult spawn tries. After 10 failures ChooseSpawn falls back to the base
    /// spawn. A success does not reset it.
    /// </summary>
    private int spawnAttempts = 0;
    /// <summary>
    /// With catapults, spawns at the map edge beside one of the party's props chosen at random.
    /// This needs the party to have at least one prop.
    /// </summary>
    public override TilePos ChooseSpawn () {
        if (catapults) {
            if (spawnAttempts < 10) {
                TilePos result = executor.props[Random.Range(0, executor.props.Count)].tilePos;
                // Projects the prop onto the edge along its larger axis. Ties go to the z edge.
                // For example, a prop at (40, -10) sets x to 128. z then lerps from -10 toward a
                // random value in -127..127 by spawnAttempts/9: it stays at -10 on the first try,
                // and is fully random on the tenth.
                if (Mathf.Abs(result.x) > Mathf.Abs(result.z)) {
                    if (result.x >= 0) {
                        result.x = 128;
                    } else {
                        result.x = -128;
                    }
                    result.z = Mathf.RoundToInt(Mathf.Lerp(
                        result.z,
                        Random.Range(-127, 128),
                        spawnAttempts / 9.0f
                    ));
                } else {
                    if (result.z >= 0) {
                        result.z = 128;
                    } else {
                        result.z = -128;
                    }
                    result.x = Mathf.RoundToInt(Mathf.Lerp(
                        result.x,
                        Random.Range(-127, 128),
                        spawnAttempts / 9.0f
                    ));
                }
                // ClosestNavSpot writes the nearest pathable tile back into `result`. If it finds
                // none, this try is counted and Invalid is returned so another try can follow.
                if (
                    Manager<PathingManager>.Instance.ClosestNavSpot(
                        null, result, ref result, BlockingQuery.Pathing
                    )
                ) {
                    return result;
                }
                spawnAttempts++;
                return TilePos.Invalid;
            }
            return base.ChooseSpawn();
        }
        return base.ChooseSpawn();
    }

    public override void SkipToDestination () {
        executor.SkipTo(targetPlace);
    }

    /// <summary>
    /// A party that could not enter the target place gives up and returns home. This assumes the
    /// leader has a kingdom.
    /// </summary>
    public override void FailedToEnter (Place place) {
        base.FailedToEnter(place);

        state = State.Returning;
        executor.GoTo(executor.leader.title.kingdom.home);
    }
    /// <summary>
    /// Settles the raid only when leaving the target home after raidInfo exists. An undiscovered
    /// party that leaves without an attack start that builds raidInfo settles nothing.
    /// </summary>
    public override void Left (Place place) {
        base.Left(place);
        if (place == targetKingdom.home && raidInfo != null) {
            if (result == Result.Withdrawing) {
                Victorious();
            } else {
                Defeated();
            }
        }
    }

    /// <summary>
    /// Time of the next simulated combat round while the target place is not playing. Zero means no
    /// round was ever scheduled, which the Returning branch checks.
    /// </summary>
    private TimeStamp nextSimDamage;
    /// <summary>
    /// One round of abstract melee. Each attacker-kingdom pawn at the party's place hits at most
    /// one defender-kingdom pawn. Iterating from the end keeps indices valid if a pawn leaves
    /// `present`. The loop condition stops it once damage has ended the quest and nulled
    /// `executor`.
    /// </summary>
    private void SimulateRaidDamage (Kingdom attacker, Kingdom defender, float dt) {
        for (int i = executor.place.present.Count - 1; executor != null && i >= 0; i--) {
            Pawn attack = executor.place.present[i];
            if (attack.title.kingdom != attacker) {
                continue;
            }
            // Picks a defender by weighted reservoir sampling, where important pawns weigh 0.5.
            // With A (1.0) and then an important B (0.5): A is held first, then B replaces it with
            // a chance of 0.5/1.5. So A is hit two times in three and B one time in three.
            Pawn defendee = null;
            float total = 0.0f;
            for (int j = executor.place.present.Count - 1; j >= 0; j--) {
                Pawn defend = executor.place.present[j];
                if (defend.title.kingdom != defender) {
                    continue;
                }
                float weight = 1.0f;
                if (defend.important) {
                    weight *= 0.5f;
                }
                total += weight;
                if (Random.value * total <= weight) {
                    defendee = defend;
                }
            }
            if (defendee != null) {
                int attackRoll = attack.character.DistributedIntRoll("Melee");
                // Ties in the melee rolls go to the attacker. Damage is level × (0.5 to 1.5),
                // halved for important targets. For example, level 4 with a random value of 0.25
                // gives 3, or 1.5 against an important pawn.
                if (defendee.character.DistributedIntRoll("Melee") <= attackRoll) {
                    float damage = attack.character.level * (0.5f + Random.value);
                    if (defendee.important) {
                        damage *= 0.5f;
                    }
                    Manager<KingdomManager>.Instance.Log(
                        "Raids", attack.GetLogName() + ": attacks " +
                        defendee.GetLogName() + " for " + damage + "!"
                    );
                    executor.GetName();
                    defendee.character.Damage(attack.character, damage);
                } else {
                    Manager<KingdomManager>.Instance.Log(
                        "Raids", attack.GetLogName() + ": misses " + defendee.GetLogName()
                    );
                }
            }
        }
    }

    /// <summary>
    /// Tries to win over target nobles at the raided place. The lord is the party faction's ruler,
    /// or the party leader when the faction has no kingdom. It needs the leader to have a kingdom,
    /// because defectors join that kingdom.
    /// </summary>
    private void RollTurn () {
        Pawn lord = executor.faction.kingdom != null ? executor.faction.kingdom.ruler : executor.leader;
        foreach (Pawn pawn in executor.place.present) {
            // A target noble who is not the ruler defects only when the raiding lord at least likes
            // them and they want to join.
            if (pawn.title.kingdom == targetKingdom && pawn.title.type >= PawnTitleType.Noble && pawn != pawn.title.kingdom.ruler && lord.GetOpinionStrength(pawn) >= Opinion.Strength.Likes && pawn.WantsToJoinParty(executor)) {
                // The opinion boost toward the raiding ruler is applied before the transfer.
                pawn.DeltaOpinionOfSubject(executor.leader.title.kingdom.ruler, 1.0f, "Made a great offer!");
                Information reason;
                // The blocker covers only the transfer and is disposed right after, so
                // opinion-based transfers can resume at once.
                using (var blocker = Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers()) {
                    reason = pawn.Transfer(PawnTransferReason.Defected, executor.leader.title.kingdom, PawnTitleType.Noble, executor);
                }
                // Conversation, toast and auto-pause happen only when the place is playing.
                if (executor.place.playing) {
                    OctScriptContext context = OctScriptContext.AllocateContext();
                    context.SetValue("pawn", pawn);
                    context.SetValue("ruler", targetKingdom.ruler);
                    if (reason != null) {
                        // The skipreason value is set only while the reason text is formatted,
                        // then removed, so it does not leak into the queued conversation.
                        context.SetValue("information.skipreason", true);
                        context.SetValue("reason", Information.FormatReason(reason.reason.GetDetails(pawn, targetKingdom.ruler, context)));
                        context.RemoveValue("information.skipreason");
                    }
                    Manager<ConversationManager>.Instance.QueueScriptableConversation(
                        new ScriptableConversationInstance(
                            context, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Conversations.SwitchSides")
                        )
                    );
                    Manager<ToastManager>.Instance.QueueToast(
                        pawn.GetName() + " has switched sides and joined " + name + "!",
                        ToastStinger.Negative
                    );
                    if (Manager<PropManager>.Instance.IsVisible("UI")) {
                        Manager<TimeManager>.Instance.AutoPause();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether the raid turns back now. It returns true when it just set Returning through
    /// a withdrawal or a retreat. It also reports how many target-kingdom pawns of Serf rank or
    /// above are alive and upright at the target home. Tick uses the upright count to gate catapult
    /// jobs.
    /// </summary>
    private bool EvaluateTargetAndMaybeWithdrawOrRetreat (out int livingTargets, out int uprightTargets) {
        // True when any of the action's outcomes carries a war effect while the leader's kingdom
        // is already at war with the target. It needs raidAction and the leader's kingdom to be
        // set.
        bool WithdrawToPreventDupeWar () {
            foreach (DiplomaticActionOutcome outcome in raidAction.outcomes) {
                foreach (DiplomaticActionOutcomeEffect effect in outcome.effects) {
                    if (effect is WarDiplomaticActionOutcomeEffect) {
                        if (executor.leader.title.kingdom.AtWar(targetKingdom)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Both counts skip dead pawns, and upright also skips downed ones. For example, five such
        // pawns with one dead and two downed give living 4 and upright 2.
        livingTargets = 0;
        uprightTargets = 0;

        if (targetKingdom.home != null) {
            foreach (Pawn pawn in targetKingdom.home.present) {
                if (pawn.title.kingdom == targetKingdom && pawn.title.type >= PawnTitleType.Serf && !pawn.character.dead) {
                    livingTargets++;
                    if (!pawn.character.downed) {
                        uprightTargets++;
                    }
                }
            }
        }

        // Once discovered on a playing place, each evaluation restates the battle between the two
        // factions and the combat state.
        if (targetPlace.playing && discovered) {
            Manager<FactionManager>.Instance.InBattleWith(
                new BattleSide(executor.faction), new BattleSide(targetKingdom.faction), raidInfo
            );
            ManagerBehavior.Instance.InCombat();
        }

        bool withdrawing = false;
        // A non-conquering raid withdraws when its original ruler is dead or demoted. A conquering
        // raid withdraws only when the target kingdom has dissolved.
        if (raidAction == null || !raidAction.conquering) {
            if (targetRuler.character.dead) {
                withdrawing = true;
            } else if (targetRuler.title.type != PawnTitleType.Ruler) {
                withdrawing = true;
            }
        } else {
            if (targetKingdom.dissolved) {
                withdrawing = true;
            }
        }
        if (!withdrawing) {
            // While attacking, a playing raid withdraws when its timeout has passed. While still
            // going, a raid whose action has no outcome yet withdraws if a war effect would apply
            // to kingdoms already at war.
            if (state == State.Attacking) {
                if (targetPlace.playing && !timeout.IsZero()) {
                    withdrawing = Manager<TimeManager>.Instance.seconds > timeout;
                }
            } else if (
                raidAction != null && this.outcome == null
            ) {
                withdrawing = WithdrawToPreventDupeWar();
            }
        }

        // Withdrawal sends the party home, or off the map if the leader has no kingdom. Result
        // Withdrawing makes Left call Victorious.
        if (withdrawing) {
            state = State.Returning;
            if (executor.leader.title.kingdom != null) {
                executor.GoTo(executor.leader.title.kingdom.home);
            } else {
                executor.Leave();
            }

            if (targetPlace.playing) {
                Manager<ToastManager>.Instance.QueueToast(
                    name + " are Withdrawing!", ToastStinger.Neutral
                );
            }
            Manager<KingdomManager>.Instance.Log(
                "Raids", executor.GetLogName() + ": withdrawing!"
            );

            result = Result.Withdrawing;

            return true;
        }

        // Only an attacking, non-conquering raid can retreat. For example, with a healthStart of
        // 300 and a threshold of 0.4, it retreats once the summed current Health is 120 or less.
        // If healthStart is still zero, only a total of zero or below triggers it.
        if (state == State.Attacking) {
            bool retreating = false;
            if (
                raidAction == null || !raidAction.conquering
            ) {
                float healthBalance = 0.0f;
                executor.VisitMembers(character => {
                    healthBalance += character.stats.GetStatValue("Health");
                });
                if (healthBalance <= healthStart * retreatThreshold) {
                    retreating = true;
                }
            }
            if (retreating) {
                if (targetPlace.playing) {
                    Manager<ToastManager>.Instance.QueueToast(
                        name + " are Retreating!", ToastStinger.Neutral
                    );
                }
                // The retreat outcome is enacted, and helpless members are set to be abandoned,
                // before the party turns home. Result Retreating makes Left call Defeated.
                if (raidAction != null && raidAction.retreatOutcome != null) {
                    raidAction.retreatOutcome.Enact(this, from, to);
                }
                executor.SetAbandonHelpless(true);
                state = State.Returning;
                if (executor.leader.title.kingdom != null) {
                    executor.GoTo(executor.leader.title.kingdom.home);
                } else {
                    executor.Leave();
                }
                Manager<KingdomManager>.Instance.Log(
                    "Raids", executor.GetLogName() + ": retreating!"
                );

                result = Result.Retreating;

                return true;
            }

        }
        return false;
    }
    /// <summary>
    /// Runs every frame. It ends a fully disabled playing raid, lets the evaluation turn the raid
    /// back, and then advances the current state.
    /// </summary>
    public override void Tick (float dt) {
        base.Tick(dt);

        if (targetPlace != null && targetPlace.playing) {
            // An empty party also leaves allDisabled true, so the quest ends.
            bool allDisabled = true;
            executor.VisitMembers(character => {
                if (character.dead)	{
                    return;
                }
                if (character.downed) {
                    return;
                }
                allDisabled = false;
            });
            if (allDisabled) {
                // If we're just dead we're just dead
                End();
                return;
            }
        }

        int livingTargets;
        int uprightTargets = 0;
        // The evaluation is skipped once returning. When it turns the raid back this frame, the
        // state handling below waits for the next Tick.
        if (state != State.Returning && EvaluateTargetAndMaybeWithdrawOrRetreat(out livingTargets, out uprightTargets)) {
            return;
        }

        if (state == State.Going) {
            if (executor.place == targetPlace) {
                // The first frame at a playing target place, for an undiscovered raid at war: it
                // sums a Melee roll for each raider and for each non-prisoner, non-downed member
                // of the kingdom, wherever they are. If the defenders match or beat the raiders,
                // it queues the incoming-enemies petition.
                if (targetPlace.playing && !checkedWarning) {
                    checkedWarning = true;
                    if (!discovered && targetPlace.kingdom.AtWar(executor.leader.title.kingdom)) {
                        float raidingTotal = 0.0f;
                        foreach (Pawn raider in executor.members) {
                            raidingTotal += raider.character.DistributedRoll("Melee");
                        }

                        float defendingTotal = 0.0f;
                        foreach (Pawn defender in targetPlace.kingdom.members) {
                            if (defender.title.type == PawnTitleType.Prisoner || defender.character.downed) {
                                continue;
                            }
                            defendingTotal += defender.character.DistributedRoll("Melee");
                        }

                        if (defendingTotal >= raidingTotal) {
                            OctScriptContext context = OctScriptContext.AllocateContext();
                            context.SetValue("party", executor);
                            Manager<PetitionManager>.Instance.QueuePetition(
                                Manager<PetitionManager>.Instance.GetType("Oct.Petitions.IncomingEnemies"),
                                null,
                                context
                            );
                        }
                    }
                }

                // The attack starts only after the party has finished arriving. Timeout begins 15
                // seconds ahead.
                if (!executor.arriving) {
                    state = State.Attacking;
                    timeout = Manager<TimeManager>.Instance.seconds + 15.0f;
                    // When the target place is not playing, the best-scored outcome is enacted
                    // right away and raidInfo is built. For a playing place, Discovered builds
                    // raidInfo.
                    if (!targetPlace.playing) {
                        DiplomaticActionOutcome outcome;
                        float intensity;
                        action.ScoreOutcomes(this.from, this.to, out outcome, out intensity);
                        outcome.Enact(this, this.from, this.to);
                        raidInfo = new RaidInformation(
                            executor.leader.title.kingdom != null ? executor.leader.title.kingdom.ruler : executor.leader,
                            targetKingdom.ruler, targetKingdom.GetWar(from.kingdom)
                        );
                    }

                    // When the place is not playing, healthStart and raid participation are
                    // recorded here. For a playing place, Discovered records them.
                    if (!targetPlace.playing) {
                        executor.VisitMembers(character => {
                            healthStart += character.stats.GetStatMax("Health");
                            if (character.pawn != null) {
                                new ParticipatedInRaidInformation(character.pawn, raidInfo);
                            }
                        });
                    }

                    if (targetKingdom != null) {
                        Manager<KingdomManager>.Instance.Log(
                            "Raids", executor.GetLogName() + ": raiding " + targetKingdom.GetLogName() + "!"
                        );
                    }

                    // When the place is not playing, one turn roll happens at once. The first
                    // combat round comes 7.5 to 22.5 seconds later, from 15 × (0.5 + random).
                    if (!targetPlace.playing) {
                        RollTurn();

                        nextSimDamage = Manager<TimeManager>.Instance.seconds + 15.0f * (0.5f + Random.value);
                    }
                }
            }
        } else if (state == State.Attacking) {
            // On a playing place, each member is reassessed every frame and given one objective.
            if (targetPlace.playing) {
                bool foundObjective = false;
                // Rebuilt every frame. Members visited later skip characters already claimed for
                // Free or Capture this frame.
                sideObjectives.Clear();
                // An undiscovered party with props forces discovery once every prop is built. An
                // empty prop list also counts as all built.
                if (
                    !discovered && executor.props != null
                ) {
                    bool allBuilt = true;
                    foreach (PropActor prop in executor.props) {
                        if (!prop.buildComplete) {
                            allBuilt = false;
                        }
                    }
                    if (allBuilt) {
                        ForceDiscover();
                    }
                }
                // The turn roll runs once, after turnTimer passes, only with the Esteem gate open
                // and a leader with a kingdom.
                if (
                    Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem") &&
                    executor.leader.title.kingdom != null &&
                    !turnTimer.IsZero() && Manager<TimeManager>.Instance.seconds > turnTimer
                ) {
                    RollTurn();
                    turnTimer = TimeStamp.Zero;
                }
                executor.VisitMembers(character => {
                    if (character.dead)	{
                        return;
                    }
                    if (character.downed) {
                        return;
                    }
                    if (character.offMap) {
                        return;
                    }
                    // Candidates must score above zero to replace the empty choice, and each later
                    // candidate must beat the best so far.
                    FightTarget target = FightTarget.None;
                    float bestScore = 0.0f;
                    TargetObjective targetObjective = TargetObjective.None;
                    Pawn lord = executor.faction.kingdom != null ? executor.faction.kingdom.ruler : executor.leader;
                    // Catapult jobs apply only while targets are upright, and only to humanoids.
                    // The distance term is a quarter of the pathing distance, taken as negative.
                    // At 40 units it is -10: Build or Deposit scores 40, and firing scores 50.
                    if (uprightTargets > 0 && character.type.genus == CharacterType.Genus.Humanoid && executor.props != null) {
                        foreach (PropActor prop in executor.props) {
                            CatapultPropActor catapult = prop as CatapultPropActor;
                            if (catapult != null) {
                                float distance = - prop.GetPathingTargetDistance(character);
                                distance *= 0.25f;
                                // Building needs the build to have started or the materials to be
                                // present. Otherwise the member deposits materials.
                                if (!prop.buildComplete) {
                                    if (prop.buildStarted) {
                                        if (distance + 50.0f > bestScore) {
                                            target = prop;
                                            bestScore = distance + 50.0f;
                                            targetObjective = TargetObjective.Build;
                                        }
                                    } else if (prop.inventory.CountByFilter(prop.type.buildItemFilter) >= prop.type.buildItemCount) {
                                        if (distance + 50.0f > bestScore) {
                                            target = prop;
                                            bestScore = distance + 50.0f;
                                            targetObjective = TargetObjective.Build;
                                        }
                                    } else if (distance + 50.0f > bestScore) {
                                        target = prop;
                                        bestScore = distance + 50.0f;
                                        targetObjective = TargetObjective.Deposit;
                                    }
                                } else if (discovered) {
                                    FireCatapultCommand fire = catapult.GetOrIssueFireCommand();
                                    if (fire != null) {
                                        bool any = true;
                                        // Firing is open only when the command has no executor yet
                                        // or belongs to this member.
                                        if (fire.executor != null && fire.executor != character.commands) {
                                            any = false;
                                        }
                                        if (any && distance + 60.0f > bestScore) {
                                            target = prop;
                                            bestScore = distance + 60.0f;
                                            targetObjective = TargetObjective.FireCatapult;
                                        }
                                    }
                                }

                                // Defend is tried against every catapult. With bestScore starting
                                // at 0, it can only win within 100 units: at 60 units it scores
                                // 10, and at 120 units it scores -5. For the same prop it never
                                // beats Build or Deposit.
                                if (distance + 25.0f > bestScore) {
                                    target = prop;
                                    bestScore = distance + 25.0f;
                                    targetObjective = TargetObjective.Defend;
                                }
                        
                            }
                        }
                    }

                    // A member already fighting toward a position keeps the flame-arrow job at
                    // score 60.
                    if (character.commands.command is FightCommand current) {
                        if (current.target.type == FightTargetType.Position) {
                            target = current.target;
                            targetObjective = TargetObjective.FlameArrow;
                            bestScore = 60.0f;
                        }
                    }
                    // Looks for a flame-arrow shot only when nothing else was chosen and the
                    // member carries fire ammo and a secondary weapon that deals damage.
                    if (targetObjective == TargetObjective.None && character.type.genus == CharacterType.Genus.Humanoid) {
                        if (
                            character.inventory.GetEquipped("Ammo") is StackedItem bowAmmo &&
                            bowAmmo.stackedType is ProjectileStackedItemType projectileAmmoType &&
                            projectileAmmoType.projectileType.fire &&
                            character.inventory.GetEquipped("Secondary") is InstancedItem equipped &&
                            equipped.GetStat("Damage") > 0.0f
                        ) {
                            Vector3 hitSpot = Vector3.negativeInfinity;
                            Vector3 shootSpot = Vector3.negativeInfinity;
                            // PickTarget weighs strategic addresses by burn rate. The validator
                            // then checks the floor below each address from a height of 33, and
                            // rejects it if the floor belongs to a different address.
                            if (Manager<StrategyManager>.Instance.PickTarget(
                                (potAddress, potTarget) => potTarget.burnRate,
                                potAddress => {
                                    {
                                        Vector3 actualAddress = potAddress;
                                        actualAddress.y = 33.0f;
                                        actualAddress.y = Manager<PathingManager>.Instance.GetFloorBelow(
                                            null, actualAddress, BlockingQuery.Movement, out var _
                                        );
                                        if ((StrategicAddress)actualAddress != potAddress) {
                                            return false;
                                        }
                                        Vector3 delta = actualAddress - character.pos;
                                        delta.y = 0;
                                        Quaternion look = Quaternion.LookRotation(delta);
                                        // Runs two tries, with i = -1 and i = 0. The first offsets
                                        // the angle by up to 45 from the bearing to the address,
                                        // and the second uses the bearing itself.
                                        for (int i = -1; i < 1; i++) {
                                            float angle = look.eulerAngles.y + Random.value * 45.0f * i;
                                            // The clamps give 10 and 15, so the shooting spot is
                                            // 10 to 15 units out from the address.
                                            float dist = OctoberMath.DistributedRandom(
                                                Mathf.Clamp(16.0f, 5.0f, 10.0f),
                                                Mathf.Clamp(64.0f, 10.0f, 15.0f),
                                                2.0f
                                            );
                                            Vector3 bombSpot = actualAddress + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * dist;
                                            TilePos bombTile = bombSpot;
                                            // Strictly disallow anywhere the height is too different
                                            if (bombTile.IsInBounds()) {
                                                bombSpot.y = 33.0f;
                                                bombSpot.y = Manager<PathingManager>.Instance.GetFloorBelow(
                                                    null, bombSpot, BlockingQuery.Pathing, out var _
                                                );
                                                if (bombSpot.y > -16.0f) {
                                                    bombTile = bombSpot;
                                                    // Strictly disallow anywhere we just bombed
                                                    bool disallow = true;
                                                    // If any check here trips, the loop ends and the
                                                    // validator falls through to return false.
                                                    if (Manager<StrategyManager>.Instance.GetValue(bombTile) > 0.0f) {
                                                        disallow = false;
                                                        break;
                                                    }
                                                    // Strictly disallow anywhere we can't walk to or couldn't path to
                                                    if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(null, bombTile)) {
                                                        disallow = false;
                                                        break;
                                                    }
                                                    // Strictly disallow anything but plain ground
                                                    if (Manager<TerrainManager>.Instance.TileType(bombTile) != TerrainTileType.Empty) {
                                                        disallow = false;
                                                        break;
                                                    }

                                                    // Aims straight at the address at the ranged
                                                    // attack's speed, and adds half of the gravity drop
                                                    // over the flight time. The trace starts from the
                                                    // member's current firing position.
                                                    if (disallow) {
                                                        Vector3 shootPos = character.GetRangedFirePos();
                                                        Vector3 delta2 = actualAddress - shootPos;
                                                        float dist2 = delta2.magnitude;
                                                        float speed = Manager<CharacterManager>.Instance.secondaryWeaponRangedAttack.speed;
                                                        float time = dist2 / speed;
                                                        Vector3 shootVelo = delta2.normalized * speed - 0.5f * (
                                                            ProjectileManager.ProjectileGravity *
                                                            projectileAmmoType.projectileType.gravity * time
                                                        );
                                                        ProjectileHitResult hitResult = Manager<ProjectileManager>.Instance.Trace(
                                                            projectileAmmoType.projectileType, shootPos, shootVelo, null
                                                        );
                                                        // The shot is accepted when the trace lands in the
                                                        // same address, or when it strikes a burnable prop
                                                        // while travelling downward.
                                                        if ((StrategicAddress)hitResult.at == potAddress) {
                                                            hitSpot = actualAddress;
                                                            shootSpot = bombSpot;
                                                            return true;
                                                        }
                                                        PropActor prop = hitResult.actor as PropActor;
                                                        if (prop != null && prop.type.burnRate > 0.0f && hitResult.dir.y < 0.0f) {
                                                            hitSpot = actualAddress;
                                                            shootSpot = bombSpot;
                                                            return true;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        return false;
                                    }
                                }
                            ) != StrategicAddress.Invalid) {
                                // The target holds both the spot to hit and the spot to shoot
                                // from, and scores 60.
                                target = new FightTarget(hitSpot, shootSpot);
                                targetObjective = TargetObjective.FlameArrow;
                                bestScore = 60.0f;
                            }
                        }
                    }


                    // Considers each perceived, living, non-ignored member of the target faction
                    // not already claimed this frame. The base score is 100 minus the pathing
                    // distance.
                    foreach (CharacterPerception percep in character.perception.perceived) {
                        if (percep.of.faction != targetKingdom.faction) {
                            continue;
                        }
                        if (percep.of.dead) {
                            continue;
                        }
                        if (percep.of.statusEffects.GetEffect("Ignored") != null) {
                            continue;
                        }
                        if (sideObjectives.Contains(percep.of)) {
                            continue;
                        }
                        float score = 100.0f - percep.of.GetPathingTargetDistance(character);

                        // With a task job in hand, an enemy only scores by being close to the
                        // job's target or to the member. Later members in the party get wider
                        // margins. Index 0 gets 1 unit and a score of 55, and index 2 gets 3 units
                        // and 65. An armed enemy adds 5 units, except while firing.
                        if (targetObjective == TargetObjective.Defend || targetObjective == TargetObjective.Build || targetObjective == TargetObjective.Deposit || targetObjective == TargetObjective.FireCatapult || targetObjective == TargetObjective.FlameArrow) {
                            float targetPrefer = 1.0f + executor.members.IndexOf(character.pawn);
                            float pathPrefer = 1.0f;
                            float scorePrefer = 55.0f + executor.members.IndexOf(character.pawn) * 5.0f;
                            if (
                                targetObjective != TargetObjective.FireCatapult && targetObjective != TargetObjective.FlameArrow &&
                                percep.of.inventory != null && percep.of.inventory.IsDrawn("Secondary") &&
                                percep.of.inventory.GetEquipped("Secondary") is InstancedItem equipped &&
                                equipped.GetStat("Damage") > 0.0f
                            ) {
                                targetPrefer += 5.0f;
                                pathPrefer += 5.0f;
                            }
                            // Mathf.Lerp clamps its factor. For index 0, an unarmed enemy 3 units
                            // from the prop scores 55 × (1 - 0.4) = 33. A position-only target
                            // gives 0. pathScore peaks 10 higher, so a very close enemy can
                            // preempt a flame-arrow shot worth 60.
                            float targetScore = target.actor != null ? Mathf.Lerp(
                                scorePrefer, 0.0f,
                                (target.actor.GetPathingTargetDistance(percep.of) - targetPrefer) / 5.0f
                            ) : 0.0f;
                            float pathScore = Mathf.Lerp(
                                scorePrefer + 10.0f, 0.0f,
                                (character.GetPathingTargetDistance(percep.of) - pathPrefer) / 1.0f
                            );
                            if (character.TargetIsFleeing(percep.of)) {
                                score = targetScore;
                            } else {
                                score = Mathf.Max(targetScore, pathScore);
                            }
                        }
                        
                        TargetObjective potentialTargetObjective = TargetObjective.None;
                        // Animals: downed ones are skipped unless conquering, and are then scaled
                        // ×0.05. Upright animals not fighting are scaled ×0.05. Every animal is
                        // then halved.
                        if (percep.of.type.genus == CharacterType.Genus.Animal) {
                            if (percep.of.downed) {
                                if (raidAction == null || !raidAction.conquering) {
                                    continue;
                                }
                                score *= 0.05f;
                            } else {
                                if (!(percep.of.commands.command is FightCommand)) {
                                    score *= 0.05f;
                                }
                            }
                            score *= 0.5f;
                            potentialTargetObjective = TargetObjective.Kill;
                        } else if (percep.of.pawn.title.type < PawnTitleType.Noble) {
                            if (percep.of.pawn.GetOpinionValue(lord) > percep.of.pawn.obedience.GetValue()) {
                                if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem")) {
                                    potentialTargetObjective = TargetObjective.Free;
                                } else {
                                    potentialTargetObjective = TargetObjective.Kill;
                                }
                                score *= 0.2f;
                            } else {
                                if (percep.of.pawn.title.type == PawnTitleType.Serf) {
                                    potentialTargetObjective = TargetObjective.Kill;
                                    score *= 0.5f;
                                }
                            }
                        } else {
                            // Nobles and above: a downed ruler is captured at ×0.1. Other downed
                            // nobles are skipped unless conquering, and are then killed at ×0.1.
                            // Upright ones are killed at full score.
                            if (percep.of.downed) {
                                if (percep.of.pawn == targetKingdom.ruler) {
                                    potentialTargetObjective = TargetObjective.Capture;
                                    score *= 0.1f;
                                } else {
                                    if (raidAction == null || !raidAction.conquering) {
                                        continue;
                                    }
                                    potentialTargetObjective = TargetObjective.Kill;
                                    score *= 0.1f;
                                }
                            } else {
                                potentialTargetObjective = TargetObjective.Kill;
                            }
                        }

                        // Ties keep the earlier choice.
                        if (score > bestScore) {
                            target = percep.of;
                            bestScore = score;
                            targetObjective = potentialTargetObjective;
                        }
                    }

                    // Each case ends this member's turn, except FlameArrow when the member already
                    // shoots at a position, and None.
                    switch (targetObjective) {
                        case TargetObjective.Kill: {
                            foundObjective = true;

                            {
                                // Kill issues no new command. It locks retargeting on an attacking
                                // fight with a different target, or cancels any other command.
                                if (character.commands.command is FightCommand fight && !fight.defend) {
                                    if (fight.target != target) {
                                        fight.CanRetarget(false);
                                    }
                                } else {
                                    if (character.commands.command != null) {
                                        character.commands.command.Cancel();
                                    }
                                }
                                return;
                            }
                        }
                        case TargetObjective.Free: {
                            foundObjective = true;

                            // Free and Capture both claim the character in sideObjectives. If the
                            // member already runs the same command on the same target, it only
                            // records the claim. Otherwise it replaces the current command with
                            // one at priority -30.
                            if (character.commands.command is FreeCharacterCommand free && free.targetCharacter == target) {
                                sideObjectives.Add(free.targetCharacter);
                                return;
                            }
                            Character targetCharacter = target.actor as Character;
                            if (targetCharacter != null) {
                                sideObjectives.Add(targetCharacter);
                                if (character.commands.command != null) {
                                    character.commands.command.Cancel();
                                }
                                FreeCharacterCommand freeData = new FreeCharacterCommand(character, targetCharacter, true);
                                freeData.SetPriority(-30.0f);
                                character.commands.AttemptExecute(freeData);
                            }

                            return;
                        }
                        case TargetObjective.Capture: {
                            foundObjective = true;

                            if (character.commands.command is CaptureCharacterCommand capture && capture.target == target) {
                                sideObjectives.Add(capture.target);
                                return;
                            }
                            Character targetCharacter = target.actor as Character;
                            if (targetCharacter != null) {
                                sideObjectives.Add(targetCharacter);
                                if (character.commands.command != null) {
                                    character.commands.command.Cancel();
                                }
                                CaptureCharacterCommand captureData = new CaptureCharacterCommand(character, targetCharacter);
                                captureData.SetPriority(-30.0f);
                                character.commands.AttemptExecute(captureData);
                            }

                            return;
                        }
                        case TargetObjective.Deposit: {
                            PropActor targetProp = target.actor as PropActor;
                            if (targetProp != null) {
                                foundObjective = true;
                                if (!(character.commands.command is DepositItemsCommand)) {
                                    if (character.commands.command != null) {
                                        character.commands.command.Cancel();
                                    }
                                    // The item type is the last type the build filter visits. A
                                    // member deposits a full stack of it if it is a stacked type,
                                    // and otherwise one item.
                                    IItemType itemType = null;
                                    int depositCount = 1;
                                    targetProp.type.buildItemFilter.Visit(type => {
                                        itemType = type;
                                    });
                                    if (itemType.definition is StackedItemType stacked) {
                                        depositCount = stacked.stackLimit;
                                    }
                                    DepositItemsCommand deposit = new DepositItemsCommand(
                                        character, targetProp, targetProp.type.buildItemFilter, depositCount, depositCount, false
                                    );
                                    deposit.SetPriority(-30.0f);
                                    character.commands.AttemptExecute(deposit);
                                }
                            }
                            return;
                        }
                        case TargetObjective.Build: {
                            PropActor targetProp = target.actor as PropActor;
                            if (targetProp != null) {
                                foundObjective = true;
                                if (!(character.commands.command is ConstructPropCommand)) {
                                    if (character.commands.command != null) {
                                        character.commands.command.Cancel();
                                    }
                                    ConstructPropCommand construct = new ConstructPropCommand(character, targetProp);
                                    construct.SetPriority(-30.0f);
                                    character.commands.AttemptExecute(construct);
                                }
                            }
                            return;
                        }
                        case TargetObjective.FireCatapult: {
                            CatapultPropActor targetTower = target.actor as CatapultPropActor;
                            if (targetTower != null) {
                                foundObjective = true;
                                // Takes over the catapult's shared fire command unless this member
                                // already runs it.
                                FireCatapultCommand fire = targetTower.GetOrIssueFireCommand();
                                if (fire != null && fire.executor != character.commands) {
                                    if (character.commands.command != null) {
                                        character.commands.command.Cancel();
                                    }
                                    fire.SetPriority(-30.0f);
                                    character.commands.AttemptExecute(fire);
                                }
                            }
                            return;
                        }
                        case TargetObjective.FlameArrow: {
                            foundObjective = true;
                            // A member already shooting at a position keeps that shot. Otherwise a
                            // new ranged fight toward the chosen target replaces its command.
                            if (character.commands.command is FightCommand fight && fight.useRanged) {
                                if (fight.target.type == FightTargetType.Position) {
                                    break;
                                }
                            }
                            if (character.commands.command != null) {
                                character.commands.command.Cancel();
                            }
                            FightCommand fightCommand = new FightCommand(character, target, true);
                            fightCommand.SetPriority(-30.0f);
                            character.commands.AttemptExecute(fightCommand);
                            return;
                        }
                        case TargetObjective.Defend: {
                            foundObjective = true;
                            // An existing defend command is kept while under 30 seconds old or
                            // while it has a target. Otherwise a new defend is placed at a random
                            // point 3 units around the target, with a radius of 5.
                            if (
                                !(character.commands.command is FightCommand defend && defend.defend && (
                                    Manager<TimeManager>.Instance.seconds < defend.defendAt + 30.0f ||
                                    defend.target != null
                                ))
                            ) {
                                if (character.commands.command != null) {
                                    character.commands.command.Cancel();
                                }
                                FightCommand command = new FightCommand(character, false);
                                Vector3 spot = target.pos;
                                spot += Quaternion.Euler(0.0f, Random.value * 360.0f, 0.0f) * Vector3.forward * 3.0f;
                                spot.y = Manager<PathingManager>.Instance.GetFloorBelow(
                                    character, spot, BlockingQuery.Movement, out var _
                                );
                                command.Defend(spot, 5.0f);
                                command.SetPriority(-30.0f);
                                character.commands.AttemptExecute(command);
                            }
                            return;
                        }
                        // With nothing chosen, it scans every character of the target faction
                        // except prisoners. Downed ones count only when conquering and nothing is
                        // picked yet. Animals count only when nothing is picked. Others replace
                        // any pick except a non-animal character. The last match wins and is made
                        // perceived for later frames.
                        case TargetObjective.None: {
                            Manager<CharacterManager>.Instance.VisitCharacters(potTarget => {
                                if (potTarget.faction != targetKingdom.faction)	{
                                    return;
                                }
                                {
                                    Pawn potPawn = potTarget.pawn;
                                    if (potPawn != null && potPawn.title.type == PawnTitleType.Prisoner) {
                                        return;
                                    }
                                }
                                if (potTarget.downed) {
                                    if (raidAction == null || !raidAction.conquering) {
                                        return;
                                    }
                                    if (targetObjective != TargetObjective.None) {
                                        return;
                                    }
                                } else if (potTarget.type.genus == CharacterType.Genus.Animal) {
                                    if (targetObjective != TargetObjective.None) {
                                        return;
                                    }
                                } else {
                                    if (targetObjective != TargetObjective.None) {
                                        if (target.actor is Character targetActor && targetActor.type.genus != CharacterType.Genus.Animal) {
                                            return;
                                        }
                                    }
                                }
                                foundObjective = true;
                                target = potTarget;
                                targetObjective = TargetObjective.Kill;
                                character.perception.PerceiveCharacter(potTarget);
                            });
                            // An ongoing fight with a target also counts as having an objective.
                            if (character.commands != null) {
                                if (character.commands.command is FightCommand fight && fight.target != null) {
                                    foundObjective = true;
                                }
                            }
                            break;
                        }
                    }
                });
                // Any member with an objective keeps the raid from timing out for another 15
                // seconds.
                if (executor.place != null && foundObjective) {
                    timeout = Manager<TimeManager>.Instance.seconds + 15.0f;
                }
            } else {
                // Catches up on every round that is due. Raiders strike, then defenders, then the
                // evaluation runs. It stops if the quest ended or the raid turned back. Otherwise
                // the next round is 7.5 to 22.5 seconds later, so 40 overdue seconds can run
                // several rounds in one frame.
                while (Manager<TimeManager>.Instance.seconds > nextSimDamage) {
                    SimulateRaidDamage(executor.leader.title.kingdom, targetKingdom, dt);
                    if (executor == null) {
                        break;
                    }
                    SimulateRaidDamage(targetKingdom, executor.leader.title.kingdom, dt);
                    if (executor == null) {
                        break;
                    }

                    if (EvaluateTargetAndMaybeWithdrawOrRetreat(out livingTargets, out uprightTargets)) {
                        break;
                    }

                    nextSimDamage += 15.0f * (0.5f + Random.value);
                }
            }
        } else if (state == State.Returning) {
            // A party returning from a place that is not playing keeps taking hits while still
            // there, if a round was ever scheduled and the target has a ruler.
            if (executor.place == targetPlace) {
                if (!targetPlace.playing && targetKingdom.ruler != null) {
                    if (executor.leader != null && !nextSimDamage.IsZero()) {
                        while (Manager<TimeManager>.Instance.seconds > nextSimDamage) {
                            SimulateRaidDamage(targetKingdom, executor.leader.title.kingdom, dt);
                            if (executor == null) {
                                break;
                            }

                            nextSimDamage += 15.0f * (0.5f + Random.value);
                        }
                    }
                }
            } else {
                // Away from the target, the quest ends on reaching the leader's home, or at once
                // if the leader has no kingdom.
                if (executor.leader.title.kingdom != null) {
                    if (executor.place == executor.leader.title.kingdom.home) {
                        End();
                    }
                } else {
                    End();
                }
            }
        }
    }

    /// <summary>
    /// Equips raiders once the party is placed. Fire arrows take precedence over hooks, and a
    /// quarter of the members, rounded up, are equipped. For example, 5 members gives ceil(1.25) =
    /// 2.
    /// </summary>
    public override void AllPlaced () {
        if (raidAction != null) {
            if (fireArrows) {
                ItemCategory bowsCategory = Manager<ItemManager>.Instance.GetCategoryById("Oct.Items.Categories.Gear.Weapons.Bows");
                InstancedItemType arrowType = Manager<ItemManager>.Instance.GetItemType("Short Bow") as InstancedItemType;
                List<Pawn> shooters = executor.members.ToList();
                // Sorted by Ranged level, lowest first, so the weakest shooters get the bows.
                shooters.Sort((a, b) => a.character.GetMaxModifiedAttributeLevel("Ranged").CompareTo(b.character.GetMaxModifiedAttributeLevel("Ranged")));
                for (int i = 0; i < Mathf.CeilToInt(shooters.Count * 0.25f); i++) {
                    InstancedItem weapon = shooters[i].character.inventory.GetEquipped("Secondary") as InstancedItem;

                    if (weapon != null) {
                        // A secondary that is not a bow is destroyed and replaced with a Short
                        // Bow, created with random initializer values in 0–0.5 and 0.5–1.
                        if (!weapon.type.Is(bowsCategory)) {
                            weapon.Destroy();
                            weapon = null;
                        }
                    }

                    if (weapon == null) {
                        weapon = arrowType.NewItem(arrowType, new InstancedItemInitializer(Random.value * 0.5f, 0.5f + Random.value * 0.5f));
                        weapon.SetInInventory(shooters[i].character.inventory);
                        weapon.belonging.SetOwner(shooters[i].character.belongings);
                        shooters[i].character.inventory.Equip("Secondary", weapon);
                    }

                    StackedItem ammo = Manager<ItemManager>.Instance.GetItemType("Fire Arrows").NewItem() as StackedItem;
                    ammo.belonging.SetOwner(shooters[i].character.faction.belongings);
                    // Fire-arrow count is round(max(r² × 5, 1)), from 1 to 5. For example, r = 0.8
                    // gives 3.2, which rounds to 3. The arrows belong to the faction, while the
                    // bow belongs to the character.
                    ammo.AddInstances(Mathf.RoundToInt(Mathf.Max(Mathf.Pow(Random.value, 2.0f) * 5, 1)), 1.0f);
                    ammo.SetInInventory(shooters[i].character.inventory);
                    shooters[i].character.inventory.Equip("Ammo", ammo);
                }
            } else if (grapplingHooks) {
                InstancedItemType hookType = Manager<ItemManager>.Instance.GetItemType("Bronze Grappling Hook") as InstancedItemType;
                List<Pawn> climbers = executor.members.ToList();
                // Sorted by Ranged level, highest first. A non-rope secondary is destroyed and
                // replaced with a Bronze Grappling Hook.
                climbers.Sort((a, b) => b.character.GetMaxModifiedAttributeLevel("Ranged").CompareTo(a.character.GetMaxModifiedAttributeLevel("Ranged")));
                for (int i = 0; i < Mathf.CeilToInt(climbers.Count * 0.25f); i++) {
                    InstancedItem hook = climbers[i].character.inventory.GetEquipped("Secondary") as InstancedItem;

                    if (hook != null) {
                        if (!(hook.type is ClimbingRopeInstancedItemType)) {
                            hook.Destroy();
                            hook = null;
                        }
                    }

                    if (hook == null) {
                        hook = hookType.NewItem(hookType, new InstancedItemInitializer(Random.value * 0.5f, 0.5f + Random.value * 0.5f));
                        hook.SetInInventory(climbers[i].character.inventory);
                        hook.belonging.SetOwner(climbers[i].character.belongings);
                        climbers[i].character.inventory.Equip("Secondary", hook);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called when the raid is discovered. It builds raidInfo, adds up the members' maximum Health
    /// into healthStart and records participation. It opens each new technique's gate for the
    /// controlled player kingdom, starts the battle, and raises toasts, a pause and petitions.
    /// Last, it starts the turn timer.
    /// </summary>
    protected override void Discovered () {
        // Returns the first member with fire arrows equipped, or null.
        Pawn GetFireArrower () {
            foreach (Pawn pawn in executor.members) {
                if (pawn.character != null && pawn.character.inventory.GetEquipped("Ammo") is StackedItem ammo && ammo.type.definition.name == "Fire Arrows") {
                    return pawn;
                }
            }
            return null;
        }
        // Returns the first member whose secondary weapon is a climbing rope, or null.
        Pawn GetGrappler () {
            foreach (Pawn pawn in executor.members) {
                if (pawn.character != null && pawn.character.inventory.GetEquipped("Secondary") is InstancedItem equipped && equipped.type.definition is ClimbingRopeInstancedItemType) {
                    return pawn;
                }
            }
            return null;
        }

        base.Discovered();

        Pawn lord = executor.leader.title.kingdom != null ? executor.leader.title.kingdom.ruler : executor.leader;
        raidInfo = new RaidInformation(
            lord, targetKingdom.ruler, targetKingdom.GetWar(from.kingdom)
        );
        for (int i = executor.members.Count - 1; i >= 0; i--) {
            Pawn member = executor.members[i];
            healthStart += member.character.stats.GetStatMax("Health");
            new ParticipatedInRaidInformation(member, raidInfo);
        }

        if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(targetKingdom) && raidAction != null) {
            if (raidAction.conquering) {
                Manager<FlowManager>.Instance.OpenGate("Oct.Flow.Combat.Conquering");
                targetKingdom.IntroducedTech();
            }
            if (fireArrows) {
                Manager<FlowManager>.Instance.OpenGate("Oct.Flow.Combat.FireArrows");
                targetKingdom.IntroducedTech();
            }
            if (grapplingHooks) {
                Manager<FlowManager>.Instance.OpenGate("Oct.Flow.Combat.Hooks");
                targetKingdom.IntroducedTech();
            }
            if (catapults) {
                Manager<FlowManager>.Instance.OpenGate("Oct.Flow.Combat.Catapults");
                targetKingdom.IntroducedTech();
            }
        }

        Manager<FactionManager>.Instance.InBattleWith(
            new BattleSide(executor.faction), new BattleSide(targetKingdom.faction), raidInfo
        );

        // Catapults override the conquering wording, which overrides plain raiding.
        string raid = "Raiding";

        if (raidAction != null && raidAction.conquering) {
            raid = "Attempting To Conquer";
        }
        if (catapults) {
            raid = "Besieging";
        }
        
        Manager<ToastManager>.Instance.QueueToast(
            name + " are " + raid + " us!", ToastStinger.Neutral
        );
            
        ManagerBehavior.Instance.InCombat();
        if (Manager<PropManager>.Instance.IsVisible("UI")) {
            Manager<TimeManager>.Instance.AutoPause();
        }

        // Each petition fires only if its type exists and has not been heard yet. Its context is
        // freed right after. The catapult petition reports whether the first prop is built.
        if (executor.props != null && executor.props.Count > 0) {
            PetitionType petType = Manager<PetitionManager>.Instance.GetType("Oct.Petitions.Defense.Catapults");
            if (petType != null && !Manager<PetitionManager>.Instance.HasHeardType(petType)) {
                OctScriptContext context = OctScriptContext.AllocateContext();
                context.SetValue("complete", executor.props[0].buildComplete);
                Manager<PetitionManager>.Instance.TryTriggerPetition(petType, null, context);
                context.Free();
            }
        }
        Pawn fireArrower = GetFireArrower();
        if (fireArrower != null) {
            PetitionType petType = Manager<PetitionManager>.Instance.GetType("Oct.Petitions.Defense.FireArrows");
            if (petType != null && !Manager<PetitionManager>.Instance.HasHeardType(petType)) {
                OctScriptContext context = OctScriptContext.AllocateContext();
                context.SetValue("shooter", fireArrower);
                Manager<PetitionManager>.Instance.TryTriggerPetition(petType, null, context);
                context.Free();
            }
        }
        Pawn grappler = GetGrappler();
        if (grappler != null) {
            PetitionType petType = Manager<PetitionManager>.Instance.GetType("Oct.Petitions.Defense.Hooks");
            if (petType != null && !Manager<PetitionManager>.Instance.HasHeardType(petType)) {
                OctScriptContext context = OctScriptContext.AllocateContext();
                context.SetValue("grappler", grappler);
                Manager<PetitionManager>.Instance.TryTriggerPetition(petType, null, context);
                context.Free();
            }
        }
        // RollTurn may run ten seconds after discovery.
        turnTimer = Manager<TimeManager>.Instance.seconds + 10.0f;
    }

    public enum Result {
        None, Retreating, Withdrawing
    }
    public enum State {
        Going, Attacking, Returning
    }
    /// <summary>
    /// Characters already taken for Free or Capture this frame. It is cleared at the start of each
    /// attacking Tick on a playing place.
    /// </summary>
    private List<Character> sideObjectives = new List<Character>();
}

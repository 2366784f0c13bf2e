/*
 * Runs a demonic breach as an endless series of monster waves spawned around a BreachActor. Tick
 * alternates between two phases. In the countdown phase, startedNextCountdown is true and the
 * moment waits for nextSpawn. In the fighting phase, it waits until monster health falls to a
 * share of the wave's starting health, then spawns the next wave and starts a new countdown. Waves
 * repeat in the type's list order, and each pass through the list raises cycle, which scales
 * counts and timings. SetBreach must be called before the first Tick reaches the spawn logic,
 * since that code reads breach. The moment ends when every player kingdom member is dead.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class EndlessMonsterMoment : Moment
{
    /// <summary>
    /// Counts monsters spawned over the whole moment; later spawns can carry more loot.
    /// </summary>
    private int spawns;
    public EndlessMonsterMomentStats stats { get; private set; } = new EndlessMonsterMomentStats();
    protected EndlessMonsterMomentType endlessType => type as EndlessMonsterMomentType;
    public float portalScale { get; private set; } = 1f;
    private int wave;
    private float waveHealth;
    public Notification countdownNotification { get; private set; }
    private TimeStamp nextSpawn;
    /// <summary>
    /// Starts true with nextSpawn set to the creation time, so the first tick enters the fighting
    /// phase with waveHealth 0. With no participants, 0 &lt;= 0 holds and wave 1 spawns at once.
    /// </summary>
    private bool startedNextCountdown = true;

    public BreachActor breach { get; private set; }

    public void SetBreach(BreachActor breach)
    {
        this.breach = breach;
    }

    private TimeStamp earliestNextSpawn;
    /// <summary>
    /// For example, with 4 waves in the list, waves 1 to 4 give cycle 0 and wave 5 gives cycle 1.
    /// Wave 0 also gives 0.
    /// </summary>
    private int cycle => Mathf.Max(wave-1, 0) / endlessType.waves.Count;
    private int mageWave;
    private MagicianMoment magicianMoment;

    public EndlessMonsterMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        Discover();

        nextSpawn = Manager<TimeManager>.Instance.seconds;
        // The magician is offered from wave 6 on a first breach. Each breach already survived can
        // push this later, by up to 5 waves.
        mageWave = 6 + Mathf.RoundToInt(Random.value * 5 * Manager<BreachManager>.Instance.breachesSurvived);

        stats.SetYearOpened(Manager<TimeManager>.Instance.year);

        context.SetValue("kontra", Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player").Instance());
        context.SetValue("demonkin", Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Demonkin.Demonier").Instance());

        // This heartbeat tap is paired with the untap in Ended.
        Manager<MomentManager>.Instance.TapHeartbeats(1f, "Breach");
    }

    public EndlessMonsterMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }

    /// <summary>
    /// Sums the Health stat of participants of the Monster genus only.
    /// </summary>
    private float ParticipantHealth()
    {
        float total = 0f;
        for (int i = participants.Count-1; i >= 0; i--) {
            if (participants[i].type.genus == CharacterType.Genus.Monster) {
                total += participants[i].stats.GetStatValue("Health");
            }
        }
        return total;
    }

    protected override void Discovered()
    {
        base.Discovered();

        Manager<ToastManager>.Instance.QueueToast("Demonic Breach Opened!", ToastStinger.Neutral, 1f);
    }

    public void Sealed()
    {
        Manager<ToastManager>.Instance.QueueToast("Demonic Breach Sealed!", ToastStinger.Positive, 1f);

        // Relic quality grows with the waves spawned: after wave 11 it is (11-1)/25 = 0.4.
        BreachTrophyInstancedItem brachTrophyItem = new BreachTrophyInstancedItem(Manager<ItemManager>.Instance.GetItemType("Breach Relic"), new InstancedItemInitializer((wave-1)/25f, 1f));
        brachTrophyItem.SetStats(stats);
        Manager<ItemManager>.Instance.DropItem(breach.pos, brachTrophyItem, Ignored.No, Log.Added, "secured");
        Manager<FactionManager>.Instance.playerFaction.Celebrate();
    }

    protected override void Ended()
    {
        if (countdownNotification != null) {
            countdownNotification.Destroy();
            countdownNotification = null;
        }

        Manager<MomentManager>.Instance.UntapHeartbeats(1f, "Breach");

        if (breach != null) {
            breach.Destroy();
            breach = null;
        }
        // Participants still off the map are destroyed along with any portal. Those on the map
        // portal out over 0.125*(1 to 2)*60, that is 7.5 to 15.
        for (int i = participants.Count-1; i >= 0; i--) {
            Character participant = participants[i];
            if (participant.offMap) {
                if (participant.portal != null) {
                    participant.portal.Destroy();
                }
                participant.Destroy();
            } else {
                participant.PortalOut(0f, 0.125f * (1f + Random.value) * 60f);
            }
        }
        base.Ended();
    }

    public void SpawnMonster(CharacterType monster, TilePos tile, float delay)
    {
        spawns++;
        Character monsterCharacter = Manager<CharacterManager>.Instance.GenerateCharacter(monster);
        float chance = OctoberMath.DistributedRandom(0f, 1f, 2);
        // For example, chance 0.5 on the 9th spawn gives 0.25 + 0.5 + 0.125*8*0.25 = 1.0 times the
        // type's loot value.
        float lootValue = (0.25f + (chance + (Mathf.Pow(chance, 3) * (spawns-1) * 0.25f))) * monsterCharacter.type.lootValue;
        monsterCharacter.SetLootValue(lootValue);
        // Arrival is measured from nextSpawn, not from now. The jitter 0.25*max(value-0.5, 0) is 0
        // half the time and at most 0.125 otherwise.
        TimeStamp iArrived = nextSpawn + 60f * (delay + 0.25f * Mathf.Max(Random.value - 0.5f, 0f));
        // A monster at the breach tile is queued on the breach. Elsewhere it portals in, with the
        // portal opening 0.125 to 0.25 times 60 before arrival; both times are passed relative to
        // now.
        if (tile == breach.tilePos) {
            breach.QueueSpawn(monsterCharacter, iArrived);
        } else {
            TimeStamp iTooK = iArrived - 60f * Mathf.Lerp(0.125f, 0.25f, Random.value);
            monsterCharacter.PortalIn(tile, (float)(iTooK - Manager<TimeManager>.Instance.seconds), (float)(iArrived - Manager<TimeManager>.Instance.seconds), tile != breach.tilePos);
        }
        AddParticipant(monsterCharacter);
    }

    public void SpawnWave(EndlessMonsterMomentWave wave)
    {
        foreach (EndlessMonsterMomentSpawn spawn in wave.spawns) {
            // LerpUnclamped keeps growing past cycle 5. For example, min 2 and max 4 give 2 at
            // cycle 0, 5 at cycle 5 and 8 at cycle 10.
            int count = Mathf.RoundToInt(Mathf.LerpUnclamped(spawn.min, spawn.max+1, cycle/5f));
            for (int i = 0; i < count; i++) {
                TilePos newTilePos = breach.tilePos;
                // Big-portal spawns use the nearest nav spot to the breach. Others use a spot near
                // home. Both fall back to the breach tile.
                if (spawn.bigPortal) {
                    if (!Manager<PathingManager>.Instance.CloseNavSpot(null, breach.tilePos, ref newTilePos, BlockingQuery.Movement, false, true, false, null)) {
                        newTilePos = breach.tilePos;
                    }
                } else {
                    newTilePos = Manager<ZoneManager>.Instance.SpotNearHome(null, null, Random.value <= 0.25f);
                    if (newTilePos == TilePos.Invalid) {
                        newTilePos = breach.tilePos;
                    }
                }
                SpawnMonster(spawn.monsterType, newTilePos, spawn.delay);
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // The kingdom counts as gone when there is no player kingdom or every member is dead.
        bool kingdomGone = true;
        if (Manager<KingdomManager>.Instance.playerKingdom != null) {
            foreach (Pawn kingdom in Manager<KingdomManager>.Instance.playerKingdom.members) {
                if (!kingdom.character.dead) {
                    kingdomGone = false;
                }
            }
        }
        if (kingdomGone) {
            End();
            return;
        }
        if (discovered) {
            ManagerBehavior.Instance.InCombat();
        }

        for (int i = participants.Count-1; i >= 0; i--) {
            if (participants[i].dead) {
                RemoveParticipant(participants[i]);
                continue;
            }
            if (!participants[i].offMap) {
                if (discovered) {
                    if (!participants[i].observed) {
                        participants[i].Observed();
                    }
                }
            }
        }

        if (magicianMoment != null && !magicianMoment.ended) {
            // A magician that has died and reached DeadVerb queues the lost-mage conversation, and
            // its moment is ended.
            if (magicianMoment.participants.Count > 0 && magicianMoment.participants[0].dead && magicianMoment.participants[0].bodyVerbs.verb is DeadVerb) {
                OctScriptContext mageContext = OctScriptContext.AllocateContext();
                mageContext.SetValue("kontra", Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player").Instance() as Demigod);
                mageContext.SetValue("mage", magicianMoment.participants[0].pawn);
                mageContext.SetValue("kingdom", Manager<KingdomManager>.Instance.playerKingdom);
                Manager<ConversationManager>.Instance.QueueScriptableConversation(new ScriptableConversationInstance(mageContext, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Story.Breach.LostMage")));
                magicianMoment.End();
            }
        }
        if (startedNextCountdown) {
            // The notification is destroyed when the countdown elapses. The fighting phase starts
            // only if the breach is not being sealed; otherwise this check repeats every tick.
            if (Manager<TimeManager>.Instance.seconds >= nextSpawn) {
                if (countdownNotification != null) {
                    countdownNotification.Destroy();
                }
                if (breach.sealing == null) {
                    if (wave > 0) {
                        Manager<ToastManager>.Instance.QueueToast("Breach Wave " + wave + "!", ToastStinger.Neutral, 10f);
                        waveHealth = ParticipantHealth();
                    }
                    startedNextCountdown = false;
                    // The minimum fight time is 60*0.5 = 30 at cycle 0 and 7.5 from cycle 10 on,
                    // because Lerp clamps there.
                    earliestNextSpawn = Manager<TimeManager>.Instance.seconds + (60f * (Mathf.Lerp(0.5f, 0.125f, cycle/10f)));
                }
            }
        } else {
            // The threshold share is 0 at cycle 0, so every monster's health must be gone, and
            // rises to 75% at cycle 10. For example, at cycle 2 with waveHealth 1000, the next
            // wave comes at 150 or less.
            if (ParticipantHealth() <= waveHealth * Mathf.Lerp(0f, 0.75f, cycle/10f)) {
                // The minimum fight time is waived once no participants remain. Sealing blocks a
                // new wave either way.
                if ((participants.Count <= 0 || Manager<TimeManager>.Instance.seconds >= earliestNextSpawn) && breach.sealing == null) {
                    startedNextCountdown = true;
                    // The countdown is 30 at cycle 0 and shortens to 15 at cycle 5.
                    nextSpawn = Manager<TimeManager>.Instance.seconds + (60f * (Mathf.Lerp(0.5f, 0.25f, cycle/5f)));
                    countdownNotification = new Notification("Demons Incoming!", null, (float)(nextSpawn - Manager<TimeManager>.Instance.seconds));
                    if (wave > 0) {
                        stats.IncrementWavesSurvived();
                    }
                    // The list index uses wave before it is incremented, so wave then counts the
                    // waves spawned. A survived wave is recorded only once at least one wave has
                    // spawned.
                    SpawnWave(endlessType.waves[wave++ % endlessType.waves.Count]);

                    // The magician is triggered at most once per breach, since a failed trigger
                    // leaves it null for a later retry. The First variant is used when no breach
                    // has yet been survived.
                    if (wave >= mageWave) {
                        if (magicianMoment == null) {
                            MagicianMomentType momentType;
                            if (Manager<BreachManager>.Instance.breachesSurvived == 0) {
                                momentType = Manager<MomentManager>.Instance.GetMomentType("Oct.Moments.Magician.Help.First") as MagicianMomentType;
                            } else {
                                momentType = Manager<MomentManager>.Instance.GetMomentType("Oct.Moments.Magician.Help") as MagicianMomentType;
                            }
                            if (momentType != null) {
                                magicianMoment = Manager<MomentManager>.Instance.TryTriggerMoment(momentType, context) as MagicianMoment;
                                if (magicianMoment != null) {
                                    magicianMoment.SetHelpingWith(this);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

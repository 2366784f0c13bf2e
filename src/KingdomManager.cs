/*
 * Runs the kingdom simulation: it holds the lists of places, pawns, parties, kingdoms and opinion
 * subjects, builds a new world in NewGame, creates the player's starting party in
 * GeneratePlayerParty, and advances everything in Tick. New pawns come from GeneratePawn, which
 * samples a race, an alignment and an opinion of every subject, and can pull each value toward or
 * away from a reference pawn; Chat then spreads information between pawns. Tick runs timed events:
 * yearly population growth and prestige, daily diplomacy and job assignment, and chats every four
 * hours. Diplomacy turns each AI kingdom's best-scored DiplomaticAction into a raid or envoy
 * quest, using GatherRaidingParty for raids.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// A single instance is reached through Manager&lt;KingdomManager&gt;.Instance, and the struct
/// below reads it from there too. The overrides hook into the base class's lifecycle:
/// BeginInitialization, ResetGame, NewGame, PostLoad, StripStartupSave, SaveGame, GameLoaded and
/// Tick.
/// </summary>
public class KingdomManager : Manager<KingdomManager>
{
    /// <summary>
    /// Compile-time switches and tuning values. TargetRivalAmbition sets the ambition the rival
    /// scoring in GeneratePlayerParty aims for, and IntroduceTechEveryYears sets how many in-game
    /// years must pass after a kingdom's last new raid technique before DiplomaticAction may bring
    /// in another.
    /// </summary>
    public const bool RivalryEnabled = true;
	public const bool StartingItems = true;
	public const int HistoryYears = 25;
    public const int TargetRivalAmbition = 250;
    public const float IntroduceTechEveryYears = 8.0f;
    public const bool KingdomsLog = false;
	/// <summary>
	/// Static and writable, unlike its neighbours, so BeginInitialization can set it from the
	/// command line. When true, GeneratePlayerParty carries out the intro's outcome at once instead
	/// of leaving it to the intro quest.
	/// </summary>
	public static bool SkipIntro = false;
    public const bool NoOtherKingdoms = false;
    public const bool OnlyLeader = false;
    public const bool SimOnly = false;
    public const bool AnyLevelStart = false;
    public const bool RandomKingdomSize = false;
    public const bool AllKnowing = false;
    public const bool PlayerPrinciples = false;
	public const float SimFrequency = 1.0f;
	public const float SimRate = 1.0f;
    public const float TravelRate = 1.0f;
    
    #region Structs
    /// <summary>
    /// Scope guard returned by BlockOpinionBasedTransfers. Creating one raises the manager's
    /// preventOpinionBasedTransfers counter and Dispose lowers it again, so blocks can nest and
    /// transfers count as allowed only after the outermost using block ends. A default-constructed
    /// value has blocked false, so its Dispose changes nothing. Each constructed value should be
    /// disposed exactly once, because every Dispose call decrements.
    /// </summary>
    public struct OpinionBasedTransfersBlock : System.IDisposable
    {
        private bool blocked;
        public OpinionBasedTransfersBlock(bool blocked)
        {
            KingdomManager.Instance.preventOpinionBasedTransfers++;
            this.blocked = true;
        }
        public void Dispose()
        {
            if (blocked)
            {
                KingdomManager.Instance.preventOpinionBasedTransfers--;
            }
        }
    }
    #endregion
        
	#region Members
	public Texture overworldTexture;
	public Color overworldColor;
	public Color overworldClearColor;
	[OctSaveIgnoreField]
	public List<KingdomEmblem> emblems = new List<KingdomEmblem>();
	public List<Color> emblemColors = new List<Color>();
	/// <summary>
	/// Places in world order. GenerateKingdom draws homes only from index 1 upward, so places[0]
	/// never becomes an AI home, and GeneratePlayerParty starts the player party there.
	/// </summary>
	public List<Place> places = new List<Place>();
    [OctSaveIgnoreField]
    public List<QuestType> questTypes = new List<QuestType>();
    [OctSaveIgnoreField]
    public List<ISubject> tasks = new List<ISubject>();
    /// <summary>
    /// Everything a pawn can hold an opinion of. NewGame fills it and ResetGame clears it, so a
    /// later NewGame does not add duplicates. GeneratePawn gives each new pawn one opinion per
    /// entry.
    /// </summary>
    public List<ISubject> subjects = new List<ISubject>();
    /// <summary>
    /// Every live pawn. AddPawn and RemovePawn maintain it, and Tick walks it backwards.
    /// </summary>
    public List<Pawn> pawns { get; private set; } = new List<Pawn>();
    /// <summary>
    /// Pawns that get an extra chat with their local ruler in the place chat pass of Tick.
    /// </summary>
    public List<Pawn> importantPawns { get; private set; } = new List<Pawn>();
    public List<Party> parties = new List<Party>();
    public List<Kingdom> kingdoms = new List<Kingdom>();
    [OctSaveIgnoreField]
    private Texture2D kingdomsIcon;
    [OctSaveIgnoreField]
    private List<Kingdom> triedRivals = new List<Kingdom>();
    public Texture unknownPawn;
    /// <summary>
    /// Badge counter for the Kingdoms tab, registered in BeginInitialization and set each Tick from
    /// the player kingdom's queued diplomacy count.
    /// </summary>
    private UIUpdatesBehavior kingdomsUpdates;
    [OctSaveIgnoreField]
    private List<DiplomaticAction> diplomaticActions = new List<DiplomaticAction>();
    #endregion
		
	#region Methods
    #region Registration
    public void AddEmblem(KingdomEmblem emblem)
    {
        emblems.Add(emblem);
    }
    public void AddSubject(ISubject subject)
    {
        subjects.Add(subject);
    }
    /// <summary>
    /// Besides listing the pawn, this creates its scene object from the manager's prefab list,
    /// parents it under the manager object and binds it to the pawn at quarter scale. Kingdom
    /// rulers and the player party leader are later scaled up to half size.
    /// </summary>
    public void AddPawn(Pawn pawn)
    {
        pawns.Add(pawn);
        
        GameObject obj = Object.Instantiate<GameObject>(ManagerBehavior.Instance.prefabs[39]);
        obj.transform.parent = ManagerBehavior.Instance.transform;
        
        pawn.SetBeh(obj.GetComponent<PawnBehavior>());
        pawn.beh.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
    }
    public void RemovePawn(Pawn pawn)
    {
        pawns.Remove(pawn);
    }
    public void AddImportantPawn(Pawn pawn)
    {
        importantPawns.Add(pawn);
    }
    public void RemoveImportantPawn(Pawn pawn)
    {
        importantPawns.Remove(pawn);
    }
    #endregion
    
    #region Local Owner Info
    public string localMageCollectiveSingular { get; private set; }
    public string localMageCollectivePlural { get; private set; }
    #endregion

    #region Local Mage
    public Pawn localMage { get; private set; }
    /// <summary>
    /// PostLoad clears this again if the stored pawn has been destroyed.
    /// </summary>
    public void SetLocalMage(Pawn localMage)
    {
        this.localMage = localMage;
    }
    #endregion
    
    #region Opinion based selection prevention
    /// <summary>
    /// Depth of nested OpinionBasedTransfersBlock scopes. Generation code holds a block while it
    /// creates pawns and moves them between kingdoms and parties.
    /// </summary>
    public int preventOpinionBasedTransfers { get; private set; }
    public OpinionBasedTransfersBlock BlockOpinionBasedTransfers()
    {
        return new OpinionBasedTransfersBlock(true);
    }
    /// <summary>
    /// True only when no block is open.
    /// </summary>
    public bool OpinionBasedTransfersAllowed()
    {
        return preventOpinionBasedTransfers == 0;
    }
    #endregion
    
    #region Update timing
	/// <summary>
	/// Older schedule fields stored as TimeStamps. They are still read so PostLoad can turn nonzero
	/// values into the TimeFrame fields below, and ResetGame sets them back to zero.
	/// </summary>
	[field: OctSaveDeprecatedField]
	public TimeStamp nextPopulationCheck { get; private set; }
	[field: OctSaveDeprecatedField]
	public TimeStamp nextDiplomacy { get; private set; }
	[field: OctSaveDeprecatedField]
	public TimeStamp nextKingdomTasks { get; private set; }
	[field: OctSaveDeprecatedField]
	public TimeStamp nextKingdomPrestige { get; private set; }
	[field: OctSaveDeprecatedField]
	public TimeStamp nextPartyChats { get; private set; }
	[field: OctSaveDeprecatedField]
	public TimeStamp nextPlaceChats { get; private set; }

    /// <summary>
    /// Next due time of each timed event in Tick. Tick compares the TimeManager's current seconds
    /// against each one and moves it forward by the event's period from its previous due time.
    /// </summary>
    public TimeFrame nextPopulationUpdate { get; private set; }
    public TimeFrame nextDiplomacyUpdate { get; private set; }
    public TimeFrame nextKingdomTasksUpdate { get; private set; }
    public TimeFrame nextKingdomPrestigeUpdate { get; private set; }
    public TimeFrame nextPartyChatsUpdate { get; private set; }
    public TimeFrame nextPlaceChatsUpdate { get; private set; }
    #endregion
    
    #region Player Data
    /// <summary>
    /// ShowIntro puts this kingdom's name into the intro script, or a fixed name when it is null.
    /// </summary>
    public Kingdom dissolvedKingdom { get; private set; }
    public void SetDissolvedKingdom(Kingdom dissolvedKingdom)
    {
        this.dissolvedKingdom = dissolvedKingdom;
    }
    /// <summary>
    /// Set by StripStartupSave and cleared by ResetGame. While it is true, Tick returns before
    /// simulating anything.
    /// </summary>
    public bool startupSave { get; private set; }
	public Party playerParty { get; private set; }
    public void ClearPlayerParty()
    {
        playerParty = null;
    }
    public bool IsPlayerParty(Party party)
    {
        return playerParty != null && party == playerParty;
    }
    public Kingdom playerKingdom { get; private set; }
    public void SetPlayerKingdom(Kingdom kingdom)
    {
        playerKingdom = kingdom;
    }
    public bool IsPlayerKingdom(Kingdom kingdom)
    {
        return playerKingdom != null && kingdom == playerKingdom;
    }
    /// <summary>
    /// Performs the same check as IsPlayerKingdom.
    /// </summary>
    public bool IsControlledPlayerKingdom(Kingdom kingdom)
    {
        return playerKingdom != null && kingdom == playerKingdom;
    }
    /// <summary>
    /// Counts any title type at or above Ruler in the enum order. pawn.title is read without a null
    /// check.
    /// </summary>
    public bool IsPlayerRuler(Pawn pawn)
    {
        return playerKingdom != null && pawn.title.kingdom == playerKingdom && pawn.title.type >= PawnTitleType.Ruler;
    }
    /// <summary>
    /// Chosen in GeneratePlayerParty. The player's party members are shaped against this kingdom's
    /// ruler and first serve in it before they desert.
    /// </summary>
    public Kingdom playerRival { get; private set; }
    public void ClearPlayerRival()
    {
        playerRival = null;
    }
    public bool IsPlayerRival(Kingdom kingdom)
    {
        return playerRival != null && kingdom == playerRival;
    }
    #endregion
    
    #region UI
    /// <summary>
    /// Set by ShowKingdomsWindow. It is cleared through the window's onClose event rather than by
    /// HideKingdomsWindow, so it stays in step however the window gets closed.
    /// </summary>
    public UIKingdomsWindowContents kingdomsWindow { get; private set; }
    private void ClearKingdomsWindow()
    {
        kingdomsWindow = null;
    }
    #endregion
		
	#region Actions
    public void AddDiplomaticAction(DiplomaticAction action)
    {
        diplomaticActions.Add(action);
    }
    /// <summary>
    /// Scores every registered action for the pair and returns the highest one. Only a strictly
    /// positive score counts, and on a tie the first action wins. If nothing scores above zero,
    /// bestAction is null and bestScore is 0.
    /// </summary>
    public void DrawDiplomaticAction(PawnContext from, PawnContext to, out DiplomaticAction bestAction, out float bestScore)
    {
        bestAction = null;
        bestScore = 0.0f;

        foreach (var action in diplomaticActions)
        {
            float score = action.ScoreDraw(from, to);
            if (score > bestScore)
            {
                bestAction = action;
                bestScore = score;
            }
        }
    }
    #endregion
		
	#region Operation
	/// <summary>
	/// Builds a pawn and seeds its race, alignment, kingdom size preference and an opinion of every
	/// subject. When reference is given, similarity steers each value: positive values pull toward
	/// the reference's value, negative values push toward its mirror image, and random noise is
	/// added each time. targetAmbition and race go straight to the Pawn constructor. alignmentSeed
	/// keeps float.MaxValue to mean that no seed was given.
	/// </summary>
	public Pawn GeneratePawn(Pawn reference, float similarity, int targetAmbition = -1, float alignmentSeed = float.MaxValue, CharacterType race = null)
    {
        if (race == null)
        {
            // Single-pass weighted pick over humanoid types: each candidate replaces the current
            // choice with probability weight divided by the running total. With weights 1, 1 and
            // 2, the third ends up chosen half the time and each of the others a quarter of the
            // time.
            float totalWeight = 0.0f;
            Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType potRace) =>
            {
                if (potRace.genus == CharacterType.Genus.Humanoid)
                {
                    float weight = 1.0f;
                    if (reference != null)
                    {
                        // The weight moves by the reference's opinion of the race, multiplied by
                        // the sign of similarity plus noise. A similar pawn then leans toward
                        // races the reference likes, and an opposed one toward races it dislikes.
                        // The 0.01 floor keeps every humanoid race possible.
                        weight = Mathf.Max(weight + reference.GetOpinionValue(potRace, false) * (Mathf.Sign(similarity) + OctoberMath.DistributedRandom(-0.5f, 0.5f, 2.0f)), 0.01f);
                    }
                    totalWeight += weight;
                    if (Random.value * totalWeight <= weight)
                    {
                        race = potRace;
                    }
                }
            });
        }
        
        // Blends a freshly sampled value with the reference's value around the midpoint of min and
        // max, using similarity plus noise clamped to between minSimilarity and 1. With min -1,
        // max 1, from 0.8, to -0.4 and a closeness of 0.35, the result is 0.8 + (-1.2 × 0.35) =
        // 0.38.
        float RelateValue(float from, float to, float min, float max, float minSimilarity)
        {
            float center = (max + min) * 0.5f;

            float dFrom = from - center;
            float dTo = to - center;

            float closenessRelativeToReference = Mathf.Clamp(similarity + OctoberMath.DistributedRandom(-0.5f, 0.5f, 2.0f), minSimilarity, 1.0f);
            // A negative closeness mirrors the reference's value across the centre and then blends
            // toward that mirror. With from 0.8, to -0.4 and a closeness of -0.5, dTo becomes 0.4
            // and the result is 0.6, away from the reference.
            if (closenessRelativeToReference < 0.0f)
            {
                dTo = -dTo;
                closenessRelativeToReference = -closenessRelativeToReference;
            }
            
            return center + Mathf.Lerp(dFrom, dTo, closenessRelativeToReference);
        }
        
        Pawn pawn;
        // Keeps constructing until a pawn comes out alive, destroying each dead one first.
        do
        {
            pawn = new Pawn(race, targetAmbition);
            if (pawn.character.dead)
            {
                pawn.Destroy();
                pawn = null;
            }
        } while (pawn == null);
        
        float alignment = alignmentSeed;
        // With no seed, the alignment is uniform over -1 to 1 before any pull toward the
        // reference.
        if (alignmentSeed == float.MaxValue)
        {
            alignment = Random.value * 2.0f - 1.0f;
        }
        if (reference != null)
        {
            alignment = RelateValue(alignment, reference.alignment, -1.0f, 1.0f, -1.0f);
        }
        pawn.SetAlignment(alignment);
        
        // Sampled between 0 and 4, then anything above 2 is halved on its way up, so 3.2 becomes
        // 2.6 and 4 becomes 3.
        float kingdomSizePreference = OctoberMath.DistributedRandom(0.0f, 4.0f, 2.0f);
        if (kingdomSizePreference > 2.0f)
        {
            kingdomSizePreference = 2.0f + (kingdomSizePreference - 2.0f) * 0.5f;
        }
        if (reference != null)
        {
            kingdomSizePreference = RelateValue(kingdomSizePreference, reference.kingdomSizePreference, -1.0f, 1.0f, -1.0f);
        }
        // Stored as a whole number from 0 to 3, so the 2.6 from the example rounds to 3. Tick
        // turns this into a preferred member count of (preference + 1) × 4 − 1.
        pawn.SetKingdomSizePreference(Mathf.RoundToInt(Mathf.Clamp(kingdomSizePreference, 0.0f, 3.0f)));
        
        foreach (var subject in subjects)
        {
            // Defaults used when no opinion range of the race covers the subject.
            float min = -1.0f,
                max = 1.0f,
                center = 0.0f,
                range = 1.0f,
                exp = 2.0f,
                minSimilarity = -1.0f;
            // The first range whose Affects accepts the subject wins, so the order of the race's
            // opinions decides any overlaps.
            foreach (var range2 in race.opinions)
            {
                if (range2.Affects(subject))
                {
                    min = range2.min;
                    max = range2.max;
                    center = range2.center;
                    range = range2.range;
                    exp = range2.exp;
                    minSimilarity = range2.minSimilarity;
                    break;
                }
            }
            
            // Drawn around the range's centre, kept inside min and max, and, when there is a
            // reference, blended again and re-clamped. The feeling value is then converted to raw
            // form before the Opinion is built.
            float value = Mathf.Clamp(OctoberMath.DistributedRandom(center - range, center + range, exp), min, max);
            if (reference != null)
            {
                value = Mathf.Clamp(RelateValue(value, reference.GetOpinionValue(subject, true), min, max, minSimilarity), min, max);
            }
            float raw = Feeling.ValueToRaw(value);
            var opinion = new Opinion(pawn, subject, raw, FeelingReason.None);
        }
        
        pawn.UpdateProfession();
        return pawn;
    }
    
    /// <summary>
    /// Runs length turns, and the speaker alternates each turn. With a length of 5, a speaks on
    /// turns 0, 2 and 4 and b on turns 1 and 3. Each turn the speaker picks a topic limited by
    /// topics and says it; if the listener has a response, it answers in the same turn. A turn with
    /// no topic only swaps the roles.
    /// </summary>
    public void Chat(Pawn a, Pawn b, bool share = true, int length = 10, Pawn.LightTopics topics = Pawn.LightTopics.Anything)
    {
        Pawn first = a;
        Pawn second = b;
        
        for (int i = 0; i < length; i++)
        {
            Information information = first.ChooseTopic(second, null, topics);
            if (information != null)
            {
                information.Speak(first, second, null, true);
                Information opposite = information.GetResponse(first, second);
                if (opposite != null) {
                    opposite.Speak(second, first, null, true);
                }
            }
            
            Pawn temp = first;
            first = second;
            second = temp;
        }
    }
    
    /// <summary>
    /// Linear search that returns the first type whose name matches, or null. It is registered as
    /// the save system's lookup for QuestType references.
    /// </summary>
    public QuestType GetQuestTypeByName(string name)
    {
        foreach (var type in questTypes)
        {
            if (type.name == name)
            {
                return type;
            }
        }
        return null;
    }
    #endregion
    
	public override void BeginInitialization()
	{
		base.BeginInitialization();

        // Only debug-capable builds read -skipintro from the command line, and the first match
        // ends the scan.
        if (ManagerBehavior.IncludeDebug)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "-skipintro")
                {
                    SkipIntro = true;
                    break;
                }
            }
        }
        
        // Registers the Kingdoms tab under the Oct.Flow.Kingdoms gate. Activating the tab opens
        // the window and deactivating it closes it.
        new TabTool(null, "Kingdoms", "Oct.Flow.Kingdoms", true, -300)
            .SetIcon(kingdomsIcon)
            .AddActivatedCallback(ShowKingdomsWindow)
            .AddDeactivatedCallback(HideKingdomsWindow)
            .SetGlobalKey("Oct.UI.Kingdoms");
		
		kingdomsUpdates = Manager<UIManager>.Instance.AddUpdates("Oct.UI.Kingdoms", 0);
        
        // Creates the flow gates that later code checks. DiplomaticAction asks whether the
        // Conquering, FireArrows, Catapults and Hooks gates are open before choosing raid
        // techniques. The combat gates are also marked as non-tutorial.
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Visitors");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Desertion");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Combat.FireArrows");
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Combat.FireArrows");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Combat.Hooks");
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Combat.Hooks");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Combat.Catapults");
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Combat.Catapults");
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Combat.Conquering");
        Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Combat.Conquering");
        
        // Raiding must stay at index 0, because GenerateKingdom raises each ruler's opinion of
        // questTypes[0].
        questTypes.Add(new QuestType("Raiding", typeof(RaidQuest)));
        questTypes.Add(new QuestType("Visiting", typeof(EnvoyQuest)));
        
        foreach (var job in Manager<CommandManager>.Instance.jobs)
        {
            tasks.Add(job);
        }

        Manager<OctSaveManager>.Instance.AddDataRefLookup(typeof(QuestType), GetQuestTypeByName);
    }
    
    public override void ResetGame()
    {
        base.ResetGame();
        
        // Puts the manager back to an empty world and clears the pointers to the player's kingdom,
        // rival, local mage and schedule.
        startupSave = false;

        localMage = null;
        localMageCollectivePlural = null;
        localMageCollectiveSingular = null;

        nextPopulationCheck = TimeStamp.Zero;
        nextDiplomacy = TimeStamp.Zero;
        nextKingdomTasks = TimeStamp.Zero;
        nextKingdomPrestige = TimeStamp.Zero;
        nextPlaceChats = TimeStamp.Zero;
        
        nextPopulationUpdate = TimeFrame.Zero;
        nextDiplomacyUpdate = TimeFrame.Zero;
        nextKingdomTasksUpdate = TimeFrame.Zero;
        nextKingdomPrestigeUpdate = TimeFrame.Zero;
        nextPartyChatsUpdate = TimeFrame.Zero;
        
        triedRivals.Clear();

        // These walk backwards so the loops stay valid if an entry removes itself from its list
        // while being destroyed, disbanded or dissolved.
        for (int i = places.Count - 1; i >= 0; i--) {
            places[i].Destroy();
        }

        for (int i = pawns.Count - 1; i >= 0; i--) {
            pawns[i].Destroy();
        }

        for (int i = parties.Count - 1; i >= 0; i--) {
            parties[i].Disband();
        }

        for (int i = kingdoms.Count - 1; i >= 0; i--) {
            kingdoms[i].Dissolve();
        }
        // Cleared after the dissolve loop.
        dissolvedKingdom = null;
        playerRival = null;
        playerKingdom = null;

        subjects.Clear();

        if (log != null)
        {
            log.Close();
            log = null;
        }
    }
    
    public override void PostLoad()
    {
        base.PostLoad();
        
        // A nonzero population stamp marks data that used the older TimeStamp fields, so every
        // schedule is rebuilt from them. When the stamp is zero, the TimeFrame fields keep
        // whatever was loaded.
        if (nextPopulationCheck.IsZero() == false)
        {
            nextPopulationUpdate = new TimeFrame(nextPopulationCheck);
            nextDiplomacyUpdate = new TimeFrame(nextDiplomacy);
            nextKingdomTasksUpdate = new TimeFrame(nextKingdomTasks);
            nextKingdomPrestigeUpdate = new TimeFrame(nextKingdomPrestige);
            nextPartyChatsUpdate = new TimeFrame(nextPartyChats);
            nextPlaceChatsUpdate = new TimeFrame(nextPlaceChats);
        }
        
        if (localMage != null && localMage.destroyed)
        {
            SetLocalMage(null);
        }
    }
    
    public override void StripStartupSave()
    {
        base.StripStartupSave();
        
        // Turns the current state into a startup save. Setting the flag first makes Tick idle from
        // here on. Non-player kingdoms lose all their members and are dissolved, and parties not
        // at a playing place lose their members and are disbanded. The remaining pawns strip their
        // own data, the rival is dropped, and the player kingdom forgets what it knew. The last
        // step needs playerKingdom to be set.
        startupSave = true;
        
        for (int i = kingdoms.Count - 1; i >= 0; i--)
        {
            Kingdom kingdom = kingdoms[i];
            if (IsPlayerKingdom(kingdom) == false)
            {
                // Members are destroyed from the back. The Dissolve call is guarded because the
                // kingdom may already be dissolved by the time its members are gone.
                for (int j = kingdom.members.Count - 1; j >= 0; j--)
                {
                    kingdom.members[j].Destroy();
                }
                if (kingdom.dissolved == false)
                {
                    kingdom.Dissolve();
                }
            }
        }
        for (int i = parties.Count - 1; i >= 0; i--)
        {
            Party party = parties[i];
            if (party.place == null || party.place.playing == false)
            {
                for (int j = party.members.Count - 1; j >= 0; j--)
                {
                    party.members[j].Destroy();
                }
                if (party.disbanded == false)
                {
                    party.Disband();
                }
            }
        }
        
        foreach (var pawn in pawns)
        {
            pawn.StripStartupSave();
        }
        
        ClearPlayerRival();
        Manager<KingdomManager>.Instance.playerKingdom.ClearKnown();
    }
    
    public void ShowKingdomsWindow()
    {
        // The guard stops a second window being pushed while one is open. Opening the window also
        // reports a tip action.
        if (kingdomsWindow == null)
        {
            var window = Manager<UIManager>.Instance.PushScene<UIWindowScene>().window;
            window.onClose += ClearKingdomsWindow;
            kingdomsWindow =window.InstanceContents<UIKingdomsWindowContents>();
            Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Kingdoms.Open");
        }
    }
    
    public void HideKingdomsWindow()
    {
        if (kingdomsWindow != null)
        {
            kingdomsWindow.window.Close();
        }
    }
    private Kingdom GenerateKingdom(float alignmentSeed)
    {
        // Picks a random place from index 1 upward that has no kingdom yet; the loop retries until
        // it finds one, so at least one such place must exist. It creates a ruler and a kingdom
        // there and adds 3 to 12 vassals shaped after the ruler. All of this runs inside a
        // transfer block.
        int placeIndex = -1;
        do {
            placeIndex = Random.Range(1, places.Count);
        } while (places[placeIndex].kingdom != null);

        Kingdom kingdom = null;
        using (BlockOpinionBasedTransfers())
        {
            Place place = places[placeIndex];
            // Ruler ambition is 100 plus 1000 times the square of a random value, which favours
            // the low end: a roll of 0.5 gives 350, and the full range is 100 to 1100.
            Pawn ruler = GeneratePawn(null, 0.0f, Mathf.RoundToInt(100 + Mathf.Pow(Random.value, 2.0f) * 1000), alignmentSeed);
            kingdom = new Kingdom(place, ruler);
            place.AddToPlace(ruler, true);
            
            // questTypes[0] is Raiding, so every generated ruler starts with a stronger opinion of
            // raiding.
            ruler.DeltaOpinionOfSubject(this.questTypes[0], 1.5f, FeelingReason.None);
            
            float ambition = ruler.character.stats.GetStatValue("Prestige");
            ruler.beh.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            
            Log("Debug", "Kingdom:" + kingdom.GetLogName() + " Liege: " + ruler.GetLogName() + " home:" + place.GetLogName());
            
            // Random.Range with integers excludes the upper bound, so this gives 3 to 12 vassals.
            int vassalCount = Random.Range(3, 13);

            var vassals = new Pawn[vassalCount];

            for (int i = 0; i < vassalCount; i++) {
                // Each vassal is loosely similar to the ruler, at 0.25, and gets an ambition
                // between 25% and 100% of the ruler's prestige.
                vassals[i] = GeneratePawn(ruler, 0.25f, Mathf.RoundToInt((0.25f + 0.75f * Random.value) * ruler.GetPrestige()));
            }
            
            foreach (var vassal in vassals)
            {
                // The ruler talks with the vassal before the vassal joins as a Noble, so the
                // opinion logged afterwards reflects that conversation.
                Chat(ruler, vassal, false, 5, Pawn.LightTopics.OpinionsAndRelationships);

                vassal.Transfer(PawnTransferReason.Joined, kingdom, PawnTitleType.Noble, null, null, false);
                place.AddToPlace(vassal, true);
                
                float opinion = vassal.GetOpinionValue(ruler);
                Log("Debug", "     Vassal: " + vassal.GetLogName() + " opinion:" + opinion);
            }
        }

        return kingdom;
    }
        
    public override void NewGame()
    {
        base.NewGame();
        
        // The local mage collective's name is taken from a data generator if one is defined.
        // Otherwise both names stay null.
        OctDatObject colectiveName = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.MageCollective.Generators.Name");
        if (colectiveName != null)
        {
            Generator generator = colectiveName.Instance() as Generator;
            if (generator != null)
            {
                string singular, plural;
                generator.SingularAndPlural(out singular, out plural);
                localMageCollectiveSingular = singular;
                localMageCollectivePlural = plural;
            }
        }
        
        // Builds the opinion subjects in a fixed order: non-monster character types, subject item
        // categories, subject item types, jobs, then quest types.
        Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType type) =>
        {
            if (type.genus != CharacterType.Genus.Monster)
            {
                subjects.Add(type);
            }
        });
        
        foreach (var category in Manager<ItemManager>.Instance.categories)
        {
            if (category.subject)
            {
                subjects.Add(category);
            }
        }
        foreach (var type in Manager<ItemManager>.Instance.types)
        {
            if (type.IsSubject())
            {
                subjects.Add(type);
            }
        }
        
        foreach (var job in Manager<CommandManager>.Instance.jobs)
        {
            subjects.Add(job);
        }
        
        foreach (var quest in questTypes)
        {
            subjects.Add(quest);
        }

        // Generate places
        const int placeCount = 11;
        // Places are scattered by rejection sampling inside a disc of radius 4. A candidate is
        // drawn again until it lies more than 1.5 from every entry already in places.
        for (int i = 0; i < placeCount; i++)
        {
            Vector3 pos = Vector3.zero;
            bool farEnough = true;
            do {
                // The 2D point is moved onto the ground plane: its y becomes z and y is set to 0.
                pos = (Vector2)(Random.insideUnitCircle * 4.0f);
                pos.z = pos.y;
                pos.y = 0.0f;
            
                farEnough = true;
                foreach (Place place in places) {
                    if ((pos - place.pos).magnitude <= 1.5f) {
                        farEnough = false;
                        break;
                    }
                }
            } while (farEnough == false);
            
            new Place(pos);
        }
        
        // Generate kingdoms
        if (ManagerBehavior.Instance.isMainMenu == false)
        {
            // Five AI kingdoms, each with an alignment seed spread evenly between -1 and 1. They
            // are skipped on the main menu.
            GenerateKingdom(Random.value * 2.0f - 1.0f);
            GenerateKingdom(Random.value * 2.0f - 1.0f);
            GenerateKingdom(Random.value * 2.0f - 1.0f);
            GenerateKingdom(Random.value * 2.0f - 1.0f);
            GenerateKingdom(Random.value * 2.0f - 1.0f);
        }
        
        // Chit-chat
        for (int i = 1; i < kingdoms.Count; i++)
        {
            // Every ordered pair of rulers from index 1 onward talks for five turns, so each pair
            // meets twice with the other ruler opening. kingdoms[0] is left out of these talks.
            var first = kingdoms[i].ruler;
            for (int j = 1; j < kingdoms.Count; j++)
            {
                if (i != j)
                {
                    var second = kingdoms[j].ruler;
                    Chat(first, second, false, 5, Pawn.LightTopics.OpinionsAndRelationships);
                }
            }
        }
        
        // All schedules start at the current time, so the first Tick in play fires each event at
        // once.
        nextPopulationUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
        nextDiplomacyUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
        nextKingdomTasksUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
        nextKingdomPrestigeUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
        nextPartyChatsUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
        nextPlaceChatsUpdate = new TimeFrame(Manager<TimeManager>.Instance.seconds);
    }
	
	public void GeneratePlayerParty()
	{
        // Calling this again discards the previous party's quest and place, so a new party and
        // rival can be drawn.
        if (playerParty != null)
        {
            playerParty.quest.End();
            if (playerParty.place != null) {
                playerParty.place.RemoveParty(playerParty, true);
            }
            ClearPlayerParty();
        }

        // Each kingdom is scored on three things. Size scores 1 at 8 members, 0.5 at 4 or 12, and
        // bottoms out at 0.01. Alignment scores 1 for a neutral ruler and 0.5 at either extreme.
        // Ambition scores 1 at TargetRivalAmbition and 0.5 at 125 or 375, and it counts three
        // times. The best total is 5. playerRival is only replaced when a score rises above 0, so
        // otherwise it keeps its earlier value.
        float best = 0.0f;
        foreach (var kingdom in kingdoms)
        {
            float size = 1.0f - Mathf.Min(Mathf.Abs((kingdom.members.Count - 8) / 8.0f), 0.99f);
            float alignmentScore = 0.5f + 0.5f * (1.0f - Mathf.Abs(kingdom.ruler.alignment));
            float ambitionScore = 1.0f - Mathf.Min(Mathf.Abs((kingdom.GetKingdomAmbition() - KingdomManager.TargetRivalAmbition) * 1.0f / KingdomManager.TargetRivalAmbition), 0.99f);
            float score = size + alignmentScore + ambitionScore * 3.0f;
            // Rivals already tried lose 5 points for each position in triedRivals, counting from
            // 1. Because the list is reordered by recency, the rival used most recently pays the
            // largest penalty. One penalty of 5 already equals the highest possible score.
            if (triedRivals.Contains(kingdom))
            {
                score -= (1 + triedRivals.IndexOf(kingdom)) * 5;
            }
            if (score > best)
            {
                best = score;
                playerRival = kingdom;
            }
        }
        
        const int memberCount = 4;

        var members = new List<Pawn>();
        
        // Remove followed by Add moves the chosen rival to the end of the list.
        if (playerRival != null)
        {
            triedRivals.Remove(playerRival);
            triedRivals.Add(playerRival);
        }
        
        StreamWriter file = null;
        // Debug builds write the rival's and the members' alignments and subject opinions to
        // player.party in the persistent data folder.
        if (Debug.isDebugBuild)
        {
            file = new StreamWriter(Application.persistentDataPath + "/player.party", false, System.Text.Encoding.Default);
        }
        using (BlockOpinionBasedTransfers())
        {
            for (int i = 0; i < memberCount; i++)
            {
                // Four members with ambition 7 to 11. The first is set against the rival ruler, at
                // -0.5, if there is a rival; the others are loosely similar to that first member,
                // at 0.25.
                if (i == 0) {
                    members.Add(GeneratePawn(playerRival != null ? playerRival.ruler : null, playerRival != null ? -0.5f : 0.0f, Random.Range(7, 12)));
                } else {
                    members.Add(GeneratePawn(members[0], 0.25f, Random.Range(7, 12)));
                }
            }
            
            if (memberCount > 1)
            {
                // Sorted by how extreme the alignment is, strongest first. On the first rival
                // attempt, the two most extreme non-neutral members are pulled into -0.325 to
                // 0.325.
                members.Sort((Pawn a, Pawn b) => {
                    return Mathf.Abs(b.alignment).CompareTo(Mathf.Abs(a.alignment));
                });
                if (triedRivals.Count == 1)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (members[i].alignmentInfo.alignment != PawnAlignment.Neutral)
                        {
                            members[i].SetAlignment(Mathf.Clamp(members[i].alignment, -0.325f, 0.325f));
                        }
                    }
                }
                
                // Make sure at least 2 members are familiar with each job
                foreach (var job in Manager<CommandManager>.Instance.jobs)
                {
                    // For each job, the two members with the highest potential in its attribute
                    // are raised to at least Average.
                    members.Sort((Pawn a, Pawn b) => {
                        return b.character.GetAttributePotentialByName(job.relevantAttribute).CompareTo(a.character.GetAttributePotentialByName(job.relevantAttribute));
                    });
                    for (int i = 0; i < 2; i++)
                    {
                        if (members[i].character.GetAttributePotentialByName(job.relevantAttribute) < CharacterAttributePotential.Average)
                        {
                            members[i].character.SetAttributePotentialByName(job.relevantAttribute, CharacterAttributePotential.Average);
                        }
                    }
                    // The two members who like the job most then have any negative opinion of it
                    // raised to zero by adding its negation.
                    members.Sort((Pawn a, Pawn b) => {
                        return b.GetOpinionValue(job).CompareTo(a.GetOpinionValue(job));
                    });
                    for (int i = 0; i < 2; i++)
                    {
                        float opinion = members[i].GetOpinionValue(job);
                        if (opinion < 0.0f)
                        {
                            members[i].DeltaOpinionOfSubject(job, -opinion, FeelingReason.None);
                        }
                    }
                }
            }

            if (file != null && playerRival != null)
            {
                file.WriteLine("Rival: " + playerRival.ruler);
                file.WriteLine("Alignment: " + playerRival.ruler.alignment);
                foreach (var pair in playerRival.ruler.subjectOpinions)
                {
                    file.WriteLine(pair.Key + ": " + pair.Value.GetValue(false));
                }
            }
            // With a rival, each member joins the rival as a Noble, hears ten turns from its
            // ruler, then deserts into the player party. The first deserter's new party becomes
            // playerParty, and later members are passed that party. Without a rival, the first
            // member founds the party and the rest are added.
            for (int i = 0; i < memberCount; i++)
            {
                Pawn member = members[i];
                if (playerRival != null)
                {
                    members[i].Transfer(PawnTransferReason.Joined, playerRival, PawnTitleType.Noble, null, null, false);
                    Chat(playerRival.ruler, members[i], true, 10, Pawn.LightTopics.OpinionsAndRelationships);
                    member.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, playerParty, null, false);
                    if (playerParty == null)
                    {
                        playerParty = member.party;
                    }
                }
                else if (playerParty == null)
                {
                    playerParty = new Party(member);
                }
                else
                {
                    playerParty.AddMember(member, true);
                }
                
                // Each member gets 1 to 3 torches, owned by the party's faction and equipped in
                // the Torch slot, plus a pack.
                var locator = Manager<ItemManager>.Instance.GetItemType("Torches");
                var torches = locator.NewItem() as TorchStackedItem;
                torches.belonging.SetOwner(playerParty.faction.belongings);
                torches.AddInstances(Random.Range(1, 4));
                torches.SetInInventory(member.character.inventory);
                member.character.inventory.Equip("Torch", torches);
                member.character.GivePack();
                
                if (file != null)
                {
                    file.WriteLine("");
                    file.WriteLine("Member: " + member);
                    file.WriteLine("Alignment: " + member.alignment);
                    foreach (var pair in member.subjectOpinions)
                    {
                        file.WriteLine(pair.Key + ": " + pair.Value.GetValue(false));
                    }
                }
            }
            
            // Party gelling chat
            for (int i = 0; i < 3; i++)
            {
                // Three rounds in which every unordered pair of the four members has a single
                // turn: six pairs, eighteen turns in all.
                for (int j = 0; j < memberCount; j++)
                {
                    for (int k = j + 1; k < memberCount; k++)
                    {
                        Chat(members[j], members[k], false, 1, Pawn.LightTopics.OpinionsAndRelationships);
                    }
                }
            }
        }
        // Splits count over the current members, with each share scaled by a random factor around
        // 1 and rounded. Stacked types only, and the grand total is not exact: 18 meals over 4
        // members is 4.5 each, so a factor of 1.2 gives 5.
        void GiveItem(IItemType type, int count)
        {
            if (type is StackedItemType locator)
            {
                for (int i = 0; i < playerParty.members.Count; i++)
                {
                    StackedItem item = locator.NewItem() as StackedItem;
                    item.AddInstances(Mathf.RoundToInt(OctoberMath.DistributedRandom(0.5f, 1.5f, 2.0f) * count / playerParty.members.Count));
                    item.SetInInventory(playerParty.members[i].character.inventory);
                }
            }
        }
        if (file != null)
        {
            file.Close();
            file = null;
        }
        
        // Detaches the party from any place, moves it to places[0] and adds it there. The cast to
        // object compares the reference itself, without any == overload.
        if ((object)playerParty != null) {
            if (playerParty.place != null)
            {
                playerParty.place.RemoveParty(playerParty, true);
            }
            playerParty.SkipTo(places[0]);
            places[0].AddParty(playerParty, true);
        }

        new IntroQuest(playerParty);
        
        // Skipping the intro does what the intro would otherwise lead to. The start place goes
        // live, the members are put on walkable ground, supplies are handed out and the intro
        // quest ends. The leader is crowned and founds the starting kingdom, every member but one
        // joins it, coins make up for ambition above prestige, and the player party is released.
        if (SkipIntro)
        {
            places[0].SetPlaying(true);
            
            TilePos tilePos = new TilePos(0, 0, 0);
            // Looks for a navigable spot near the origin within a limit of 100. Each member is
            // then placed at the closest walkable tile and marked observed only if placement
            // succeeds.
            if (Manager<PathingManager>.Instance.ClosestNavSpot(null, tilePos, ref tilePos, BlockingQuery.Pathing, true, false, null, 100)) {
                foreach (var member in playerParty.members)
                {
                    var turnipPos = tilePos;
                    if (Manager<TerrainManager>.Instance.ClosestWalkable(turnipPos, ref turnipPos) && member.character.TryPlaceOnMap((Vector3)turnipPos, 5f)) {
                        member.character.Observed();
                    }
                }
            }
            
            GiveItem(Manager<ItemManager>.Instance.GetItemType("Travel Meals"), 18);
            GiveItem(Manager<ItemManager>.Instance.GetItemType("Cotton"), 48);
            GiveItem(Manager<ItemManager>.Instance.GetItemType("Corn Seeds"), 8);
            
            playerParty.quest.End();

            if (playerRival != null)
            {
                playerRival.ruler.MarkImportant();
            }
            
            playerParty.leader.beh.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            
            Pawn kingdenLeader = playerParty.leader;
            kingdenLeader.character.Crown();



            Place foundingPlace = playerParty.place;
            // The leader leaves the party before founding the kingdom, so only the other members
            // are considered for the one who stays out.
            playerParty.RemoveMember(kingdenLeader, false);
            Kingdom startingKingdom = new Kingdom(foundingPlace, kingdenLeader, true);
            
            startingKingdom.Meet(kingdenLeader);
            Log("Kingdoms", startingKingdom.ruler.GetLogName() + ": founded " + startingKingdom.GetLogName() + " at " + startingKingdom.home.GetLogName());
            
            if (playerParty != null) {
                Pawn kingdomPawnRef = null;
                {
                    // The remaining member with the lowest opinion of the new ruler stays outside
                    // the kingdom and is marked important. Every member is introduced to the
                    // kingdom along the way.
                    float bestOpinion = float.MaxValue;
                    foreach (var member in playerParty.members)
                    {
                        float opinion = member.GetOpinionValue(kingdenLeader);
                        if (opinion < bestOpinion)
                        {
                            kingdomPawnRef = member;
                            bestOpinion = opinion;
                        }
                        startingKingdom.Meet(member);
                    }
                }
                // The others join as Nobles and pass what they know to the kingdom. The loop runs
                // backwards because joining may take them out of the party's member list.
                for (int i = playerParty.members.Count - 1; i >= 0; i--)
                {
                    Pawn member = playerParty.members[i];
                    if (member != kingdomPawnRef)
                    {
                        member.Transfer(PawnTransferReason.Joined, startingKingdom, PawnTitleType.Noble, null, null, false);
                        member.VisitInformation(startingKingdom.AddInformation);
                    }
                }
                kingdomPawnRef.MarkImportant();
                // Two moral interactions between the new ruler and the member left outside the
                // kingdom are recorded from the intro.
                new MoralInteractionInformation(startingKingdom.ruler, kingdomPawnRef, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Intro.TookCrown"));
                new MoralInteractionInformation(startingKingdom.ruler, kingdomPawnRef, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Intro.TookMercy"));
            }
            
            StackedItemType coins = Manager<ItemManager>.Instance.GetItemType("Coins") as StackedItemType;
            
            // Splits count into ceil(count / stackLimit) stacks, the last one holding the
            // remainder. For 250 coins with a limit of 100 that is stacks of 100, 100 and 50. The
            // coins belong to the given member but are placed in the inventory of a random pawn
            // from the generated members list.
            void GiveCoins(Pawn member, int count)
            {
                for (int i = 1; i <= Mathf.CeilToInt(count * 1.0f / coins.stackLimit); i++)
                {
                    StackedItem item = coins.NewItem() as StackedItem;
                    item.AddInstances(Mathf.Min(coins.stackLimit, count - (i - 1) * coins.stackLimit));
                    item.belonging.SetOwner(member.character.belongings);
                    item.SetInInventory(members[Random.Range(0, members.Count)].character.inventory);
                }
            }
            
            // Each kingdom member whose ambition is above its prestige gets the difference in
            // coins. The largest ambition seen sets the leader's target, so the leader receives
            // that maximum minus its own prestige.
            int maxBonusAmbition = 0;
            foreach (var member in startingKingdom.members)
            {
                int ambition = member.GetAmbition();
                maxBonusAmbition = Mathf.Max(maxBonusAmbition, ambition);
                int bonusAmbition = ambition - member.GetPrestige();
                if (bonusAmbition > 0)
                {
                    GiveCoins(member, bonusAmbition);
                }
                new NewBeginningInformation(member);
            }
            
            int leaderBonusAmbition = maxBonusAmbition - kingdenLeader.GetPrestige();
            if (leaderBonusAmbition > 0)
            {
                GiveCoins(kingdenLeader, leaderBonusAmbition);
            }
            ClearPlayerParty();
        }
	}
    
    /// <summary>
    /// Fills the intro script's variables from the first four party members and the rival kingdom,
    /// so the party must have at least four members. The optional reason and reaction values are
    /// removed first so values from an earlier run do not linger when a member has no recorded
    /// reason.
    /// </summary>
    public void SetupPlayerPartyContext(OctScriptContext context)
    {
        context.SetValue("party", playerParty);
        context.SetValue("pawn1", playerParty.members[0]);
        context.SetValue("pawn2", playerParty.members[1]);
        context.SetValue("pawn3", playerParty.members[2]);
        context.SetValue("pawn4", playerParty.members[3]);
        context.SetValue("rival.kingdom", playerRival);
        context.RemoveValue("pawn2reason");
        context.RemoveValue("pawn3reaction");
        if (playerParty.members[1].kingdomInfo.entered != null)
        {
            // The reason recorded when the second member entered its kingdom becomes its line, and
            // the third member's response to it, if any, is stored as the reaction.
            Information pawn2reason = playerParty.members[1].kingdomInfo.entered.reason;
            if (pawn2reason != null)
            {
                context.SetValue("pawn2reason", pawn2reason.GetLines(playerParty.members[1], null, context));
                Information pawn3reaction = pawn2reason.GetResponse(playerParty.members[1], playerParty.members[2]);
                if (pawn3reaction != null)
                {
                    context.SetValue("pawn3reaction", pawn3reaction.GetLines(playerParty.members[2], null, context));
                }
            }
        }
        context.RemoveValue("pawn3reason");
        if (playerParty.members[2].kingdomInfo.entered != null)
        {
            Information pawn3reason = playerParty.members[2].kingdomInfo.entered.reason;
            if (pawn3reason != null)
            {
                context.SetValue("pawn3reason", pawn3reason.GetLines(playerParty.members[2], null, context));
            }
        }
        
        // Adds the Demigod instance named by this data key when it is defined.
        OctDatObject npc = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player");
        if (npc != null)
        {
            context.SetValue("kontra", npc.Instance() as Demigod);
        }
    }
    
    /// <summary>
    /// Starts the intro. It sets intro mode, disables the game UI, holds the music, builds a fresh
    /// script context and queues the Oct.Story.Intro conversation with it. GeneratePlayerParty must
    /// already have run, because SetupPlayerPartyContext reads the party members.
    /// </summary>
    public void ShowIntro()
    {
        ManagerBehavior.Instance.SetIntro(true);
        
        Manager<UIManager>.Instance.PushGameUIDisabled();
        
        Manager<MusicManager>.Instance.IncrementHold();
        
        OctScriptContext context = OctScriptContext.AllocateContext();
        
        if (dissolvedKingdom != null) {
            context.SetValue("dissolvedKingdom", dissolvedKingdom.GetName());
        }
        else {
            context.SetValue("dissolvedKingdom", "The Wild Turnips");
        }
        
        SetupPlayerPartyContext(context);
        Manager<ConversationManager>.Instance.QueueScriptableConversation(new ScriptableConversationInstance(context, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Story.Intro")));
	}

    public override void GameLoaded(string filename, string path = null)
    {
        base.GameLoaded(filename, null);
    }

    public override void SaveGame(string filename)
    {
        base.SaveGame(filename);
    }
    
    /// <summary>
    /// Gathers raiders from kingdom's home for a raid on target, or returns null when it cannot
    /// reach the wanted size. The wanted size starts at target's members ranked Serf or above.
    /// Against the player it is scaled by difficulty, and raiders are chosen and generated to match
    /// the defenders' average prestige and combat skill. Against AI kingdoms it is randomised and
    /// capped at half the raiding kingdom. With conquering set, the ruler must take part and the
    /// size is not trimmed.
    /// </summary>
    public Party GatherRaidingParty(Kingdom kingdom, Kingdom target, float difficultyModifier = 1.0f, int maxRaiders = int.MaxValue, bool conquering = false)
    {
        int sizeCap = kingdom.members.Count;
        
        int count = 0;
        foreach (var pawn in target.members)
        {
            // The base size counts the target's members at Serf rank or higher.
            if (pawn.title.type >= PawnTitleType.Serf)
            {
                count++;
            }
        }

        float ambition = float.MaxValue;
        float combatSkill = float.MaxValue;
        // Against the player, the ambition and combat targets are the averages over the target's
        // members. Otherwise both stay at float.MaxValue and play no part in the filters below.
        if (IsPlayerKingdom(target))
        {
            ambition = 0.0f;
            combatSkill = 0.0f;
            for (int i = 0; i < target.members.Count; i++)
            {
                Pawn member = target.members[i];
                ambition += member.GetPrestige();
                combatSkill += member.GetCombatSkill();
            }
            ambition /= target.members.Count;
            combatSkill /= target.members.Count;

            // Difficulty above 1 is square-rooted and then scaled by the modifier. With a count of
            // 6, difficulty 4 (giving 2), a modifier of 0.75 and a roll of 0.8, the size is
            // round(6 × (0.5 + 0.5 × 1.5 × 0.64)) = 6. The result is at least 1 and at most
            // maxRaiders.
            float scaledDifficulty = Manager<MomentManager>.Instance.difficulty > 1.0f ? Mathf.Sqrt(Manager<MomentManager>.Instance.difficulty) : Manager<MomentManager>.Instance.difficulty;
            scaledDifficulty *= difficultyModifier;
            maxRaiders = Mathf.Min(Mathf.Max(Mathf.RoundToInt(count * (0.5f + 0.5f * scaledDifficulty * Mathf.Pow(Random.value, 2.0f))), 1), maxRaiders);

            // Raiders aim at 25% to 75% of the defenders' average prestige, but no higher than the
            // attacking ruler's clamped ambition.
            ambition *= OctoberMath.DistributedRandom(0.25f, 0.75f, 2.0f);
            ambition = Mathf.Min(ambition, kingdom.ruler.GetClampedAmbition()); // no civilian is too powerful
        }
        else
        {
            count = Mathf.RoundToInt(count * OctoberMath.DistributedRandom(0.75f, 1.25f, 2.0f));
        }
        
        if (!conquering)
        {
            if (IsPlayerKingdom(target))
            {
                count = maxRaiders;
            }
            else
            {
                // AI targets get the base count scaled by 0.5 to 1.5, capped at maxRaiders and at
                // half the attacking kingdom's size.
                count = Mathf.RoundToInt(Mathf.Min(sizeCap * 0.5f, Mathf.Min(count * (0.5f + Random.value), maxRaiders)));
            }
        }

        if (count > 0)
        {
            List<Pawn> raiders = new List<Pawn>();
            raiders.AddRange(kingdom.members);

            float totalAmbition = 0.0f;
            float totalCombatSkill = 0.0f;

            // Candidates must be free of any party and at the kingdom's home. The loop runs
            // backwards so RemoveAt does not skip anyone.
            for (int i = raiders.Count - 1; i >= 0; i--)
            {
                Pawn raider = raiders[i];
                if (raider.party != null)
                {
                    raiders.RemoveAt(i);
                    continue;
                }

                if (raider.place != kingdom.home)
                {
                    raiders.RemoveAt(i);
                    continue;
                }

                if (!conquering)
                {
                    if (IsPlayerKingdom(target))
                    {
                        // Against the player, a candidate's clamped ambition must lie between the
                        // target divided by 1.33 and the target divided by 0.75. With a target of
                        // 30, that keeps roughly 22.6 to 40.
                        if (raider.GetClampedAmbition() * 0.75f > ambition)
                        {
                            raiders.RemoveAt(i);
                            continue;
                        }

                        if (raider.GetClampedAmbition() * 1.33f < ambition)
                        {
                            raiders.RemoveAt(i);
                            continue;
                        }

                        // Candidates more than a third stronger in combat than the defenders'
                        // average are dropped.
                        if (raider.GetCombatSkill() * 0.75f > combatSkill)
                        {
                            raiders.RemoveAt(i);
                            continue;
                        }
                    }

                    // Outside conquest the ruler stays home. Prisoners are never taken.
                    if (kingdom.ruler == raider)
                    {
                        raiders.RemoveAt(i);
                        continue;
                    }
                }
                
                if (raider.title.type == PawnTitleType.Prisoner)
                {
                    raiders.RemoveAt(i);
                    continue;
                }

                totalAmbition += raider.GetClampedAmbition();
                totalCombatSkill += raider.GetCombatSkill();
            }
            
            totalAmbition = raiders.Count > 0 ? totalAmbition / raiders.Count : 0.0f;
            totalCombatSkill = raiders.Count > 0 ? totalCombatSkill / raiders.Count : 0.0f;

            if (!conquering)
            {
                // Trims to the wanted size. Against the player, each step removes whichever kind
                // of outlier is worse. If the average ambition is further from the target than
                // combat skill is above its target, the highest or lowest ambition goes, depending
                // on which side the average is on; otherwise the strongest fighter goes. Against
                // AI targets the first remaining candidate goes.
                while (raiders.Count > count)
                {
                    if (IsPlayerKingdom(target))
                    {
                        if (Mathf.Abs(totalAmbition / ambition - 1.0f) > Mathf.Max(totalCombatSkill / combatSkill - 1.0f, 0.0f))
                        {
                            raiders.Sort((Pawn raid1, Pawn raid2) => {
                                return raid1.GetClampedAmbition().CompareTo(raid2.GetClampedAmbition());
                            });
                            if (totalAmbition > ambition)
                            {
                                // The running average is undone, reduced by the removed pawn's
                                // value and averaged again over the new count.
                                Pawn last = raiders[raiders.Count - 1];
                                totalAmbition *= raiders.Count;
                                totalAmbition -= last.GetClampedAmbition();
                                raiders.RemoveAt(raiders.Count - 1);
                                totalAmbition = raiders.Count > 0 ? totalAmbition / raiders.Count : 0.0f;
                            }
                            else
                            {
                                Pawn first = raiders[0];
                                totalAmbition *= raiders.Count;
                                totalAmbition -= first.GetClampedAmbition();
                                raiders.RemoveAt(0);
                                totalAmbition = raiders.Count > 0 ? totalAmbition / raiders.Count : 0.0f;
                            }
                        }
                        else
                        {
                            raiders.Sort((Pawn raid1, Pawn raid2) => {
                                return raid1.GetCombatSkill().CompareTo(raid2.GetCombatSkill());
                            });
                            Pawn last = raiders[raiders.Count - 1];
                            totalAmbition *= raiders.Count;
                            totalAmbition -= last.GetClampedAmbition();
                            raiders.RemoveAt(raiders.Count - 1);
                            totalAmbition = raiders.Count > 0 ? totalAmbition / raiders.Count : 0.0f;
                        }
                    }
                    else
                    {
                        Pawn last = raiders[0];
                        totalAmbition *= raiders.Count;
                        totalAmbition -= last.GetClampedAmbition();
                        raiders.RemoveAt(0);
                        totalAmbition = raiders.Count > 0 ? totalAmbition / raiders.Count : 0.0f;
                    }
                }
            }
            
            if (IsPlayerKingdom(target))
            {
                // Against the player, any shortfall is filled with new pawns shaped after the
                // attacking ruler. Their ambition is the target times 0.25 to 1.25, with a random
                // floor of 1 to 3. They are placed at home, briefed by the ruler and made to join
                // as Nobles.
                while (raiders.Count < count)
                {
                    Pawn raider = null;
                    using (BlockOpinionBasedTransfers())
                    {
                        raider = GeneratePawn(kingdom.ruler, 0.25f, Mathf.Max(Mathf.RoundToInt(ambition * (0.25f + OctoberMath.DistributedRandom(0.0f, 1.0f, 2.0f))), Random.Range(1, 4)));
                        raider.SetPosition(kingdom.home.pos);
                        Chat(kingdom.ruler, raider);
                        // Up to five times, a random modifier of the ruler's opinion of the
                        // target's ruler is picked, and its reason is repeated to the new raider
                        // if it has one.
                        if (kingdom.ruler.GetOpinion(target.ruler) is Opinion opinion)
                        {
                            for (int i = 0; i < Mathf.Min(opinion.GetModifierCount(), 5); i++)
                            {
                                if (opinion.GetModifier(Random.Range(0, opinion.GetModifierCount())) is FeelingModifier modifier)
                                {
                                    if (modifier.reason.info != null)
                                    {
                                        modifier.reason.info.Speak(kingdom.ruler, raider, null, true);
                                    }
                                }
                            }
                        }
                        // A new raider stronger than the defenders' average loses the same share
                        // of its melee and ranged levels. With skill 12 against an average of 9,
                        // each level is cut by 3/12, a quarter.
                        float strengthDebt = raider.GetCombatSkill() - combatSkill;
                        if (strengthDebt > 0.0f)
                        {
                            int melee = Mathf.RoundToInt(raider.character.GetMaxModifiedAttributeLevel("Melee", false) * strengthDebt / raider.GetCombatSkill());
                            int ranged = Mathf.RoundToInt(raider.character.GetMaxModifiedAttributeLevel("Ranged", false) * strengthDebt / raider.GetCombatSkill());
                            if (melee > 0)
                            {
                                raider.character.stats.DeltaStat("Melee", -melee);
                            }
                            if (ranged > 0)
                            {
                                raider.character.stats.DeltaStat("Ranged", -ranged);
                            }
                        }
                        kingdom.home.AddToPlace(raider, true);
                        raider.Transfer(PawnTransferReason.Joined, kingdom, PawnTitleType.Noble, null, null, false);
                    }
                    raiders.Add(raider);
                    totalAmbition += raider.GetClampedAmbition();
                }
                totalAmbition /= raiders.Count;
            }

            // The ruler, if present, is swapped to the front so it becomes the party's leader.
            int rulerIndex = raiders.IndexOf(kingdom.ruler);
            if (rulerIndex > 0)
            {
                Pawn temp = raiders[0];
                raiders[0] = raiders[rulerIndex];
                raiders[rulerIndex] = temp;
            }
            else if (rulerIndex == -1)
            {
                // A conquest without its ruler produces no party.
                if (conquering)
                {
                    raiders.Clear();
                }
            }

            // The party is built only when the final size reaches the wanted count; a shortfall
            // returns null.
            if (raiders.Count >= count)
            {
                Party party = new Party(raiders[0]);
                for (int i = 1; i < raiders.Count; i++)
                {
                    party.AddMember(raiders[i], true);
                }
                return party;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Turns action into a quest against target, or returns null. Routine actions, those not marked
    /// important, are cancelled if the kingdom already raids that kingdom or visits its home, or if
    /// a quarter of its members are away in parties. Unless forceProc is set, a final ScoreProc of
    /// 0 or less also cancels. A raid then gathers raiders with GatherRaidingParty, and an envoy
    /// party takes random free members.
    /// </summary>
    public Quest DiplomaticAction(Kingdom kingdom, DiplomaticAction action, Kingdom target, bool important, bool forceProc = false)
    {
        Quest quest = null;
        if (!important)
        {
            int partyCount = 0;
            foreach (var member in kingdom.members)
            {
                if (member.party != null)
                {
                    partyCount++;
                    // Don't start a new raid if already raiding that target
                    if (member.party.quest is RaidQuest raidQuest)
                    {
                        if (raidQuest.targetKingdom == target)
                        {
                            action = null;
                            break;
                        }
                    }
                    // Don't start a new visit if already visiting that target
                    if (member.party.quest is EnvoyQuest envoyQuest)
                    {
                        if (envoyQuest.targetPlace == target?.home)
                        {
                            action = null;
                            break;
                        }
                    }
                }
            }
            // Don't start any more actions if a quarter of members are already away
            if (((float)partyCount / kingdom.members.Count) >= 0.25f)
            {
                // For example, 8 members with 2 away gives 0.25, so the action is dropped.
                action = null;
            }
        }
        
        if (action != null && !forceProc)
        {
            // Do final score here to respect non-policy variables
            float actionScore = action.ScoreProc(kingdom.ruler, target.ruler);
            if (actionScore <= 0.0f)
            {
                action = null;
            }
        }
        
        if (action != null)
        {
            if (typeof(RaidQuest).IsAssignableFrom(action.questType))
            {
                RaidDiplomaticAction raidAction = action as RaidDiplomaticAction;
                // A tech that is already being introduced counts as new tech. Against the player,
                // a conquest before its gate opens does too.
                bool newTech = target.introducingTech != null;
                bool catapulting = false;
                bool hooking = false;
                bool firingArrows = false;
                float flipDifficultyBonus = 1.0f;
                float strengthScale = 1.0f;
                if (IsPlayerKingdom(target))
                {
                    if (raidAction.conquering && !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Conquering"))
                    {
                        newTech = true;
                    }
                    
                    // Once a technique's gate is open, it is simply rolled for. A closed gate may
                    // instead introduce the technique, but only when no new tech has come up yet
                    // and IntroduceTechEveryYears have passed since the target's last one. Fire
                    // arrows are checked first, then catapults, then hooks, so at most one
                    // technique is introduced per raid. The difficulty bonus is set whenever an
                    // introduction branch is reached, whether or not its roll succeeds.
                    if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.FireArrows"))
                    {
                        firingArrows = (Random.value < 0.125f);
                    }
                    else if (newTech == false && Manager<TimeManager>.Instance.seconds >= target.lastIntroducedTech + TimeManager.SecondsPerYear * IntroduceTechEveryYears)
                    {
                        newTech = firingArrows = (Random.value < 0.125f);
                        flipDifficultyBonus = 1.5f;
                    }
                    
                    if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Catapults"))
                    {
                        catapulting = (Random.value < 0.125f);
                    }
                    else if (newTech == false && Manager<TimeManager>.Instance.seconds >= target.lastIntroducedTech + TimeManager.SecondsPerYear * IntroduceTechEveryYears)
                    {
                        newTech = catapulting = (Random.value < 0.125f);
                        flipDifficultyBonus = 1.25f;
                    }
                    
                    // Hooks are not combined with catapults and have a 50% chance.
                    if (!catapulting)
                    {
                        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Combat.Hooks"))
                        {
                            hooking = (Random.value < 0.5f);
                        }
                        else if (newTech == false && Manager<TimeManager>.Instance.seconds >= target.lastIntroducedTech + TimeManager.SecondsPerYear * IntroduceTechEveryYears)
                        {
                            newTech = hooking = (Random.value < 0.5f);
                        }
                    }
                    
                    // Raids bringing something new come in weaker: half strength with fire arrows,
                    // otherwise three quarters with any new tech.
                    if (firingArrows)
                    {
                        strengthScale *= 0.5f;
                    }
                    else if (newTech)
                    {
                        strengthScale *= 0.75f;
                    }
                }
                
                Party raiders = GatherRaidingParty(kingdom, target, strengthScale, raidAction.maxRaiders, raidAction.conquering);
                
                if (raiders != null)
                {
                    // The quest type is built by reflection, so it must have a constructor taking
                    // the ruler, the target ruler, the party and the action.
                    quest = System.Activator.CreateInstance(action.questType, kingdom.ruler, target.ruler, raiders, action) as Quest;
                    if (IsControlledPlayerKingdom(target))
                    {
                        RaidQuest raidQuest = quest as RaidQuest;
                        if (catapulting)
                        {
                            raidQuest.AddCatapults();
                        }
                        if (firingArrows)
                        {
                            raidQuest.AddFireArrows();
                        }
                        if (hooking)
                        {
                            raidQuest.AddGrapplingHooks();
                        }
                        raidQuest.SetHeartbeats(flipDifficultyBonus);
                    }
                    kingdom.PartyDispatched();
                }
            }
            else if (typeof(EnvoyQuest).IsAssignableFrom(action.questType))
            {
                Party visitors = null;
                int sizeCap = kingdom.members.Count;
                // Integer Random.Range leaves out the upper bound, so 12 members give 1 or 2
                // visitors. The outer Max keeps at least one.
                int visitorsCount = Mathf.Max(Random.Range(1, sizeCap / 4), 1);
                for (int i = 0; i < visitorsCount; i++) {
                    Pawn take = null;
                    float totalWeight = 0.0f;
                    
                    // An even pick among members who are in no party and are not the ruler. If
                    // nobody qualifies, the loop stops early.
                    foreach (var member in kingdom.members)
                    {
                        if (member.party == null && member != kingdom.ruler)
                        {
                            float weight = 1.0f;
                            totalWeight += weight;
                            if (Random.value * totalWeight <= weight)
                            {
                                take = member;
                            }
                        }
                    }
                    if (take == null)
                    {
                        break;
                    }
                    else if (visitors == null)
                    {
                        visitors = new Party(take);
                    } else {
                        visitors.AddMember(take, true);
                    }
                }
                
                if (visitors != null && visitors.members.Count > 0)
                {
                    quest = System.Activator.CreateInstance(action.questType, kingdom.ruler, target.ruler, visitors, action) as Quest;
                    kingdom.PartyDispatched();
                }
            }
        }
        return quest;
    }
	
	/// <summary>
	/// Does nothing unless playing or simming, or while the loaded state is a startup save.
	/// Otherwise it keeps the player kingdom ruled, updates the Kingdoms badge, ticks parties and
	/// pawns, and then runs each timed event that has come due.
	/// </summary>
	public override void Tick(float dt)
	{
		base.Tick(dt);

		var state = ManagerBehavior.Instance.state;
		if (state != ManagerBehavior.GameState.Playing &&
			state != ManagerBehavior.GameState.Simming)
		{
			return;
		}

		if (startupSave)
		{
			return;
		}
        
        // A player kingdom with no ruler record, or a ruler record that is no longer current, gets
        // a chance to promote a new ruler.
        if (playerKingdom != null)
        {
            if (playerKingdom.rulerInfo == null)
            {
                playerKingdom.MaybePromoteNewRuler();
            }
            else if (playerKingdom.rulerInfo.current == false)
            {
                playerKingdom.MaybePromoteNewRuler();
            }
        }

        if (playerKingdom != null)
        {
            this.kingdomsUpdates.SetCount(playerKingdom.queuedDiplomacyInfo.Count);
        }
        else
        {
            this.kingdomsUpdates.SetCount(0);
        }
        
        {
            // Parties are ticked from a copy of the list, so parties created or removed while
            // ticking do not disturb the loop. Disbanded ones are skipped.
            foreach (var party in parties.ToArray()) {
                if (party.disbanded == false) {
                    party.Tick(dt);
                }
            }
            for (int i = pawns.Count - 1; i >= 0; i--) {
                pawns[i].Tick(dt);
            }
        }
        
        // Events
        while (Manager<TimeManager>.Instance.seconds >= nextPopulationUpdate)
        {
            TimeFrame current = nextPopulationUpdate;
            // The next run is scheduled from the previous due time, so the while loop catches up
            // on every missed year. After a jump of two and a half years it runs three times.
            nextPopulationUpdate = new TimeFrame(current.At(), 1.0f, TimeFrame.Units.Years);
            
            // New people!
            if (pawns.Count < places.Count * 12)
            {
                // Growth stops once there are 12 pawns per place, 132 with the eleven places
                // NewGame makes. Each year adds 12 pawns.
                for (int i = 0; i < 12; i++)
                {
                    Kingdom want = null;
                    // There is a 75% chance to try placing the newcomer in an AI kingdom, using
                    // the same weighted pick as GeneratePawn.
                    if (Random.value <= 0.75f)
                    {
                        float population = 0.0f;
                        foreach (var kingdom in kingdoms)
                        {
                            if (IsControlledPlayerKingdom(kingdom) == false)
                            {
                                // The preferred size is 3, 7, 11 or 15 members for size
                                // preferences 0 to 3.
                                int preferredSize = (kingdom.ruler.kingdomSizePreference + 1) * 4 - 1;
                                // Appeal rises toward 1 up to the preferred size and then drops by
                                // a quarter per extra member. With a preferred size of 7: 4
                                // members give 0.68, 9 give 0.5, and 11 give 0, which rules the
                                // kingdom out.
                                float sizeOpinion = 0.25f + 0.75f * (kingdom.members.Count * 1.0f / preferredSize);
                                if (sizeOpinion > 1.0f)
                                {
                                    sizeOpinion = 1.0f - (kingdom.members.Count - preferredSize) / 4.0f;
                                }
                                if (sizeOpinion > 0.0f)
                                {
                                    population += sizeOpinion;
                                    if (Random.value * population <= sizeOpinion)
                                    {
                                        want = kingdom;
                                    }
                                }
                            }
                        }
                    }
                    // Without a kingdom, the newcomer joins the first travelling party of fewer
                    // than three whose leader is neither a mage nor in a kingdom, or else starts
                    // its own party.
                    if (want == null)
                    {
                        Party walkaway = null;
                        foreach (var existing in parties)
                        {
                            if (existing.place == null && existing.members.Count < 3 && existing.leader.mage == false && existing.leader.title.kingdom == null)
                            {
                                walkaway = existing;
                                break;
                            }
                        }
                        
                        Pawn member = GeneratePawn(null, 0.0f, Random.Range(1, 4));
                        Log("Pawns", member.GetLogName() + ": became relevant [wanderer]");
                        if (walkaway == null)
                        {
                            new Party(member);
                        }
                        else
                        {
                            walkaway.AddMember(member, true);
                            member.SetPosition(walkaway.pos + member.partyOffset);
                        }
                    }
                    else
                    {
                        // A kingdom newcomer is fairly similar to the ruler, at 0.5. It is placed
                        // at the home and joins as a Noble, and it talks with the ruler only while
                        // the ruler is alive.
                        Pawn member = GeneratePawn(want.ruler, 0.5f);
                        Log("Pawns", member.GetLogName() + ": became relevant [" + want.GetLogName() + "]");
                        member.SetPosition(want.home.pos);
                        want.home.AddToPlace(member, true);
                        member.Transfer(PawnTransferReason.Joined, want, PawnTitleType.Noble, null, null, false);
                        if (want.ruler.character.dead == false)
                        {
                            Chat(want.ruler, member, true, 5, Pawn.LightTopics.OpinionsAndRelationships);
                        }
                    }
                }
            }
        }
        
        // Diplomacy
        while (Manager<TimeManager>.Instance.seconds >= nextDiplomacyUpdate)
        {
            TimeFrame current = nextDiplomacyUpdate;
            // Daily, catching up on every missed day.
            nextDiplomacyUpdate = new TimeFrame(current.At(), 1.0f, TimeFrame.Units.Days);

            // Walks backwards, and clamping the next index to the current count keeps it in range
            // when an action removes kingdoms. At index 3, if the list shrinks to two entries, the
            // next index is 1.
            for (int i = kingdoms.Count - 1; i >= 0; i = Mathf.Min(i - 1, kingdoms.Count - 1))
            {
                Kingdom kingdom = kingdoms[i];
                if (!kingdom.ruler.character.dead)
                {
                    if (!IsPlayerKingdom(kingdom))
                    {
                        // Let's start a diplomatic action
                        Kingdom chosen = null;
                        DiplomaticAction bestAction = null;
                        float bestActionScore = 0.0f;
                        foreach (var other in kingdoms)
                        {
                            if (other != kingdom)
                            {
                                // Each AI kingdom with a living ruler keeps the single best action
                                // and target across all other kingdoms. When nothing scores above
                                // zero, both stay null and the call below creates no quest.
                                DrawDiplomaticAction(new PawnContext(kingdom.ruler), new PawnContext(other.ruler), out DiplomaticAction drawAction, out float drawActionScore);
                                if (drawActionScore > bestActionScore)
                                {
                                    chosen = other;
                                    bestAction = drawAction;
                                    bestActionScore = drawActionScore;
                                }
                            }
                        }
                        bool important = false;
                        if (chosen != null)
                        {
                            // Only raids on the player are important, and important actions skip
                            // the busy checks in DiplomaticAction.
                            if (IsPlayerKingdom(chosen) && bestAction is RaidDiplomaticAction)
                            {
                                important = true;
                            }
                        }
                        DiplomaticAction(kingdom, bestAction, chosen, important);
                    }
                }
            }
        }
        
        // Job assignments
        if (Manager<TimeManager>.Instance.seconds >= nextKingdomTasksUpdate)
        {
            // Uses if, not while, so at most one daily pass runs per Tick. Missed days are caught
            // up on later Ticks, one per Tick.
            TimeFrame current = nextKingdomTasksUpdate;
            nextKingdomTasksUpdate = new TimeFrame(current.At(), 1.0f, TimeFrame.Units.Days);

            for (int i = kingdoms.Count - 1; i >= 0; i--)
            {
                Kingdom kingdom = kingdoms[i];
                if (!kingdom.ruler.character.dead)
                {
                    if (!IsControlledPlayerKingdom(kingdom))
                    {
                        // Let's assign a task
                        foreach (var task in tasks)
                        {
                            Pawn taskPawn = null;
                            Pawn ruler = kingdom.ruler;
                            if (task != null)
                            {
                                if (kingdom.members.Count > 0)
                                {
                                    float bestTaskScore = 0.0f;
                                    for (int j = 0; j < kingdom.members.Count; j++)
                                    {
                                        if (kingdom.members[j].party == null)
                                        {
                                            // A member is picked by the same weighted pass with
                                            // weight 1 plus its opinion of the task, among members
                                            // who are in no party.
                                            float taskScore = 1.0f + kingdom.members[j].GetOpinionValue(task);
                                            bestTaskScore += taskScore;
                                            if (Random.value * bestTaskScore <= taskScore)
                                            {
                                                taskPawn = kingdom.members[j];
                                            }
                                        }
                                    }
                                }
                                
                                if (taskPawn != null)
                                {
                                    Opinion opinion = taskPawn.GetOpinion(task);
                                    if (opinion != null)
                                    {
                                        // The assigned member's opinion of its ruler moves by a
                                        // quarter of its opinion of the task, up if it likes the
                                        // work and down if not.
                                        taskPawn.DeltaOpinionOfSubject(taskPawn.title.kingdom.ruler, opinion.GetValue(true) * 0.25f, (FeelingReason)("Assigned " + task.GetLogName()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        // Prestige
        if (Manager<TimeManager>.Instance.seconds >= nextKingdomPrestigeUpdate)
        {
            TimeFrame current = nextKingdomPrestigeUpdate;
            // Yearly, one pass per Tick like the task pass. Every kingdom updates its ambition,
            // and members of AI kingdoms gain some opinion of their ruler.
            nextKingdomPrestigeUpdate = new TimeFrame(current.At(), 1.0f, TimeFrame.Units.Years);
            
            for (int i = kingdoms.Count - 1; i >= 0; i--)
            {
                Kingdom kingdom = kingdoms[i];
                kingdom.UpdateKingdomAmbition();
                
                if (!IsControlledPlayerKingdom(kingdom))
                {
                    for (int j = kingdom.members.Count - 1; j >= 0; j--)
                    {
                        Pawn member = kingdom.members[j];
                        member.DeltaOpinionOfSubject(member.title.kingdom.ruler, OctoberMath.DistributedRandom(0.0f, 0.50f, 2.0f), (FeelingReason)"Prestige given");
                    }
                }
            }
        }
        
        // Party chit-chat
        while (Manager<TimeManager>.Instance.seconds >= nextPartyChatsUpdate)
        {
            TimeFrame current = nextPartyChatsUpdate;
            // Every four in-game hours, catching up on missed runs. Each party's random member has
            // a two-turn chat.
            nextPartyChatsUpdate = new TimeFrame(current.At(), 4, TimeFrame.Units.Hours);
            for (int i = parties.Count - 1; i >= 0; i--)
            {
                Party party = parties[i];
                Pawn first = party.members[Random.Range(0, party.members.Count)];
                Pawn second = null;
                // A travelling party needs two members for a chat inside it.
                if (party.place == null)
                {
                    if (party.members.Count >= 2)
                    {
                        second = first.RandomOtherFromList(party.members);
                    }
                }
                else if (party.place.playing == false && party.place.present.Count >= 2)
                {
                    // Sometimes chat with the ruler;
                    if (Random.value <= 0.75f && party.place.kingdom != null && party.place.kingdom.ruler.place == party.place)
                    {
                        // At a place not being played that has at least two pawns present, there
                        // is a 75% chance to talk with the local ruler if the ruler is there;
                        // otherwise a random other pawn present is chosen.
                        second = party.place.kingdom.ruler;
                    }
                    if (second == null)
                    {
                        second = first.RandomOtherFromList(party.place.present);
                    }
                }
                if (second != null)
                {
                    Chat(first, second, true, 2, Pawn.LightTopics.Anything);   
                }
            }
        }
        
        // Place chit-chat
        while (Manager<TimeManager>.Instance.seconds > nextPlaceChatsUpdate)
        {
            TimeFrame current = nextPlaceChatsUpdate;
            // Every four hours, each place not being played with at least two pawns present hosts
            // one random two-turn chat. The local ruler, if alive and at home, also chats with
            // someone present.
            nextPlaceChatsUpdate = new TimeFrame(current.At(), 4, TimeFrame.Units.Hours);
            
            foreach (var place in places)
            {
                if (place.playing == false && place.present.Count >= 2)
                {
                    Pawn first = place.present[Random.Range(0, place.present.Count)];
                    Pawn second = first.RandomOtherFromList(place.present);
                    if (second != null)
                    {
                        Chat(first, second, true, 2, Pawn.LightTopics.Anything);
                    }
                    if (place.kingdom != null && !place.kingdom.ruler.character.dead && place.kingdom.ruler.place == place)
                    {
                        Pawn other = place.kingdom.ruler.RandomOtherFromList(place.present);
                        if (other != null)
                        {
                            Chat(place.kingdom.ruler, other, true, 2, Pawn.LightTopics.Anything);
                        }
                    }
                }
            }
            
            // Important pawns other than rulers, at places not being played, chat for four turns
            // with the local kingdom's ruler when the place has one, or else with a random pawn
            // present.
            foreach (Pawn first in importantPawns)
            {
                if (first.title.type != PawnTitleType.Ruler && first.place != null && first.place.playing == false)
                {
                    Pawn second = first.RandomOtherFromList(first.place.present);
                    if (first.place.kingdom != null && first.place.kingdom.ruler != null)
                    {
                        second = first.place.kingdom.ruler;
                    }
                    if (second != null)
                    {
                        Chat(first, second, true, 4, Pawn.LightTopics.Anything);
                    }
                }
            }
        }
    }
    
    [OctSaveIgnoreField]
    private StreamWriter log;
    public void Log(string category, string entry)
    {
    }
    #endregion
}

/*
 * Models a kingdom of pawns under one ruler: its members, its wars with other kingdoms, what it
 * has learned about subjects, and a diplomacy view derived from that knowledge. AddInformation
 * stores each learned item in knownInfo and a per-subject index, then sends diplomacy-relevant
 * items either straight into knownDiplomacyInfo or into queuedDiplomacyInfo while a
 * DiplomacyQueueHold is open or the change should be shown. RelevantToDiplomacy and
 * RetiresDiplomacyInfo apply matching id-ordering rules to decide which entries supersede which.
 * Losing the ruler through RemoveMember or MemberDied leads to MaybePromoteNewRuler, which crowns
 * the best-scoring noble or calls Dissolve to end wars, send members away and unregister the
 * kingdom. Much of the behaviour branches on KingdomManager's player kingdom and player rival.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fields marked OctSaveIgnoreField are skipped by saving, so PostLoad has to rebuild
/// knownInfoBySubject from knownInfo.
/// </summary>
public class Kingdom : ISubject, IOctSavePostLoad
{
    public KingdomEmblem emblem { get; private set; }
    public Color emblemColor { get; private set; }

    /// <summary>
    /// Stamped with the current game seconds by IntroducedTech; CreateFaction stamps it once for
    /// the controlled player kingdom.
    /// </summary>
    public TimeStamp lastIntroducedTech;
    /// <summary>
    /// Set by the constructor just after the founding ruler transfers in; PostLoad fills it from
    /// the ruler's kingdom info timestamp when it is zero, and UpdateKingdomAmbition measures
    /// elapsed time from it.
    /// </summary>
    public TimeStamp founded;

    /// <summary>
    /// Appends with no duplicate check. Wars are expected on both kingdoms' lists, since Dissolve
    /// calls RemoveWar on both the declaring and the declared-on kingdom.
    /// </summary>
    public void AddWar(WarInformation war)
    {
        wars.Add(war);
        // Members whose character has no behavior are skipped; the rest get their UI and cosmetics
        // refreshed after the list changes.
        foreach (Pawn member in members)
        {
            if (member.character.behavior != null)
            {
                member.character.behavior.RefreshUI();
                member.character.charBeh.UpdateCosmetics();
            }
        }
    }

    public void RemoveWar(WarInformation war)
    {
        wars.Remove(war);
        // Clears the player's rival only when this war was declared by that rival against the
        // player kingdom; the war is removed from this list first either way.
        if (war.declaration.toRuler.kingdom == Manager<KingdomManager>.Instance.playerKingdom)
        {
            if (war.declaration.fromRuler.kingdom == Manager<KingdomManager>.Instance.playerRival)
            {
                Manager<KingdomManager>.Instance.ClearPlayerRival();
            }
        }
        foreach (Pawn member in members)
        {
            if (member.character.behavior != null)
            {
                member.character.behavior.RefreshUI();
                member.character.charBeh.UpdateCosmetics();
            }
        }
    }

    /// <summary>
    /// Returns true when any war lists the other kingdom as declarer or target.
    /// </summary>
    public bool AtWar(Kingdom with)
    {
        // Every war in this list has this kingdom on one side, so without this check AtWar(this)
        // would be true whenever any war exists.
        if (with != this)
        {
            foreach (WarInformation war in wars)
            {
                if (war.declaration.fromRuler.kingdom == with)
                {
                    return true;
                }
                if (war.declaration.toRuler.kingdom == with)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first matching war in the order wars were added, or null. There is no self check
    /// here, so passing this kingdom matches any war naming it on either side.
    /// </summary>
    public WarInformation GetWar(Kingdom with)
    {
        foreach (WarInformation war in wars)
        {
            if (war.declaration.fromRuler.kingdom == with)
            {
                return war;
            }
            if (war.declaration.toRuler.kingdom == with)
            {
                return war;
            }
        }
        return null;
    }

    public string singularName { get; private set; }
    public string pluralName { get; private set; }

    /// <summary>
    /// Controls whether GetName, GetSingularName and ToString show the generated names or "???";
    /// GetLogName ignores it.
    /// </summary>
    public void SetNamed(bool named)
    {
        this.named = named;
    }

    public Pawn ruler { get; private set; }
    public InKingdomInformation rulerInfo { get; private set; }

    /// <summary>
    /// Realtime seconds at which the ruler left or died. MaybePromoteNewRuler waits 15 realtime
    /// seconds after this before acting for the controlled player kingdom.
    /// </summary>
    public double lostRulerRealtime { get; private set; }

    /// <summary>
    /// Seeded from the founding ruler's ambition in the constructor and then moved only by
    /// UpdateKingdomAmbition.
    /// </summary>
    public int kingdomAmbition;

    public Place home { get; private set; }

    public TimeStamp lastParty { get; private set; }

    public void PartyDispatched()
    {
        lastParty = Manager<TimeManager>.Instance.seconds;
    }

    public Faction faction { get; private set; }
    /// <summary>
    /// Runs its body at most once per faction; AddMember calls it lazily for the first member with
    /// a character. For the controlled player kingdom it also registers the faction as the player
    /// faction, applies default food permissions and stamps lastIntroducedTech.
    /// </summary>
    public void CreateFaction()
    {
        if (faction == null)
        {
            faction = new Faction(this);
            if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
            {
                Manager<FactionManager>.Instance.SetPlayerFaction(faction);
                faction.SetDefaultFoodPermissions();
                IntroducedTech();
            }
        }
    }

    public RaidQuest introducingTech { get; private set; }

    public void SetIntroducingTech(RaidQuest introducingTech)
    {
        this.introducingTech = introducingTech;
    }

    public void IntroducedTech()
    {
        lastIntroducedTech = Manager<TimeManager>.Instance.seconds;
    }

    /// <summary>
    /// Pawns this kingdom has met; set semantics make repeat meetings no-ops. ClearKnown does not
    /// empty it.
    /// </summary>
    HashSet<Pawn> met = new HashSet<Pawn>();

    public void Meet(Pawn pawn)
    {
        met.Add(pawn);
    }

    public bool HasMet(Pawn pawn)
    {
        return met.Contains(pawn);
    }

    /// <summary>
    /// Holds the converted form of each entry (the result of GetDiplomacyInformation), whereas the
    /// queued set holds the raw information and converts it later.
    /// </summary>
    public HashSet<Information> knownDiplomacyInfo { get; private set; } = new HashSet<Information>();
    public HashSet<Information> queuedDiplomacyInfo { get; private set; } = new HashSet<Information>();

    /// <summary>
    /// Applies one item to the known diplomacy view. RetiresDiplomacyInfo returns one superseded
    /// entry per call, so it is called repeatedly until null, with each hit removed from both sets
    /// before the new item goes in.
    /// </summary>
    public void AddDiplomacyInfo(Information info)
    {
        Information retires;
        while ((retires = RetiresDiplomacyInfo(info, true, true)) != null)
        {
            RemoveDiplomacyInfo(retires);
        }
        // Conversion happens after retiring because RetiresDiplomacyInfo converts the raw item
        // itself.
        info = info.GetDiplomacyInformation();
        // A non-current InKingdomInformation still retires older entries but is not stored.
        // Example: pawn P is known through entry id 5, and an item about P with id 8 arrives; id 5
        // is removed, and if id 8 converts to a non-current in-kingdom entry, P is left with no
        // known entry.
        if (info is InKingdomInformation kingdom)
        {
            if (kingdom.current)
            {
                knownDiplomacyInfo.Add(info);
            }
        }
        else
        {
            knownDiplomacyInfo.Add(info);
        }
    }

    /// <summary>
    /// Removes from both sets; an item in neither is a no-op.
    /// </summary>
    public void RemoveDiplomacyInfo(Information info)
    {
        queuedDiplomacyInfo.Remove(info);
        knownDiplomacyInfo.Remove(info);
    }

    /// <summary>
    /// Count of open DiplomacyQueueHold values; nested holds stack, and while it is above zero
    /// AddInformation queues every relevant item instead of applying it.
    /// </summary>
    public int holdDiplomacyQueue { get; private set; }

    /// <summary>
    /// Meant for a using block: the hold increments the counter now and its Dispose decrements it.
    /// </summary>
    public DiplomacyQueueHold HoldDiplomacyQueue()
    {
        return new DiplomacyQueueHold(this);
    }

    /// <summary>
    /// A default instance has no kingdom, so its Dispose does nothing.
    /// </summary>
    public struct DiplomacyQueueHold : System.IDisposable
    {
        Kingdom kingdom;
        public DiplomacyQueueHold(Kingdom kingdom)
        {
            this.kingdom = kingdom;
            kingdom.holdDiplomacyQueue++;
        }

        public void Dispose()
        {
            if (kingdom != null)
            {
                --kingdom.holdDiplomacyQueue;
                // Only the outermost hold scrapes the queue: with two nested holds the count goes
                // 2 to 1 without a scrape, then 1 to 0 with one.
                if (kingdom.holdDiplomacyQueue == 0)
                {
                    kingdom.ScrapeDiplomacyQueue();
                }
            }
        }
    }

    /// <summary>
    /// Retires only queued entries (includeKnown false), so known entries stay until the queued
    /// item is itself applied and retires them. For the same pawn, queued entries with an equal or
    /// lower id are dropped.
    /// </summary>
    public void AddToDiplomacyQueue(Information info)
    {
        Information retires;
        while ((retires = RetiresDiplomacyInfo(info, false, true)) != null)
        {
            RemoveDiplomacyInfo(retires);
        }
        // The set ignores an item that is already queued.
        queuedDiplomacyInfo.Add(info);
    }

    public void RemoveFromDiplomacyQueue(Information info)
    {
        queuedDiplomacyInfo.Remove(info);
    }

    public void ClearDiplomacyQueue()
    {
        // AddDiplomacyInfo can remove from the queued set inside the loop, so a ToList copy is
        // enumerated, as in ScrapeDiplomacyQueue.
        foreach (Information info in queuedDiplomacyInfo.ToList())
        {
            AddDiplomacyInfo(info);
        }
        // AddDiplomacyInfo never retires the item it is applying (the queued loop skips it), so
        // the applied items themselves are only removed here.
        queuedDiplomacyInfo.Clear();
    }

    /// <summary>
    /// Applies only the queued items that no longer want their change shown; the rest stay queued
    /// for a later scrape or ClearDiplomacyQueue. A copy is enumerated because the body removes
    /// from the set.
    /// </summary>
    public void ScrapeDiplomacyQueue()
    {
        foreach (Information info in queuedDiplomacyInfo.ToList())
        {
            if (!info.ShowDiplomacyChange(this))
            {
                AddDiplomacyInfo(info);
                RemoveFromDiplomacyQueue(info);
            }
        }
    }

    /// <summary>
    /// Master set of learned information and the one that is saved; each item appears once here but
    /// may sit in several subject lists below.
    /// </summary>
    HashSet<Information> knownInfo = new HashSet<Information>();
    [OctSaveIgnoreField]
    Dictionary<ISubject, List<Information>> knownInfoBySubject = new Dictionary<ISubject, List<Information>>();

    /// <summary>
    /// Only the player kingdom learns; repeats and NeedInformation are dropped before anything is
    /// stored.
    /// </summary>
    public void AddInformation(Information information)
    {
        if (!Manager<KingdomManager>.Instance.IsPlayerKingdom(this))
        {
            return;
        }
        if (knownInfo.Contains(information))
        {
            return;
        }
        if (information is NeedInformation)
        {
            return;
        }
        // Non-current opinions are ignored. A current opinion replaces the first older opinion
        // found, scanning from the end of the pawn's list, with the same holder and the same
        // target, so at most one such pair is replaced per call.
        if (information is OpinionInformation opinion)
        {
            if (!opinion.current)
            {
                return;
            }
            if (knownInfoBySubject.TryGetValue(opinion.pawn, out List<Information> otherInfo))
            {
                for (int i = otherInfo.Count - 1; i >= 0; --i)
                {
                    if (otherInfo[i] is OpinionInformation otherOpinion && otherOpinion.pawn == opinion.pawn && otherOpinion.of == opinion.of)
                    {
                        knownInfo.Remove(otherOpinion);
                        otherInfo.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        knownInfo.Add(information);
        // Indexes the item under every subject VisitSubjects reports, creating a list on a
        // subject's first item.
        information.VisitSubjects((subject) =>
        {
            if (!knownInfoBySubject.TryGetValue(subject, out List<Information> array))
            {
                array = new List<Information>();
                knownInfoBySubject[subject] = array;
            }
            array.Add(information);
        });
        // Routing: while a hold is open, queue; otherwise queue when the change should be shown,
        // else apply straight away.
        if (RelevantToDiplomacy(information))
        {
            if (holdDiplomacyQueue > 0)
            {
                AddToDiplomacyQueue(information);
            }
            else if (information.ShowDiplomacyChange(this))
            {
                AddToDiplomacyQueue(information);
            }
            else
            {
                AddDiplomacyInfo(information);
            }
        }
        // Called for every stored item, whether or not it was relevant to diplomacy.
        information.LearnedByPlayerKingdom(this);
    }

    public bool IsKnown(Information information)
    {
        return knownInfo.Contains(information);
    }

    public bool HasKnown(ISubject subject)
    {
        return knownInfoBySubject.ContainsKey(subject);
    }

    /// <summary>
    /// Leaves information null when the subject has no entries; otherwise it is the same list
    /// AddInformation keeps appending to.
    /// </summary>
    public void GetKnown(ISubject subject, out List<Information> information)
    {
        knownInfoBySubject.TryGetValue(subject, out information);
    }

    /// <summary>
    /// Returns a copy of the keys, so callers may add information while enumerating it.
    /// </summary>
    public List<ISubject> GetKnownSubjects()
    {
        return knownInfoBySubject.Keys.ToList();
    }

    public void VisitKnown(ISubject subject, System.Action<Information> visitor)
    {
        if (knownInfoBySubject.TryGetValue(subject, out List<Information> information))
        {
            foreach (Information info in information)
            {
                visitor(info);
            }
        }
    }

    /// <summary>
    /// Empties all four information collections.
    /// </summary>
    public void ClearKnown()
    {
        knownInfo.Clear();
        knownInfoBySubject.Clear();
        queuedDiplomacyInfo.Clear();
        knownDiplomacyInfo.Clear();
    }

    public List<Pawn> members = new List<Pawn>();
    /// <summary>
    /// Adds with no duplicate check. The faction is created on demand before it is assigned, and
    /// share only controls the log line.
    /// </summary>
    public void AddMember(Pawn pawn, bool share = true)
    {
        members.Add(pawn);
        if (pawn.character != null)
        {
            if (faction == null)
            {
                CreateFaction();
            }
            pawn.character.SetFaction(faction);
            if (pawn.character.wants != null)
            {
                pawn.character.wants.UpdateOffMapPrestige();
            }
        }
        // The player kingdom clears the pawn's important flag on joining; RemoveMember sets it
        // again on leaving.
        if (Manager<KingdomManager>.Instance.IsPlayerKingdom(this))
        {
            pawn.ClearImportant();
        }
        if (share)
        {
            Manager<KingdomManager>.Instance.Log("Kingdoms",
                pawn.GetLogName() + ": joined " + GetLogName());
        }
    }

    /// <summary>
    /// Mirror of AddMember: detaches the faction, clears off-map prestige and logs, then starts
    /// succession if the ruler left.
    /// </summary>
    public void RemoveMember(Pawn pawn, bool share = true)
    {
        members.Remove(pawn);
        if (pawn.character != null)
        {
            pawn.character.SetFaction(null);
            if (Manager<KingdomManager>.Instance.IsPlayerKingdom(this))
            {
                pawn.MarkImportant();
            }
        }
        if (pawn.character.wants != null)
        {
            pawn.character.wants.ClearOffMapPrestige();
        }
        if (share)
        {
            Manager<KingdomManager>.Instance.Log("Kingdoms",
                pawn.GetLogName() + ": left " + GetLogName());
        }

        // Succession is skipped during a game reset. lostRulerRealtime is stamped first, so for
        // the controlled player kingdom this immediate call returns early, because zero seconds
        // have passed.
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting && ruler == pawn)
        {
            lostRulerRealtime = Manager<TimeManager>.Instance.realtimeSeconds;
            MaybePromoteNewRuler();
        }
    }

    /// <summary>
    /// Unlike RemoveMember, it changes no faction, flag or log and does no reset-state check; it
    /// only drops the pawn and handles a dead ruler.
    /// </summary>
    public void MemberDied(Pawn pawn)
    {
        members.Remove(pawn);
        if (ruler == pawn)
        {
            lostRulerRealtime = Manager<TimeManager>.Instance.realtimeSeconds;
            MaybePromoteNewRuler();
        }
    }

    public delegate void MemberVisitor(Pawn member);
    /// <summary>
    /// The visitor must not add or remove members, since changing a List during foreach throws
    /// InvalidOperationException.
    /// </summary>
    public void VisitMembers(MemberVisitor visitor)
    {
        foreach (Pawn member in members)
        {
            visitor(member);
        }
    }

    /// <summary>
    /// Sums each member's clamped ambition rounded separately: 2.4 and 3.6 give 2 + 4 = 6.
    /// </summary>
    public int TotalAmbition()
    {
        int total = 0;
        foreach (Pawn member in members)
        {
            total += Mathf.RoundToInt(member.GetClampedAmbition());
        }
        return total;
    }

    /// <summary>
    /// Sets the ruler and its kingdom info without changing titles. A ruler not in a party and
    /// already at home is sent to the home position, and every member below Noble recomputes
    /// obedience.
    /// </summary>
    public void SetRuler(Pawn ruler)
    {
        this.ruler = ruler;
        rulerInfo = ruler.kingdomInfo;
        if (ruler.party == null && ruler.place == home)
        {
            ruler.GoTo(home.pos);
        }
        foreach (Pawn member in members)
        {
            if (member.title.type < PawnTitleType.Noble)
            {
                member.SetupObedience();
            }
        }
    }

    /// <summary>
    /// dissolving turns true partway through Dissolve and dissolved at its end; both make later
    /// Dissolve calls return at once.
    /// </summary>
    public bool dissolving { get; private set; }
    public bool dissolved { get; private set; }

    public List<WarInformation> wars { get; private set; } = new List<WarInformation>();

    public bool named { get; private set; } = true;

    /// <summary>
    /// Picks the best noble other than the current ruler. Score is ambition plus 250 when
    /// important, halved when the member's party is at a place that is playing. Example: important
    /// with ambition 40 gives 290, halved to 145 in such a party, so a non-important noble with
    /// ambition 200 wins. Ties keep the earlier member.
    /// </summary>
    public void MaybePromoteNewRuler()
    {
        Pawn oldRuler = ruler;
        Pawn newRuler = null;
        // Starting at float.MinValue lets the first candidate win even with a negative score.
        float bestScore = float.MinValue;
        foreach (Pawn member in members)
        {
            if (member != ruler && member.title.type >= PawnTitleType.Noble)
            {
                float ambition = member.GetAmbition();
                float score = (member.important ? 250f : 0f) + ambition;
                if (member.party != null && member.party.place != null && member.party.place.playing)
                {
                    score *= 0.5f;
                }
                if (score > bestScore)
                {
                    newRuler = member;
                    bestScore = score;
                }
            }
        }
        // The player's rival always gets a successor: when no noble qualifies, a pawn is generated
        // from the old ruler, placed at home, joined as a Noble, chatted with and added to the
        // home place.
        if (this == Manager<KingdomManager>.Instance.playerRival)
        {
            if (newRuler == null)
            {
                newRuler = Manager<KingdomManager>.Instance.GeneratePawn(ruler, 0.25f);
                newRuler.SetPosition(home.pos);
                // The join, chat and placement all happen before the using scope disposes the
                // block returned by BlockOpinionBasedTransfers.
                using (Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers())
                {
                    newRuler.Transfer(PawnTransferReason.Joined, this, PawnTitleType.Noble);
                    Manager<KingdomManager>.Instance.Chat(ruler, newRuler, true, 10, Pawn.LightTopics.OpinionsAndRelationships);
                    home.AddToPlace(newRuler, true);
                }
            }
        }
        // For the controlled player kingdom both succession and dissolution wait until 15 realtime
        // seconds have passed since the ruler was lost and no UI scene is on the stack.
        if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
        {
            if (Manager<TimeManager>.Instance.realtimeSeconds - lostRulerRealtime < 15d)
            {
                return;
            }
            if (Manager<UIManager>.Instance.sceneStack.Count > 0)
            {
                return;
            }
        }
        if (newRuler != null)
        {
            if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
            {
                // The combat delay applies only when a successor exists; dissolving is not held
                // back by recent combat.
                if (Manager<TimeManager>.Instance.realtimeSeconds - ManagerBehavior.Instance.lastInCombat < 15d)
                {
                    return;
                }
            }
            // The reason is the old ruler's death information, or failing that the highest-id
            // KingdomTransferInformation whose old kingdom info names this kingdom with the Ruler
            // title; it stays null if neither exists.
            Information reason = null;
            if (oldRuler.deathInformation != null)
            {
                reason = oldRuler.deathInformation;
            }
            else
            {
                oldRuler.VisitInformation((info) =>
                {
                    if (info is KingdomTransferInformation kingdom)
                    {
                        if (kingdom.oldKingdomInfo.pawn.kingdom == this
                            && kingdom.oldKingdomInfo.title == PawnTitleType.Ruler)
                        {
                            if (reason == null)
                            {
                                reason = kingdom;
                            }
                            else if (kingdom.id > reason.id)
                            {
                                reason = kingdom;
                            }
                        }
                    }
                });
            }
            // The transfer returned by ChangeTitle is passed to every other member through
            // RulerChanged.
            KingdomTransferInformation transfer = newRuler.ChangeTitle(PawnTitleType.Ruler);
            newRuler.kingdomInfo.SetReason(reason);
            newRuler.beh.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            Manager<KingdomManager>.Instance.Log("Kingdoms",
                newRuler.GetLogName() + ": assumed control of " + GetLogName());
            foreach (Pawn member in members)
            {
                if (member != newRuler)
                {
                    member.RulerChanged(transfer);
                }
            }
            if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
            {
                // Each pawn present at home that holds an opinion of the ruler hands that
                // opinion's information to the ruler.
                foreach (Pawn pawn in home.present)
                {
                    Opinion opinion = pawn.GetOpinion(ruler);
                    if (opinion != null)
                    {
                        ruler.AddInformation(opinion.information, null, null);
                    }
                }
                // The succession conversation is queued only while the "UI" prop is visible;
                // kontra is set only when its object exists.
                if (Manager<PropManager>.Instance.IsVisible("UI"))
                {
                    OctScriptContext context = OctScriptContext.AllocateContext();
                    OctDatObject obj = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player");
                    if (obj != null)
                    {
                        context.SetValue("kontra", obj.Instance() as Demigod);
                    }
                    context.SetValue("prevRuler", oldRuler);
                    context.SetValue("ruler", ruler);
                    Manager<ConversationManager>.Instance.QueueScriptableConversation(
                        new ScriptableConversationInstance(context,
                        Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Story.Succession")));
                }
            }
        }
        else if (!dissolved)
        {
            // Reached when there is no successor and the kingdom is not yet dissolved; for the
            // controlled player kingdom this happens only after the delays above have passed.
            Dissolve();
            if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
            {
                if (Manager<PropManager>.Instance.IsVisible("UI"))
                {
                    OctScriptContext context = OctScriptContext.AllocateContext();
                    OctDatObject obj = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player");
                    if (obj != null)
                    {
                        context.SetValue("kontra", obj.Instance() as Demigod);
                    }
                    context.SetValue("prevRuler", oldRuler);
                    context.SetValue("kingdom", this);
                    Manager<ConversationManager>.Instance.QueueScriptableConversation(
                        new ScriptableConversationInstance(context,
                        Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Story.Kingdom.End")));
                }
            }
        }
    }

    /// <summary>
    /// Applies only field initializers, leaving emblem, names, ruler and home unset until loading
    /// fills them and PostLoad runs.
    /// </summary>
    public Kingdom(OctSaveInitializer initializer)
    {
    }

    /// <summary>
    /// Fills in founding time and ambition for saves lacking them, destroys animal members, and
    /// rebuilds the per-subject index that is not saved.
    /// </summary>
    public void PostLoad()
    {
        if (ruler != null)
        {
            // Backfilling depends on a ruler; without one, founded and kingdomAmbition are left as
            // loaded.
            if (founded.IsZero())
            {
                founded = ruler.kingdomInfo.timestamp;
            }
            if (kingdomAmbition == 0)
            {
                UpdateKingdomAmbition();
            }
        }
        // Walks from the end so the loop stays valid if destroying a member removes it from the
        // list.
        for (int i = members.Count - 1; i >= 0; --i)
        {
            Pawn member = members[i];
            if (member.character.type.genus == CharacterType.Genus.Animal)
            {
                member.Destroy();
            }
        }
        // Repeats AddInformation's indexing for every saved item, without its filters or diplomacy
        // routing.
        foreach (Information info in knownInfo)
        {
            info.VisitSubjects((subject) =>
            {
                if (!knownInfoBySubject.TryGetValue(subject, out List<Information> array))
                {
                    array = new List<Information>();
                    knownInfoBySubject[subject] = array;
                }
                array.Add(info);
            });
        }
    }

    /// <summary>
    /// Order matters: the player registration happens before the ruler's transfer, emblem and names
    /// are chosen before it, and the kingdom joins the global list last, so the emblem search does
    /// not see this kingdom.
    /// </summary>
    public Kingdom(Place home, Pawn ruler, bool player = false)
    {
        this.home = home;
        kingdomAmbition = ruler.GetAmbition();
        if (player)
        {
            Manager<KingdomManager>.Instance.SetPlayerKingdom(this);
        }
        // Starts at a random emblem and walks the list circularly to the first one no registered
        // kingdom uses; if all are taken, the random start is kept. Example: 4 emblems, start 2,
        // emblems 2 and 3 in use, so 2, 3, 0 are checked and 0 is chosen.
        int emblem = Random.Range(0, Manager<KingdomManager>.Instance.emblems.Count);
        for (int i = 0; i < Manager<KingdomManager>.Instance.emblems.Count; ++i)
        {
            int index = (emblem + i) % Manager<KingdomManager>.Instance.emblems.Count;
            bool used = false;
            foreach (Kingdom kingdom in Manager<KingdomManager>.Instance.kingdoms)
            {
                if (kingdom.emblem == Manager<KingdomManager>.Instance.emblems[index])
                {
                    used = true;
                    break;
                }
            }
            if (!used)
            {
                emblem = index;
                break;
            }
        }
        this.emblem = Manager<KingdomManager>.Instance.emblems[emblem];
        // Same circular search for the colour, made independently of the emblem, so two kingdoms
        // can share one when the other differs.
        int color = Random.Range(0, Manager<KingdomManager>.Instance.emblemColors.Count);
        for (int i = 0; i < Manager<KingdomManager>.Instance.emblemColors.Count; ++i)
        {
            int index = (color + i) % Manager<KingdomManager>.Instance.emblemColors.Count;
            bool used = false;
            foreach (Kingdom kingdom in Manager<KingdomManager>.Instance.kingdoms)
            {
                if (kingdom.emblemColor == Manager<KingdomManager>.Instance.emblemColors[index])
                {
                    used = true;
                    break;
                }
            }
            if (!used)
            {
                color = index;
                break;
            }
        }
        emblemColor = Manager<KingdomManager>.Instance.emblemColors[color];
        // Fallback names, kept when GenerateName finds no generator.
        pluralName = singularName = "Kingdom";
        GenerateName();

        ruler.Transfer(PawnTransferReason.Founded, this, PawnTitleType.Ruler);
        founded = Manager<TimeManager>.Instance.seconds;

        home.kingdom = this;
        Manager<KingdomManager>.Instance.kingdoms.Add(this);
    }

    /// <summary>
    /// Leaves both names unchanged when the object is missing or is not a Generator.
    /// </summary>
    public void GenerateName()
    {
        OctDatObject obj = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Kingdoms.Generators.Name");
        if (obj != null)
        {
            if (obj.Instance() is Generator generator)
            {
                generator.SingularAndPlural(out string singular, out string plural);
                singularName = singular;
                pluralName = plural;
            }
        }
    }

    /// <summary>
    /// The player's kingdom and its rival use the stored value as is; any other kingdom with a
    /// ruler reports the larger of the ruler's live ambition and the stored value.
    /// </summary>
    public int GetKingdomAmbition()
    {
        if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
        {
            return kingdomAmbition;
        }
        if (Manager<KingdomManager>.Instance.IsPlayerRival(this))
        {
            return kingdomAmbition;
        }
        if (ruler != null)
        {
            return Mathf.Max(ruler.GetAmbition(), kingdomAmbition);
        }
        return kingdomAmbition;
    }

    /// <summary>
    /// For the controlled player kingdom, takes the average of prestige plus belonging value over
    /// the player kingdom's members, then halves it. Only top-level ownable belongings count,
    /// meaning those whose parent is missing or not ownable. Example: prestige 300 plus belongings
    /// 500 over 4 members gives 800 / 4 / 2 = 100. It reads playerKingdom and playerFaction, not
    /// this kingdom's own members and faction.
    /// </summary>
    public void UpdateKingdomAmbition()
    {
        if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this))
        {
            float totalPrestige = 0f;
            foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
            {
                totalPrestige += pawn.GetPrestige();
            }
            foreach (BelongingFacet facet in Manager<FactionManager>.Instance.playerFaction.belongings.belongings)
            {
                if (facet.IsOwnable())
                {
                    if (facet.parent == null || !facet.parent.IsOwnable())
                    {
                        totalPrestige += facet.GetValue(false);
                    }
                }
            }
            kingdomAmbition = Mathf.RoundToInt(totalPrestige / Manager<KingdomManager>.Instance.playerKingdom.members.Count / 2f);
            return;
        }
        // Other non-rival kingdoms move toward each member's ambition by the share of 24 years
        // elapsed since founding, clamped by Lerp, and never decrease. Example: stored 50, member
        // 150, 12 years elapsed gives t = 0.5 and 100. Each member lerps from the value the
        // previous one left.
        if (!Manager<KingdomManager>.Instance.IsPlayerRival(this))
        {
            foreach (Pawn member in members)
            {
                kingdomAmbition = Mathf.Max(kingdomAmbition, Mathf.RoundToInt(Mathf.Lerp(kingdomAmbition, member.GetAmbition(), (float)(Manager<TimeManager>.Instance.seconds - founded) / (TimeManager.SecondsPerYear * 24f))));
            }
        }
    }

    /// <summary>
    /// Decides whether an item should enter the diplomacy view at all. It is false when there is no
    /// diplomacy form, or when an existing entry already outranks it. An entry outranks it when it
    /// is about the same pawn and has an equal or higher known id, when it is a newer Ruler entry
    /// for the same kingdom as a Ruler item, or when it is a newer entry for a different kingdom
    /// sharing the same home.
    /// </summary>
    public bool RelevantToDiplomacy(Information information)
    {
        Information diplomacy = information.GetDiplomacyInformation();
        if (diplomacy == null)
        {
            return false;
        }
        Pawn diplomacyPawn = information.GetDiplomacyPawn();
        Kingdom diplomacyKingdom = information.GetDiplomacyKingdom();
        // Example: a known Ruler entry with id 12 for kingdom K blocks a Ruler item with id 9
        // about another pawn of K.
        foreach (Information known in knownDiplomacyInfo)
        {
            if (known.GetDiplomacyPawn() == diplomacyPawn)
            {
                if (known.id >= diplomacy.id)
                {
                    return false;
                }
            }
            else if (diplomacyKingdom != null)
            {
                Kingdom knownKingdom = known.GetDiplomacyKingdom();
                if (knownKingdom != null)
                {
                    if (knownKingdom == diplomacyKingdom)
                    {
                        if (known is InKingdomInformation knownIK && knownIK.title == PawnTitleType.Ruler)
                        {
                            if (diplomacy is InKingdomInformation diplomacyIK && diplomacyIK.title == PawnTitleType.Ruler)
                            {
                                if (known.id > diplomacy.id)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else if (knownKingdom.home == diplomacyKingdom.home)
                    {
                        if (known.id > diplomacy.id)
                        {
                            return false;
                        }
                    }
                }
            }
        }
        // The queued pass skips the item itself and is stricter on ties: a queued entry for the
        // same pawn with an equal id makes the result depend on whether the item is a
        // KingdomTransferInformation.
        foreach (Information known in queuedDiplomacyInfo)
        {
            if (known == information)
            {
                continue;
            }
            if (known.GetDiplomacyPawn() == diplomacyPawn)
            {
                if (known.id > diplomacy.id)
                {
                    return false;
                }
                else if (known.id == diplomacy.id)
                {
                    return information is KingdomTransferInformation;
                }
            }
            else if (diplomacyKingdom != null)
            {
                Kingdom knownKingdom = known.GetDiplomacyKingdom();
                if (knownKingdom != null)
                {
                    if (knownKingdom == diplomacyKingdom)
                    {
                        if (known.GetDiplomacyInformation() is InKingdomInformation knownIK && knownIK.title == PawnTitleType.Ruler)
                        {
                            if (diplomacy is InKingdomInformation diplomacyIK && diplomacyIK.title == PawnTitleType.Ruler)
                            {
                                if (known.id > diplomacy.id)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else if (knownKingdom.home == diplomacyKingdom.home)
                    {
                        if (known.id > diplomacy.id)
                        {
                            return false;
                        }
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// One quarter per started group of three members: 7 members give ceil(2.33) = 3, so 0.75; no
    /// members give 0.
    /// </summary>
    public float Strength()
    {
        return Mathf.Ceil(members.Count / 3f) * 0.25f;
    }

    /// <summary>
    /// Own strength minus the strength of the opposing kingdom in each war. Example: 7 members
    /// (0.75) at war with a 3-member kingdom (0.25) gives 0.5; the result can go negative.
    /// </summary>
    public float Security()
    {
        float strength = Strength();
        foreach (WarInformation war in wars)
        {
            if (war.declaration.fromRuler.kingdom == this)
            {
                strength -= war.declaration.toRuler.kingdom.Strength();
            }
            else
            {
                strength -= war.declaration.fromRuler.kingdom.Strength();
            }
        }
        return strength;
    }

    /// <summary>
    /// Mirror of RelevantToDiplomacy: returns one existing entry the new item supersedes, the first
    /// match in set order, or null. Callers loop until null. Same-pawn known entries must be
    /// strictly older, while same-pawn queued entries may also have an equal id.
    /// </summary>
    public Information RetiresDiplomacyInfo(Information information, bool includeKnown = true, bool includeQueued = true)
    {
        Information diplomacy = information.GetDiplomacyInformation();
        if (diplomacy == null)
        {
            return null;
        }
        Pawn diplomacyPawn = information.GetDiplomacyPawn();
        Kingdom diplomacyKingdom = information.GetDiplomacyKingdom();
        if (includeKnown)
        {
            foreach (Information known in knownDiplomacyInfo)
            {
                if (known.GetDiplomacyPawn() == diplomacyPawn)
                {
                    if (known.id < diplomacy.id)
                    {
                        return known;
                    }
                }
                else if (diplomacyKingdom != null)
                {
                    Kingdom knownKingdom = known.GetDiplomacyKingdom();
                    if (knownKingdom != null)
                    {
                        if (knownKingdom == diplomacyKingdom)
                        {
                            if (known is InKingdomInformation knownIK && knownIK.title == PawnTitleType.Ruler)
                            {
                                if (diplomacy is InKingdomInformation diplomacyIK && diplomacyIK.title == PawnTitleType.Ruler)
                                {
                                    if (known.id < diplomacy.id)
                                    {
                                        return known;
                                    }
                                }
                            }
                        }
                        else if (knownKingdom.home == diplomacyKingdom.home)
                        {
                            if (known.id < diplomacy.id)
                            {
                                return known;
                            }
                        }
                    }
                }
            }
        }
        if (includeQueued)
        {
            foreach (Information known in queuedDiplomacyInfo)
            {
                if (known == information)
                {
                    continue;
                }
                if (known.GetDiplomacyPawn() == diplomacyPawn)
                {
                    if (known.id <= diplomacy.id)
                    {
                        return known;
                    }
                }
                else if (diplomacyKingdom != null)
                {
                    Kingdom knownKingdom = known.GetDiplomacyKingdom();
                    if (knownKingdom != null)
                    {
                        if (knownKingdom == diplomacyKingdom)
                        {
                            if (known.GetDiplomacyInformation() is InKingdomInformation knownIK && knownIK.title == PawnTitleType.Ruler)
                            {
                                if (diplomacy is InKingdomInformation diplomacyIK && diplomacyIK.title == PawnTitleType.Ruler)
                                {
                                    if (known.id < diplomacy.id)
                                    {
                                        return known;
                                    }
                                }
                            }
                        }
                        else if (knownKingdom.home == diplomacyKingdom.home)
                        {
                            if (known.id < diplomacy.id)
                            {
                                return known;
                            }
                        }
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first known InKingdomInformation or DiedInformation about the pawn in set order,
    /// or null; other information types are ignored.
    /// </summary>
    public Information GetDiplomacyInfo(Pawn pawn)
    {
        foreach (Information known in knownDiplomacyInfo)
        {
            if (known is InKingdomInformation knownIK)
            {
                if (knownIK.pawn.pawn != pawn)
                {
                    continue;
                }
                return knownIK;
            }
            if (known is DiedInformation diedIK)
            {
                if (diedIK.pawn != pawn)
                {
                    continue;
                }
                return diedIK;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the highest-id InKingdomInformation indexed under the pawn, or null when there is
    /// none or the pawn has no list.
    /// </summary>
    public Information GetKnownInKingdom(Pawn pawn)
    {
        if (knownInfoBySubject.TryGetValue(pawn, out List<Information> array))
        {
            InKingdomInformation best = null;
            foreach (Information info in array)
            {
                if (info is InKingdomInformation)
                {
                    if (best == null)
                    {
                        best = (InKingdomInformation)info;
                    }
                    else if (info.id > best.id)
                    {
                        best = (InKingdomInformation)info;
                    }
                }
            }
            return best;
        }
        return null;
    }

    /// <summary>
    /// Among opinions indexed under the pawn, returns the highest-id one held by that pawn about
    /// the subject.
    /// </summary>
    public OpinionInformation GetKnownOpinionOf(Pawn pawn, ISubject subject)
    {
        if (knownInfoBySubject.TryGetValue(pawn, out List<Information> array))
        {
            OpinionInformation best = null;
            foreach (Information info in array)
            {
                if (info is OpinionInformation && info is OpinionInformation opinion && opinion.pawn == pawn && opinion.of == subject)
                {
                    if (best == null)
                    {
                        best = opinion;
                    }
                    else if (info.id > best.id)
                    {
                        best = opinion;
                    }
                }
            }
            return best;
        }
        return null;
    }

    /// <summary>
    /// Sums nutrition times available count for each item type with positive nutrition that some
    /// title may take, then divides by the member count. Example: 10 items at 0.5 plus 4 at 2 gives
    /// 13; with 4 members that is 3.25.
    /// </summary>
    public float DaysOfFood()
    {
        if (faction == null)
        {
            return 0f;
        }
        if (faction.belongings == null)
        {
            return 0f;
        }
        float daysOfFood = 0f;
        foreach (IItemType itemType in Manager<ItemManager>.Instance.types)
        {
            if (itemType is INutrition nutrition)
            {
                float nutritionPer = nutrition.NutritionPer();
                if (nutritionPer > 0f)
                {
                    int number = faction.GetAvailableItemCountByFilter(itemType);
                    if (number > 0 && faction.AnyTitleAllowed(itemType))
                    {
                        daysOfFood += nutritionPer * number;
                    }
                }
            }
        }
        return daysOfFood / members.Count;
    }

    /// <summary>
    /// Zero at exactly half the needed days, positive above, negative below. Example: 10 days
    /// needed gives a threshold of 5, so 3.25 days gives 3.25 / 5 - 1 = -0.35.
    /// </summary>
    public float HasEnoughFood()
    {
        return DaysOfFood() / (Manager<TimeManager>.Instance.DaysOfFoodNeeded() * 0.5f) - 1f;
    }

    public void Dissolve()
    {
        if (dissolving)
        {
            return;
        }
        if (dissolved)
        {
            return;
        }
        // Only the first kingdom to dissolve is recorded as the dissolved kingdom.
        if (Manager<KingdomManager>.Instance.dissolvedKingdom == null)
        {
            Manager<KingdomManager>.Instance.SetDissolvedKingdom(this);
        }
        // Same reason search as MaybePromoteNewRuler: death information first, else the newest
        // transfer out of this kingdom's Ruler title.
        Information reason = null;
        if (ruler.deathInformation != null)
        {
            reason = ruler.deathInformation;
        }
        else
        {
            ruler.VisitInformation((info) =>
            {
                if (info is KingdomTransferInformation kingdom)
                {
                    if (kingdom.oldKingdomInfo.pawn.kingdom == this
                        && kingdom.oldKingdomInfo.title == PawnTitleType.Ruler)
                    {
                        if (reason == null)
                        {
                            reason = kingdom;
                        }
                        else if (kingdom.id > reason.id)
                        {
                            reason = kingdom;
                        }
                    }
                }
            });
        }
        // Set before wars and members are touched, so any Dissolve call made while these steps run
        // returns at the first check.
        dissolving = true;
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
        {
            // Any reason other than a kill is discarded. A kill by a pawn whose kingdom is part of
            // one of the wars becomes ConqueredInformation for the first such war; otherwise the
            // resolution is DissolvedInformation.
            KilledInformation killedRuler = reason as KilledInformation;
            reason = null;
            if (killedRuler != null)
            {
                for (int i = 0; i < wars.Count; ++i)
                {
                    if (wars[i].IncludesSubject(killedRuler.killer.kingdom))
                    {
                        reason = new ConqueredInformation(ruler, killedRuler.killer.kingdom.ruler, wars[i]);
                        break;
                    }
                }
            }
            if (reason == null)
            {
                reason = new DissolvedInformation(this);
            }
            // Each pass resolves the first war and removes it from both kingdoms' lists, which
            // shrinks this list.
            while (wars.Count > 0)
            {
                WarInformation war = wars[0];
                war.SetResolution(reason);
                war.declaration.fromRuler.kingdom.RemoveWar(war);
                war.declaration.toRuler.kingdom.RemoveWar(war);
            }
        }
        if (this == Manager<KingdomManager>.Instance.playerRival)
        {
            Manager<KingdomManager>.Instance.ClearPlayerRival();
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
        {
            // Always inspects index 0, so it depends on Transfer removing the pawn from members;
            // dead members are removed directly. Members below Noble escape and the rest desert.
            // During a reset, wars and members are left in place.
            while (members.Count > 0)
            {
                if (members[0].character.dead)
                {
                    members.RemoveAt(0);
                }
                else if (members[0].title.type < PawnTitleType.Noble)
                {
                    members[0].Transfer(PawnTransferReason.Escaped);
                }
                else
                {
                    members[0].Transfer(PawnTransferReason.Deserted);
                }
            }
        }
        if (faction != null)
        {
            faction.Destroy();
            faction = null;
        }
        // Unlinks the home and unregisters the kingdom, then sets dissolved last.
        home.kingdom = null;
        Manager<KingdomManager>.Instance.Log("Kingdoms",
            GetLogName() + ": " + GetLogName() + " dissolved");
        Manager<KingdomManager>.Instance.kingdoms.Remove(this);
        dissolved = true;
    }

    /// <summary>
    /// A member who has unlocked the entry unlocks it for the whole kingdom, unless all research or
    /// this entry is already unlocked.
    /// </summary>
    public bool ResearchUnlocked(ResearchEntry entry)
    {
        if (Manager<ResearchManager>.Instance.allUnlocked)
        {
            return true;
        }
        if (entry.free)
        {
            return true;
        }
        foreach (Pawn pawn in members)
        {
            if (pawn.ResearchUnlocked(entry))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Best progress among members, 0 with no members; 1 when everything or this entry is unlocked.
    /// </summary>
    public float ResearchProgress(ResearchEntry entry)
    {
        if (Manager<ResearchManager>.Instance.allUnlocked)
        {
            return 1f;
        }
        if (entry.free)
        {
            return 1f;
        }
        float best = 0f;
        foreach (Pawn pawn in members)
        {
            float progress = pawn.ResearchProgress(entry);
            if (progress > best)
            {
                best = progress;
            }
        }
        return best;
    }

    /// <summary>
    /// Takes the highest-id alignment known for the pawn, with later items winning ties; it stays
    /// Neutral and unknown when there is none. Because best starts at 0, items with negative ids
    /// are ignored.
    /// </summary>
    public void GetKnownAlignment(Pawn pawn, out PawnAlignment alignment, out bool known)
    {
        int best = 0;
        alignment = PawnAlignment.Neutral;
        known = false;
        if (knownInfoBySubject.TryGetValue(pawn, out List<Information> array))
        {
            foreach (Information info in array)
            {
                if (info is AlignmentInformation align && info.id >= best)
                {
                    best = info.id;
                    alignment = align.alignment;
                    known = true;
                }
            }
        }
    }

    /// <summary>
    /// Looks up the job by name and keeps the highest-id opinion the pawn's list holds about that
    /// job, defaulting to NoOpinion and unknown.
    /// </summary>
    public void GetKnownJobOpinion(Pawn pawn, string name, out Opinion.Strength strength, out bool known)
    {
        Job job = Manager<CommandManager>.Instance.GetJob(name);
        int best = 0;
        strength = Opinion.Strength.NoOpinion;
        known = false;
        if (knownInfoBySubject.TryGetValue(pawn, out List<Information> array))
        {
            foreach (Information info in array)
            {
                if (info is OpinionInformation opinion)
                {
                    if (opinion.of == job && info.id >= best)
                    {
                        best = info.id;
                        strength = opinion.strength;
                        known = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns the strength's enum ordinal into an offset: ordinal 4 gives 2 and ordinal 0 gives -2.
    /// The known flag is ignored, so an unknown opinion yields NoOpinion's ordinal minus 2.
    /// </summary>
    public int GetKnownJobPreference(Pawn pawn, string name)
    {
        GetKnownJobOpinion(pawn, name, out Opinion.Strength strength, out bool known);
        return (int)strength - 2;
    }

    public Color GetKnownJobPreferenceColor(Pawn pawn, string name)
    {
        GetKnownJobOpinion(pawn, name, out Opinion.Strength strength, out bool known);
        // The colour array is indexed by the strength's ordinal, so it needs one entry per
        // strength value.
        return ManagerBehavior.Instance.preferenceColors[(int)strength];
    }

    public string GetSingularName()
    {
        if (named)
        {
            return singularName;
        }
        return "???";
    }

    /// <summary>
    /// Maps opinionDot from -1..1 onto 1..0.5: -1 gives 1, 0 gives 0.75, 1 gives 0.5; values
    /// outside that range are clamped by Lerp.
    /// </summary>
    public float GetImportance(float opinionDot = 0f)
    {
        return Mathf.Lerp(1f, 0.5f, (opinionDot + 1f) * 0.5f);
    }

    public string GetName()
    {
        if (named)
        {
            return pluralName;
        }
        return "???";
    }

    /// <summary>
    /// Always the plural name, even while unnamed.
    /// </summary>
    public string GetLogName()
    {
        return pluralName;
    }

    public override string ToString()
    {
        if (named)
        {
            return pluralName;
        }
        return "???";
    }
}

/*
 * Models a travelling group of pawns and generated non-pawn characters that moves between places,
 * enters and leaves the place being played, camps there and picks its own next quest when it has
 * none. The constructor registers the party with the kingdom manager and makes the leader its
 * first member. AddMember and RemoveMember keep the member list, each pawn's party link, its
 * faction and its map offset in step, and both re-run ContestLeadership; removing the last member
 * disbands the party. Tick drives the rest each frame: moving toward a destination and running
 * entry checks, walking members out or in at a played place, building camp fires and bedrolls, and
 * starting settle, wander or go-home quests. Fields such as campPos, spawnPos, leaveDest and the
 * timeouts are shared between these steps and are reset when the party leaves or is turned away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Party : IOctSavePostLoad
{
    /// <summary>
    /// Becomes true once the last member is removed and never goes back to false here. Tick checks
    /// it after the leave loops because an abandonment inside them can remove the final member and
    /// disband the party part way through.
    /// </summary>
    public bool disbanded
    {
        get;
        private set;
    }

    // Party's name. This also determines the name of the Faction of each member
    public string name
    {
        get;
        private set;
    }

    // Party leader (Determines the position of the party and the name of the party)
    public Pawn leader
    {
        get;
        private set;
    }

    // Party faction
    public Faction faction
    {
        get;
        private set;
    }

    // Party position
    public Vector3 pos
    {
        // Only Tick and SkipTo change it: Tick moves it at one world unit per 60 seconds of dt,
        // and SkipTo jumps it a fraction of the way to a place.
        get;
        private set;
    }

    // Party target position (Party position will move towards this)
    public Vector3 targetPos
    {
        // Tick only moves toward this while the party is at a place and not leaving; travel
        // between places follows destination.pos instead.
        get;
        private set;
    }

    // Party is building a camp at a place
    public bool placing
    {
        get;
        private set;
    }

    // Party has not arrived at the place yet
    public bool arriving
    {
        get;
        private set;
    }

    // Party is observed by players
    public bool observed
    {
        get;
        private set;
    }

    // Party is leaving the place
    public bool leaving
    {
        get;
        private set;
    }

    // Abandon helpless members if unable to leave
    public bool abandonHelpless
    {
        get;
        private set;
    }


    // Turn away if nonaggressors are present
    public bool comeInPeace
    {
        get;
        private set;
    }

    // Members
    public List<Pawn> members = new();

    // Non-pawn members
    public List<Character> nonPawns
    {
        get;
        private set;
    } = new List<Character>();


    // The position where the party is building a camp
    private TilePos campPos = TilePos.Invalid;

    // The position where party member spawn when arriving
    public TilePos spawnPos
    {
        get;
        private set;
    } = TilePos.Invalid;

    // Arrival timeout
    private TimeStamp arriveTimeout;

    // Leaing timeout
    private TimeStamp leaveTimeout;

    // Last time someone left the place
    private TimeStamp lastLeave;

    // Party will go here, or enter this place
    public Place place
    {
        get;
        private set;
    }


    // Last time the party attempted to go somewhere
    public TimeStamp enterTimeout
    {
        get;
        private set;
    }

    // Party's destination
    public Place destination
    {
        get;
        private set;
    }

    // Place that party members will try going to while leaving
    private TilePos leaveDest;

    // Party's quest if party is on a mission
    public Quest quest
    {
        get;
        private set;
    }

    // Camp fire that party has created
    public FirePitPropActor campFire
    {
        get;
        private set;
    }

    // Props created by party (Animators, itemholders, derricks)
    public List<PropActor> props
    {
        get;
        private set;
    }

    /// <summary>
    /// Builds a party around a leader, reusing the leader's kingdom faction when there is one and
    /// otherwise creating a party faction. The name follows the same three rules as PromoteLeader:
    /// the mage collective name, then the kingdom name, then the leader's name plus " Wanderers".
    /// </summary>
    public Party(Pawn leader)
    {
        if (leader.title.kingdom != null)
        {
            faction = leader.title.kingdom.faction;
        }
        else
        {
            CreateFaction();
        }

        this.leader = leader;

        if (leader.mage)
        {
            name = Manager<KingdomManager>.Instance.localMageCollectivePlural;
        }
        else if (leader.title.kingdom != null)
        {
            name = leader.title.kingdom.GetName();
        }
        else
        {
            name = leader.GetName() + " Wanderers";
        }

        // A leader already standing at a place puts the party there at once, and the party
        // position snaps to that place's position; otherwise the party starts at the leader's own
        // position.
        if (leader.place != null)
        {
            leader.place.AddParty(this, false);

            pos = place.pos;
        }
        else
        {
            pos = leader.pos;
        }

        // Adding the leader goes through AddMember so the pawn's party link, faction and
        // belongings-owned props are set the same way as for later members. Because leader already
        // equals the pawn, its offset is set to zero and no leadership contest runs.
        AddMember(leader);

        // Registration in the manager's party list is what lets other parties see this one, for
        // example when wander targets count incoming visitors.
        Manager<KingdomManager>.Instance.parties.Add(this);

        Manager<KingdomManager>.Instance.Log("Parties", GetLogName() + " Party: Formed");
    }

    /// <summary>
    /// Used when loading a save; fields are filled in by the save system, and PostLoad then removes
    /// any member whose pawn was destroyed.
    /// </summary>
    public Party(OctSaveInitializer initializer)
    {

    }

    /// <summary>
    /// Generate and assign party faction
    /// </summary>
    public void CreateFaction()
    {
        // Called lazily by AddMember the first time a kingdomless pawn joins a party that still
        // has no faction.
        faction = new Faction(this);
    }

    /// <summary>
    /// Visit party members
    /// </summary>
    public void VisitMembers(Action<Character> visitor)
    {
        // Both loops walk backwards, so a visitor that removes the character it was given from its
        // list does not make the loop skip the next one. Pawn members are visited before
        // non-pawns.
        for (int a = members.Count - 1; a >= 0; a--)
        {
            visitor(members[a].character);
        }

        for (int a = nonPawns.Count - 1; a >= 0; a--)
        {
            visitor(nonPawns[a]);
        }
    }

    /// <summary>
    /// Party has arrived at place
    /// </summary>
    public void Entered(Place place)
    {
        // Only forwards arrival to the current quest; with no quest, entering a place has no
        // effect here.
        if (quest != null)
        {
            quest.Entered(place);
        }
    }

    // Party has left a place
    public void Left(Place place)
    {
        // Leaving a played place drops the observed flag, so the next Observed call runs again for
        // the next visit.
        if (place.playing)
        {
            observed = false;
        }

        // Camp and spawn spots belong to the place just left and are cleared so that the next
        // entry chooses fresh ones.
        campPos = TilePos.Invalid;
        spawnPos = TilePos.Invalid;

        // Props whose construction never began are destroyed outright. Started ones stay in the
        // world, cut loose from this party and its faction, and the whole list is dropped.
        if (props != null)
        {
            for (int a = props.Count - 1; a >= 0; a--)
            {
                if (!props[a].buildStarted)
                {
                    props[a].Destroy();
                }
                else
                {
                    props[a].SetFaction(null);
                    props[a].SetParty(null);
                }
            }

            props = null;
        }

        // Generated non-pawn members do not travel on: those already off the map are destroyed,
        // and those still on it are released from the party and left without a faction.
        for (int a = nonPawns.Count - 1; a >= 0; a--)
        {
            Character tc = nonPawns[a];

            if (tc.offMap)
            {
                tc.Destroy();
            }
            else
            {
                RemoveNonPawn(tc);
                tc.SetFaction(null);
            }
        }

        if (quest != null)
        {
            quest.Left(place);
        }
    }

    /// <summary>
    /// Check if party leader should be changed
    /// </summary>
    public void ContestLeadership(bool share)
    {
        // The log name is captured first so that a rename caused by a new leader can be reported
        // as "old became new".
        string preLogName = GetLogName();

        // The search starts from the current leader, which may be null after the leader was
        // removed. Each member then challenges the best candidate so far: a higher title type
        // always wins. On equal title type an important member beats an unimportant candidate;
        // otherwise the one with higher prestige wins. Example: candidate and member share a title
        // type and neither is important; prestige 12 against 9 makes the member the candidate.
        Pawn newLeader = leader;

        foreach (Pawn member in members)
        {
            if (newLeader == null)
            {
                newLeader = member;
            }
            else if (member.title.type > newLeader.title.type)
            {
                newLeader = member;
            }
            else if (member.title.type == newLeader.title.type)
            {
                if (member.important && !newLeader.important)
                {
                    newLeader = member;
                }
                else if (member.GetPrestige() > newLeader.GetPrestige())
                {
                    newLeader = member;
                }
            }
        }

        // PromoteLeader only runs when someone else came out on top, so an unchanged leader keeps
        // its name and offset.
        if (newLeader != leader)
        {
            PromoteLeader(newLeader);
        }

        // Names depend only on the leader, so a change of leader to someone with the same kingdom
        // or name logs nothing.
        if (preLogName != GetLogName())
        {
            if (share)
            {
                Manager<KingdomManager>.Instance.Log("Parties", preLogName + " Party: became " + GetLogName() + " Party");
            }
        }
    }

    /// <summary>
    /// Appoint new party leader
    /// </summary>
    public void PromoteLeader(Pawn pawn)
    {
        // The outgoing leader, if still in this party, is moved off the centre to a random point
        // on a ring of radius 0.125 around the party position; a leader that already left keeps
        // whatever offset RemoveMember gave it.
        if (leader != null && leader.party == this)
        {
            leader.partyOffset = Quaternion.Euler(0.0f, UnityEngine.Random.value * 360.0f, 0.0f) * Vector3.forward * 0.125f;
        }

        leader = pawn;

        if (leader.mage)
        {
            name = Manager<KingdomManager>.Instance.localMageCollectivePlural;
        }
        else if (leader.title.kingdom != null)
        {
            name = leader.title.kingdom.GetName();
        }
        else
        {
            name = leader.GetName() + " Wanderers";
        }

        // The leader always stands exactly on the party position; SkipTo places each member at pos
        // plus partyOffset.
        leader.partyOffset = Vector3.zero;
    }

    /// <summary>
    /// Add new member to party
    /// </summary>
    public void AddMember(Pawn pawn, bool share = true)
    {
        // The pawn is linked both ways before anything else, so ContestLeadership below already
        // sees it in members.
        members.Add(pawn);
        pawn.party = this;

        // Pawns with a kingdom keep their kingdom's faction; only kingdomless pawns take the party
        // faction, which is created here if the party has none yet.
        if (pawn.title.kingdom == null && pawn.character != null)
        {
            if (faction == null)
            {
                CreateFaction();
            }

            pawn.character.SetFaction(faction);
        }

        // The leader sits on the party position. Any other pawn first contests leadership and, if
        // it did not win, gets a random offset on a ring of radius 0.125, the same as a demoted
        // leader.
        if (leader == pawn)
        {
            pawn.partyOffset = Vector3.zero;
        }
        else
        {
            ContestLeadership(share);

            if (leader != pawn)
            {
                pawn.partyOffset = Quaternion.Euler(0.0f, UnityEngine.Random.value * 360.0f, 0.0f) * Vector3.forward * 0.125f;
            }
        }

        // Assign props to party
        if (pawn != null && pawn.character != null && !pawn.character.offMap)
        {
            if (pawn.character.belongings != null)
            {
                for (int a = pawn.character.belongings.belongings.Count - 1; a >= 0; a--)
                {
                    if (pawn.character.belongings.belongings[a] is PropBelongingFacet prb) prb.prop.SetParty(this);
                }
            }
        }

        if (share)
        {
            Manager<KingdomManager>.Instance.Log("Parties", pawn.GetLogName() + ": added to " + GetLogName() + " Party");
        }
    }

    /// <summary>
    /// Remove member from party
    /// </summary>
    public void RemoveMember(Pawn pawn, bool share = true)
    {
        // The pawn is unlinked and taken out of members before the leadership check below, so it
        // cannot win the leadership back.
        pawn.partyOffset = Vector3.zero;
        pawn.party = null;

        members.Remove(pawn);

        // Clear faction if not a king, can be pawn or nonpawn
        if (pawn.title.kingdom == null && pawn.character != null && !pawn.character.dead)
        {
            pawn.character.SetFaction(null);
        }

        // Send pawn to place they currently are at
        if (pawn.place != null)
        {
            // The pawn walks to a random point half a unit from the centre of the place it is at.
            // The one exception is a kingdom's ruler at its own home, who walks to the exact
            // centre.
            Vector3 off = Quaternion.Euler(0.0f, UnityEngine.Random.value * 360.0f, 0.0f) * Vector3.forward * 0.5f;

            if (pawn.title.kingdom != null)
            {
                if (pawn == pawn.title.kingdom.ruler && pawn.place == pawn.title.kingdom.home)
                {
                    off = Vector3.zero;
                }
            }

            pawn.GoTo(pawn.place.pos + off);
        }

        if (share)
        {
            Manager<KingdomManager>.Instance.Log("Parties", pawn.GetLogName() + " Party: removed from " + GetLogName());
        }

        // Losing the leader clears it first so that ContestLeadership starts from null and picks
        // the best remaining member.
        if (leader == pawn)
        {
            leader = null;

            if (members.Count > 0)
            {
                ContestLeadership(share); // Other member should take lead if there is any
            }
        }

        // Removing the last member disbands the party, which also detaches it from its place, ends
        // its quest and removes it from the manager.
        if (members.Count == 0) // No party members
        {
            Disbanded();
        }
    }

    /// <summary>
    /// Set party place
    /// </summary>
    public void SetPlace(Place place)
    {
        // Only a played place starts the arrival and camping phase, with an arrival deadline 240
        // seconds ahead. A null place clears both flags, while a place that is not being played
        // leaves them as they were.
        this.place = place;

        if (place != null)
        {
            if (place.playing)
            {
                placing = true;
                arriving = true;
                arriveTimeout = Manager<TimeManager>.Instance.seconds + 240.0f;
            }
        }
        else
        {
            placing = false;
            arriving = false;
        }
    }

    /// <summary>
    /// Add new non-pawn member to party
    /// </summary>
    public void AddNonPawn(Character character)
    {
        // Non-pawns always take the party faction, unlike pawns, which keep a kingdom faction if
        // they have one. Tick uses this for the followers it generates on entry.
        nonPawns.Add(character);
        character.SetNonPawnParty(this);
        character.SetFaction(faction);
    }

    /// <summary>
    /// Remove non-pawn member from party
    /// </summary>
    public void RemoveNonPawn(Character character)
    {
        // Used by Left to release on-map non-pawns; it only unlinks the character and clears its
        // faction, without destroying it.
        nonPawns.Remove(character);
        character.SetNonPawnParty(null);
        character.SetFaction(null);
    }

    /// <summary>
    /// Send party to place
    /// </summary>
    public void GoTo(Place destination)
    {
        // Asking to go to the current place does nothing, so the party is not made to leave and
        // come back.
        if (destination == place)
        {
            return;
        }

        this.destination = destination;

        // The destination is only recorded here. Tick moves the party toward it once the party no
        // longer has a place, so a party at a place starts leaving first.
        if (place != null)
        {
            Leave();
        }
    }

    /// <summary>
    /// Party has been assigned or removed from quest
    /// </summary>
    public void SetQuest(Quest quest)
    {
        this.quest = quest;
    }

    /// <summary>
    /// Set whether the party comes in peace
    /// </summary>
    public void SetComeInPeace(bool comeInPeace)
    {
        this.comeInPeace = comeInPeace;
    }

    /// <summary>
    /// Set whether helpless members are abandoned
    /// </summary>
    public void SetAbandonHelpless(bool abandonHelpless)
    {
        this.abandonHelpless = abandonHelpless;
    }

    /// <summary>
    /// Set party camp position
    /// </summary>
    public void SetCampPos(TilePos campPos)
    {
        this.campPos = campPos;
    }

    /// <summary>
    /// Add new prop owned by member
    /// </summary>
    public void AddProp(PropActor prop)
    {
        // The list is created on first use and set back to null when emptied, so callers check for
        // null rather than for an empty list.
        if (props == null)
        {
            props = new List<PropActor>();
        }

        props.Add(prop);
    }

    /// <summary>
    /// Remove prop as memeber
    /// </summary>
    public void RemoveProp(PropActor prop)
    {
        if (props != null)
        {
            props.Remove(prop);

            // An empty list goes back to null, matching the state after Left and Disbanded.
            if (props.Count == 0)
            {
                props = null;
            }
        }
    }

    /// <summary>
    /// Leave current place
    /// </summary>
    public void Leave()
    {
        // Leaving ends any arrival in progress. Both branches start a 240 second leave timeout and
        // clear lastLeave, so abandoning cannot begin until someone actually leaves. At a played
        // place leaveDest is also cleared, so Tick picks a new exit point.
        arriving = false;

        if (place != null)
        {
            if (place.playing)
            {
                leaving = true;
                leaveTimeout = Manager<TimeManager>.Instance.seconds + 240.0f;
                lastLeave = TimeStamp.Zero;
                leaveDest = TilePos.Invalid;
            }
            else
            {
                leaving = true;
                leaveTimeout = Manager<TimeManager>.Instance.seconds + 240.0f;
                lastLeave = TimeStamp.Zero;
            }
        }
    }

    public void PostLoad()
    {
        // Walks backwards because RemoveMember shrinks members, and removing every member this way
        // disbands the party.
        for (int a = members.Count - 1; a >= 0; a--)
        {
            if (members[a].destroyed)
            {
                RemoveMember(members[a]);
            }
        }
    }

    /// <summary>
    /// Sends party position to this point
    /// </summary>
    public void GoTo(Vector3 pos)
    {
        // Clearing destination stops travel between places; the party then drifts toward this
        // position while it stays where it is.
        destination= null;
        targetPos = pos;

        // A reset enterTimeout means the next wait for entry starts a full new waiting period.
        enterTimeout = TimeStamp.Zero;
    }

    /// <summary>
    /// Opinion transfer for this party is prevented
    /// </summary>
    public bool PreventOpinionBasedTransfers()
    {
        // Without a quest, opinion-based transfers are never prevented.
        if (quest != null)
        {
            return quest.PreventOpinionBasedTransfers();
        }

        return false;
    }

    /// <summary>
    /// Runs the party for one frame, taking one of three paths: leaving the current place, moving
    /// and arriving within it, or travelling toward a destination when it has no place. Camp upkeep
    /// at a played place and quest ticking or quest choice follow in every case.
    /// </summary>
    public void Tick(float dt)
    {
        if (place != null)
        {
            if (leaving)
            {




                // At a played place members must walk off the map; at any other place the party
                // simply waits out the leave timeout further down.
                if (place.playing)
                {
                    // An exit point that is no longer walkable and reachable is dropped so that a
                    // new one is picked below.
                    if (leaveDest != TilePos.Invalid && !Manager<PathingManager>.Instance.IsWalkableAndReachable(null, leaveDest))
                    {
                        leaveDest = TilePos.Invalid;
                    }

                    if (leaveDest == TilePos.Invalid)
                    {
                        // The exit is a random tile pushed to the edge of a square from -127 to
                        // 127. The axis with the larger magnitude is clamped to the edge on its
                        // own side. Example: a draw of (40, 0, -90) has |z| > |x|, so z becomes
                        // -127, giving (40, 0, -127). The point is then snapped to the closest
                        // navigable spot; if none is found, leaveDest stays invalid and another
                        // attempt is made next tick.
                        TilePos randomPos = new TilePos(UnityEngine.Random.Range(-127, 128), 0, UnityEngine.Random.Range(-127, 128));

                        if (Mathf.Abs(randomPos.x) >= Mathf.Abs(randomPos.z))
                        {
                            randomPos.x = Mathf.RoundToInt(Mathf.Sign(randomPos.x) * 127);
                        }
                        else
                        {
                            randomPos.z = Mathf.RoundToInt(Mathf.Sign(randomPos.z) * 127);
                        }

                        if (Manager<PathingManager>.Instance.ClosestNavSpot(null, randomPos, ref randomPos, BlockingQuery.Pathing))
                        {
                            leaveDest = randomPos;
                        }
                    }

                    // allGone ends up true only when no character reaches the point in Leave where
                    // it is marked as still leaving. canAbandon is worked out below, after this
                    // local function is declared but before it is called.
                    bool allGone = true;
                    bool canAbandon = false; // Enough time has elapsed to start abandoning members

                    // Handles one character per tick. Off-map and dead characters are ignored.
                    // Characters no player can see are removed at once, with pawns taken off the
                    // place and non-pawns destroyed. Helpless ones may be abandoned, and the rest
                    // first dismantle party props and then walk or flee to leaveDest.
                    void Leave(Character character)
                    {
                        Pawn pawn = character.pawn;

                        if (character.offMap)
                        {
                            return;
                        }
                        else if (character.dead)
                        {
                            return;
                        }
                        else if (!character.observed)
                        {
                            // Each unseen pawn that leaves stamps lastLeave, which later starts
                            // the 120 second countdown that allows abandonment.
                            if (pawn != null)
                            {
                                place.RemoveFromPlace(pawn);
                                lastLeave = Manager<TimeManager>.Instance.seconds;
                            }
                            else
                            {
                                character.Destroy();
                            }

                            return;
                        }

                        bool abandon = false;

                        if (abandonHelpless && character.downed)
                        {
                            abandon = true;
                        }

                        // Abandonment needs both abandonHelpless and a downed character, as well
                        // as the canAbandon timing worked out below for this tick.
                        if (canAbandon && abandon)
                        {
                            if (pawn != null)
                            {
                                // The abandoner is the leader unless the leader is the abandoned
                                // pawn itself. If there is no such leader, or the leader is still
                                // on the map, the first other member already off the map is used
                                // instead. If no member has left, the leader stays the abandoner,
                                // or there is none.
                                Pawn abandoner = leader;

                                if (abandoner == pawn)
                                {
                                    abandoner = null;
                                }

                                if (abandoner == null || !abandoner.character.offMap)
                                {
                                    foreach (Pawn member in members)
                                    {
                                        if (member == pawn)
                                        {
                                            continue;
                                        }



                                        if (!member.character.offMap)
                                        {
                                            continue;
                                        }

                                        abandoner = member;
                                        break;
                                    }
                                }

                                // The downed pawn is removed from this party, which may disband
                                // it, and becomes the sole member of a fresh party of its own,
                                // keeping it in the world.
                                RemoveMember(pawn);

                                new Party(pawn);

                                if (abandoner != null)
                                {
                                    Manager<KingdomManager>.Instance.Log("Kingdoms", pawn.GetLogName() + ": abandoned by " + abandoner.GetLogName());
                                }
                                else
                                {
                                    Manager<KingdomManager>.Instance.Log("Kingdoms", pawn.GetLogName() + ": abandoned");
                                }

                                new AbandonedInformation(pawn, abandoner);
                            }
                            else
                            {
                                // An abandoned non-pawn is not removed from nonPawns here; it only
                                // loses its faction.
                                character.SetFaction(null);
                            }

                            return;
                        }

                        // Reaching this point means this character still has to leave, so the
                        // party cannot be removed from the place this tick.
                        allGone = false;



                        // Before leaving, rentals are finished and any open deals of a pawn are
                        // closed.
                        if (character.belongings != null)
                        {
                            character.belongings.FinishRentals(true);
                        }

                        if (pawn != null)
                        {
                            if (pawn.deals != null)
                            {
                                pawn.CloseDeals();
                            }
                        }

                        // Outside raids, humanoids first clean up party props. One already
                        // dismantling keeps doing so. Props not yet started are destroyed; started
                        // ones get a dismantle command at priority -30 that this character tries
                        // to take if no one executes it yet. The character stops here for this
                        // tick once it takes one.
                        if (!(quest is RaidQuest))
                        {
                            if (character.type.genus == CharacterType.Genus.Humanoid)
                            {
                                if (character.commands.command is DismantlePropCommand)
                                {
                                    return;
                                }

                                // Remove non-constructed props at start
                                if (props != null)
                                {
                                    for (int a = props.Count - 1; a >= 0; a--)
                                    {
                                        PropActor prop = props[a];

                                        if (!prop.buildStarted)
                                        {
                                            prop.Destroy();
                                        }
                                        else
                                        {
                                            if (prop.dismantleCommand == null)
                                            {
                                                prop.IssueDismantleCommand();
                                            }

                                            // A freshly issued dismantle command is read right
                                            // after IssueDismantleCommand, so this relies on that
                                            // call always creating dismantleCommand.
                                            if (prop.dismantleCommand.executor == null)
                                            {
                                                prop.dismantleCommand.SetPriority(-30.0f);

                                                if (character.commands.AttemptExecute(prop.dismantleCommand, false))
                                                {
                                                    return;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (leaveDest != TilePos.Invalid)
                        {
                            // Downed characters cannot walk out; they wait here to be carried, or
                            // to be abandoned once canAbandon allows it.
                            if (character.downed)
                            {
                                return;
                            }

                            // Within a quarter unit of the exit, ignoring floor height, the
                            // character leaves the map. Any character it is carrying leaves with
                            // it, using the same pawn or non-pawn rule.
                            if (OctoberMath.DiffIgnoreFloorHeight(character.pos, (Vector3)leaveDest).magnitude <= 0.25f)
                            {
                                if (character.commands.command is TransportCharacterCommand cm)
                                {
                                    if (cm.targetCharacter.pawn != null)
                                    {
                                        place.RemoveFromPlace(cm.targetCharacter.pawn);
                                    }
                                    else
                                    {
                                        cm.targetCharacter.Destroy();
                                    }
                                }

                                if (pawn != null)
                                {
                                    place.RemoveFromPlace(pawn);
                                    lastLeave = Manager<TimeManager>.Instance.seconds;
                                }
                                else
                                {
                                    character.Destroy();
                                }
                            }
                            else
                            {
                                // add becomes true when the character already has a command that
                                // takes it to this exit, which stops a new walking command being
                                // issued below.
                                bool add = false;

                                if (character.commands.command is TransportCharacterCommand tcm)
                                {
                                    if (tcm.leaveDest == leaveDest)
                                    {
                                        add = true;
                                    }
                                }
                                else if (pawn != null && !abandonHelpless)
                                {
                                    // When helpless members are not to be abandoned, a pawn looks
                                    // for a downed faction member whose transport command no one
                                    // is executing yet. dot is that member's distance along the
                                    // direction to the exit; the smallest dot above -5 wins,
                                    // favouring whoever lies furthest back but no more than 5
                                    // units behind. Example: dots of -8, -2 and 3 pick the member
                                    // at -2.
                                    float transportTargetDot = float.MaxValue;
                                    TransportCharacterCommand transportCommand = null;
                                    Vector3 destDiff = (Vector3)leaveDest - character.pos;
                                    destDiff.y = 0.0f;
                                    destDiff.Normalize();

                                    foreach (Character member in faction.characters)
                                    {
                                        if (member == character)
                                        {
                                            continue;
                                        }

                                        if (member.offMap)
                                        {
                                            continue;
                                        }

                                        if (!member.downed)
                                        {
                                            continue;
                                        }

                                        Instinct instinct = member.instincts.GetInstinctOfType<DownedInstinct>();

                                        if (instinct is DownedInstinct downed)
                                        {
                                            if (downed.factionTransportCommand != null)
                                            {
                                                if (downed.factionTransportCommand.executor == null)
                                                {
                                                    float dot = Vector3.Dot(destDiff, member.pos - character.pos);

                                                    if (dot > -5.0f && dot < transportTargetDot)
                                                    {
                                                        transportTargetDot = dot;
                                                        transportCommand = downed.factionTransportCommand;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (transportCommand != null)
                                    {
                                        // The chosen transport is pointed at this party's exit and
                                        // given the same -30 priority as the other leaving
                                        // commands before the pawn tries to take it.
                                        transportCommand.SetLeaveDest(leaveDest);
                                        transportCommand.SetPriority(-30.0f);

                                        if (character.commands.AttemptExecute(transportCommand, false))
                                        {
                                            add = true;
                                        }
                                    }
                                }

                                // A pawn the player is talking to would otherwise be sent off
                                // mid-conversation, so the conversation is ended first.
                                if (Manager<ConversationManager>.Instance.inConversation && Manager<ConversationManager>.Instance.pawn == character.pawn)
                                {
                                    Manager<ConversationManager>.Instance.EndConversation();
                                }

                                // A walk or flee already aimed at this exit counts as being on the
                                // way, so commands are not reissued every tick.
                                if (character.commands.command is GotoCommand gcm)
                                {
                                    if (((TilePos)gcm.target) == leaveDest)
                                    {
                                        add = true;
                                    }
                                }
                                else if (character.commands.command is FleeCommand ffc)
                                {
                                    if (ffc.to == leaveDest)
                                    {
                                        add = true;
                                    }
                                }

                                if (!add)
                                {
                                    bool fleeing = false;

                                    // Fleeing is only chosen for a kingdom party that does not
                                    // come in peace, at a place that has a kingdom whose ruler
                                    // this character is at war with; every other case walks to the
                                    // exit with a 0.25 tolerance.
                                    if (!comeInPeace && leader.title.kingdom != null)
                                    {
                                        Kingdom kingdom = place.kingdom;

                                        if (kingdom != null)
                                        {
                                            if (character.IsAtWarWith(kingdom.ruler.character))
                                            {
                                                fleeing = true;
                                            }
                                        }
                                    }

                                    if (fleeing)
                                    {
                                        FleeCommand fcc = new FleeCommand(character, character.pos, leaveDest);
                                        fcc.SetPriority(-30.0f);
                                        character.commands.AttemptExecute(fcc, false);
                                    }
                                    else
                                    {
                                        GotoCommand gc = new GotoCommand(character, null, leaveDest, false, null, 0.25f);
                                        gc.SetPriority(-30.0f);
                                        character.commands.AttemptExecute(gc, false);
                                    }
                                }
                            }
                        }
                    }

                    // Abandonment is allowed only when all of these hold: the 240 second leave
                    // timeout has passed, someone has already left, the last leave was over 120
                    // seconds ago, and at least one member is off the map. Example: a timeout at
                    // 1000 and a last leave at 1100 allow abandonment from just after 1220.
                    if (Manager<TimeManager>.Instance.seconds > leaveTimeout)
                    {
                        if (!lastLeave.IsZero())
                        {
                            if (Manager<TimeManager>.Instance.seconds > lastLeave + 120.0f)
                            {
                                foreach (Pawn member in members)
                                {
                                    if (!member.character.offMap)
                                    {
                                        continue;
                                    }

                                    canAbandon = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Both loops go backwards because Leave may remove the current pawn or destroy
                    // the current non-pawn.
                    for (int a = members.Count - 1; a >= 0; a--)
                    {
                        Leave(members[a].character);
                    }

                    for (int a = nonPawns.Count - 1; a >= 0; a--)
                    {
                        Leave(nonPawns[a]);
                    }

                    // A party that disbanded during the loops was already detached from its place
                    // by Disbanded, so only a still-existing party with everyone gone finishes
                    // leaving here.
                    if (!disbanded)
                    {
                        if (allGone)
                        {
                            SetAbandonHelpless(false);

                            leaving = false;
                            place.RemoveParty(this, false);
                        }
                    }
                }
                else
                {
                    // At a place that is not being played no one walks anywhere; the party just
                    // leaves once the 240 second timeout passes.
                    if (Manager<TimeManager>.Instance.seconds > leaveTimeout)
                    {
                        leaving = false;
                        place.RemoveParty(this, false);
                    }
                }
            }
            else
            {
                // While staying at a place, the party position moves toward targetPos at one unit
                // per 60 seconds of dt and never overshoots. Example: 2 units away with dt of 30
                // moves 0.5 units.
                Vector3 diff = targetPos - pos;
                float diffLength = diff.magnitude;

                if (diffLength > 0.0f)
                {
                    pos += (diff / diffLength) * Mathf.Min(diffLength, (dt / 60.0f) * 1.0f);
                }

                if (arriving)
                {
                    bool allPlaced = true;
                    bool allArrived = true;

                    // Brings one character toward the camp. Characters that have arrived or are
                    // dead are skipped. Off-map ones are first placed near the walkable tile
                    // closest to spawnPos; a failure leaves both flags false so the character is
                    // retried next tick.
                    void Arrive(Character character)
                    {
                        if (character.arrived)
                        {
                            return;
                        }
                        else if (character.dead)
                        {
                            return;
                        }

                        if (character.offMap)
                        {
                            TilePos sources = spawnPos;

                            if (Manager<TerrainManager>.Instance.ClosestWalkable(sources, ref sources))
                            {
                                if (!character.TryPlaceOnMap(sources, 5.0f))
                                {
                                    allArrived = false;
                                    allPlaced = false;
                                    return;
                                }
                            }
                            else
                            {
                                allArrived = false;
                                allPlaced = false;
                                return;
                            }
                        }

                        // A character counts as arrived when the raid quest has been discovered,
                        // when it is controlled, or when it stands within 5 units of campPos.
                        if (quest is RaidQuest && quest.discovered)
                        {
                            character.Arrived();
                        }
                        else if (character.controlled)
                        {
                            character.Arrived();
                        }
                        else if (OctoberMath.DiffIgnoreFloorHeight((Vector3)campPos, character.pos).magnitude < 5.0f)
                        {
                            character.Arrived();
                        }
                        else
                        {
                            allArrived = false;

                            bool skip = false;

                            // A character already walking to a point within 5 units of the camp
                            // keeps its command instead of receiving a new one each tick.
                            if (character.commands.command is GotoCommand gc)
                            {
                                if (OctoberMath.DiffIgnoreFloorHeight(gc.target, (Vector3)campPos).magnitude < 5.0f)
                                {
                                    skip = true;
                                }
                            }

                            if (!skip)
                            {
                                TilePos tp = TilePos.Invalid;

                                // A new walk goes to a random spot 1 to 5 units from campPos at
                                // priority -10. With no such spot the character is simply marked
                                // as arrived so the party does not wait forever.
                                if (Manager<PathingManager>.Instance.FindRandomSpotNearby(character, campPos, ref tp, 1.0f, 5.0f))
                                {
                                    gc = new GotoCommand(character, null, tp, false, null, 0.25f);
                                    gc.SetPriority(-10.0f);
                                    character.commands.AttemptExecute(gc, false);
                                }
                                else
                                {
                                    character.Arrived();
                                }
                            }
                        }
                    }

                    for (int a = members.Count - 1; a >= 0; a--)
                    {
                        Arrive(members[a].character);
                    }

                    for (int a = nonPawns.Count - 1; a >= 0; a--)
                    {
                        Arrive(nonPawns[a]);
                    }

                    // quest.AllPlaced runs once, on the first tick when every member is on the
                    // map, since placing is then cleared.
                    if (placing)
                    {
                        if (allPlaced)
                        {
                            if (quest != null)
                            {
                                quest.AllPlaced();
                            }

                            placing = false;
                        }
                    }

                    // arriving only clears when every character has arrived in this same tick;
                    // until then Arrive runs again for those still missing.
                    if (allArrived)
                    {
                        arriving = false;
                    }
                }
            }
        }
        else if (destination != null)
        {
            // With no place the party flies toward its destination; within 0.1 units it decides
            // whether and how to enter.
            Vector3 diff = destination.pos - pos;
            float diffLength = diff.magnitude;

            if (diffLength < 0.1f)
            {
                Place dest = destination;

                bool wait = false;

                // Only a destination owned by the player's kingdom runs entry checks. Any other
                // destination is entered straight away, because wait stays false and dest stays
                // set.
                if (Manager<KingdomManager>.Instance.IsPlayerKingdom(dest.kingdom))
                {
                    bool turnAway = false;

                    // The first call starts a 1440 second wait. Later calls keep waiting until
                    // that time, and after it they turn the party away and log the reason.
                    // Example: a first call at 500 waits until 1940.
                    void WaitThenTurnAway(string reason)
                    {
                        if (enterTimeout.IsZero())
                        {
                            enterTimeout = Manager<TimeManager>.Instance.seconds + 1440.0f; // 24 minutes
                            wait = true;
                        }
                        else
                        {
                            if (Manager<TimeManager>.Instance.seconds < enterTimeout)
                            {
                                wait = true;
                            }
                            else
                            {
                                turnAway = true;

                                if (quest != null)
                                {
                                    Manager<KingdomManager>.Instance.Log("Parties", "Turning away, " + reason + " " + quest.action.id + "!");
                                }
                                else
                                {
                                    Manager<KingdomManager>.Instance.Log("Parties", "Turning away");
                                }
                            }
                        }
                    }

                    // With the UI not visible, visitors are turned away.
                    if (!Manager<PropManager>.Instance.IsVisible("UI"))
                    {
                        turnAway = true;
                    }
                    else if (quest != null && !quest.important)
                    {
                        if (dest.kingdom != null)
                        {
                            if (!Manager<FlowManager>.Instance.IsGateOpen(quest.FlowGate))
                            {
                                turnAway = true;
                            }
                            else if (!turnAway)
                            {
                                bool special = false;

                                if (quest is EnvoyQuest)
                                {
                                    special = true;

                                    if (Manager<MomentManager>.Instance.VisitorsIntimidated()) // Vistors intimidated at fort
                                    {
                                        turnAway = true;
                                    }
                                }
                                else if (quest is WanderQuest)
                                {
                                    special = true;

                                    if (Manager<MomentManager>.Instance.VisitorsIntimidated()) // Vistors intimidated at fort
                                    {
                                        turnAway = true;
                                    }
                                }

                                if (special)
                                {
                                    if (dest.present.Count + members.Count > dest.kingdom.members.Count * 2)
                                    {
                                        turnAway = true;
                                    }
                                }
                            }
                        }
                    }

                    if (!turnAway)
                    {
                        if (quest is RaidQuest)
                        {
                            // Raids are turned away outright when the game setting read under this
                            // key is below 0.1.
                            if (Manager<SettingsManager>.Instance.GetGameFloatValue("Oct.Settings.Game.RaidChance") < 0.1f)
                            {
                                turnAway = true;
                            }
                        }
                    }

                    if (!turnAway && quest != null)
                    {
                        // A quest that costs heartbeats waits, and eventually turns away, while
                        // they cannot be spent.
                        if (quest.heartbeats > 0.0f)
                        {
                            if (!Manager<MomentManager>.Instance.CanTapHeartbeats(quest.heartbeats))
                            {
                                WaitThenTurnAway("insufficient heartbeats");
                            }
                        }
                    }

                    if (!turnAway && !wait)
                    {
                        // Entering a played place needs both a camp spot and a spawn spot. Once
                        // found they are kept, so a party that waits does not choose them again.
                        // Without a quest, the camp is a spot near the leader's home zone and the
                        // spawn is the nav spot closest to the map origin.
                        if (dest.playing)
                        {
                            if (campPos == TilePos.Invalid)
                            {
                                if (quest == null)
                                {
                                    campPos = Manager<ZoneManager>.Instance.SpotNearHome(leader.character);
                                }
                                else
                                {
                                    campPos = quest.ChooseCamp();
                                }
                            }

                            if (campPos == TilePos.Invalid)
                            {
                                WaitThenTurnAway("unable to camp");
                            }
                            else
                            {
                                if (spawnPos == TilePos.Invalid)
                                {
                                    if (quest == null)
                                    {
                                        TilePos sources = new TilePos(0, 0, 0);

                                        if (Manager<PathingManager>.Instance.ClosestNavSpot(null, sources, ref sources, BlockingQuery.Pathing))
                                        {
                                            spawnPos = sources;
                                        }
                                    }
                                    else
                                    {
                                        spawnPos = quest.ChooseSpawn();
                                    }
                                }

                                if (spawnPos == TilePos.Invalid)
                                {
                                    WaitThenTurnAway("unable to spawn");
                                }
                            }
                        }
                    }

                    if (turnAway)
                    {
                        // Turning away drops the destination and clears dest, so entry below is
                        // skipped. The wait timer and chosen spots are reset, and the quest is
                        // told which place it failed to enter.
                        Place target = destination;
                        destination = null;
                        dest = null;

                        enterTimeout = TimeStamp.Zero;
                        campPos = TilePos.Invalid;
                        spawnPos = TilePos.Invalid;

                        if (quest != null)
                        {
                            quest.FailedToEnter(target);
                        }
                    }
                }

                if (!wait)
                {
                    if (dest != null)
                    {
                        // Entry adds the party to the place. That place call is what is expected
                        // to set this party's place, since nothing else in this branch does.
                        enterTimeout = TimeStamp.Zero;

                        dest.AddParty(this, true);

                        bool honoredGuest = true;

                        if (quest != null)
                        {
                            // Raids and moment quests do not bring followers; every other visitor
                            // entering a played place may.
                            if (quest is RaidQuest || quest is MomentQuest)
                            {
                                honoredGuest = false;
                            }
                        }

                        if (honoredGuest)
                        {
                            if (dest.playing)
                            {
                                float ambitions = 0.0f;

                                foreach (Pawn pawn in members)
                                {
                                    ambitions += pawn.GetClampedAmbition();
                                }

                                // The follower budget is a squared random number times half the
                                // members' summed clamped ambition, capped at 200, so small
                                // budgets are most likely. Example: an ambition sum of 100 and a
                                // draw of 0.6 gives 0.36 × 100 × 0.5 = 18.
                                float balance = Mathf.Min(Mathf.Pow(UnityEngine.Random.value, 2.0f) * ambitions * 0.5f, 200.0f);

                                while (balance > 0.0f)
                                {
                                    CharacterType type = null;
                                    float typeScore = 0.0f;

                                    // Among humanoid types the budget can still pay for, each type
                                    // whose summed member opinion is positive replaces the current
                                    // pick with probability score divided by the running total.
                                    // The result is a pick weighted by opinion. Example: scores 3
                                    // then 1 keep the first type three times out of four.
                                    Manager<CharacterManager>.Instance.VisitCharacterTypes((CharacterType potType) =>
                                    {
                                        if (potType.genus == CharacterType.Genus.Humanoid && potType.value <= balance)
                                        {
                                            float opinionValue = 0.0f;

                                            foreach (Pawn pawn in members)
                                            {
                                                opinionValue += pawn.GetOpinionValue(potType);
                                            }

                                            if (opinionValue > 0.0f)
                                            {
                                                float score = opinionValue;
                                                typeScore += score;

                                                if (UnityEngine.Random.value * typeScore <= score)
                                                {
                                                    type = potType;
                                                }
                                            }
                                        }
                                    });

                                    // The loop ends when no type is affordable and liked;
                                    // otherwise each follower joins as a non-pawn owned by the
                                    // faction's belongings, and its value comes off the budget.
                                    if (type == null)
                                    {
                                        break;
                                    }

                                    Character newMember = Manager<CharacterManager>.Instance.GenerateCharacter(type);

                                    AddNonPawn(newMember);

                                    newMember.belonging.SetOwner(faction.belongings);

                                    balance -= type.value;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Still travelling: the party moves toward the destination at one unit per 60
                // seconds of dt, capped at the remaining distance.
                pos += (diff / diffLength) * Mathf.Min(diffLength, (dt / 60.0f) * 1.0f);
            }
        }

        // Place camp if visitor in player place
        if (place != null && place.playing)
        {
            if (campPos != TilePos.Invalid)
            {
                // Camp upkeep runs only for quests that want a camp, only while the party is not
                // leaving, and only once players have observed the party. A destroyed camp fire is
                // forgotten so that a new one can be built.
                if (WantsCamp() && observed)
                {
                    if (campFire != null)
                    {
                        if (campFire.destroyed)
                        {
                            campFire = null;
                        }
                    }

                    bool anyBedless = false;

                    foreach (Pawn memberPawn in members)
                    {
                        if (memberPawn.character is Character member)
                        {
                            if (member.belongings is BelongingsFacet rentals)
                            {
                                BedPropActor bedroll = null;

                                // Finds this member's bedroll among its belongings; if it has
                                // several, the last one visited wins.
                                rentals.VisitBelongings((BelongingFacet belonging) =>
                                {
                                    if (belonging is PropBelongingFacet propBelonging)
                                    {
                                        if (propBelonging.prop is BedPropActor actor)
                                        {
                                            bedroll = actor;
                                        }
                                    }
                                });

                                // A member with no rentals counts as bedless. That makes sure a
                                // camp fire exists, or cancels a pending dismantle on the current
                                // one, and then, if the member has no bedroll, lays one beside the
                                // fire.
                                if (rentals.rentals.Count == 0)
                                {
                                    anyBedless = true;

                                    if (campFire == null)
                                    {
                                        PropType propType = Manager<PropManager>.Instance.GetPropType("Campfire");

                                        if (propType != null)
                                        {
                                            TilePos spot = TilePos.Invalid;

                                            // Camp fire spots near campPos must lie outside the
                                            // home zone and be reachable, buildable and free of
                                            // props. Each spot that passes is still rejected half
                                            // the time, which spreads placement out.
                                            if (Manager<PathingManager>.Instance.FindSuitableSpot(member, campPos, ref spot, BlockingQuery.Nearby, (TilePos potTile) =>
                                            {
                                                if (Manager<ZoneManager>.Instance.home.tiles.Contains(potTile))
                                                {
                                                    return false;
                                                }

                                                if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(member, potTile))
                                                {
                                                    return false;
                                                }

                                                if (!Manager<PropManager>.Instance.CanBuildAt(potTile))
                                                {
                                                    return false;
                                                }

                                                if (Manager<PropManager>.Instance.PropAt(potTile) != null)
                                                {
                                                    return false;
                                                }

                                                if (UnityEngine.Random.value < 0.5f)
                                                {
                                                    return false;
                                                }

                                                return true;
                                            }))
                                            {
                                                // The fire is placed with its build resources,
                                                // stocked with 12 wood, owned by the faction's
                                                // belongings and tied to the party before members
                                                // are asked to build it.
                                                campFire = new FirePitPropActor(propType, 0, spot, 0, faction);

                                                campFire.Place();
                                                campFire.ProvideBuildResources();
                                                campFire.inventory.AddInstancesByType(Manager<ItemManager>.Instance.GetItemType("Wood"), 12);
                                                campFire.belonging.SetOwner(faction.belongings);

                                                campFire.SetParty(this);

                                                campFire.IssueConstructCommand();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (campFire.dismantleCommand != null)
                                        {
                                            campFire.dismantleCommand.Cancel();
                                        }
                                    }

                                    if (campFire != null)
                                    {
                                        if (bedroll == null)
                                        {
                                            PropType propType = Manager<PropManager>.Instance.GetPropType("Bedroll");

                                            if (propType != null)
                                            {
                                                TilePos spot = TilePos.Invalid;

                                                if (Manager<PathingManager>.Instance.FindSuitableSpot(member, campFire.tilePos, ref spot, BlockingQuery.Nearby, (TilePos potTile) =>
                                                {
                                                    if (Manager<ZoneManager>.Instance.home.tiles.Contains(potTile))
                                                    {
                                                        return false;
                                                    }

                                                    if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(member, potTile))
                                                    {
                                                        return false;
                                                    }

                                                    if (!Manager<PropManager>.Instance.CanBuildAt(potTile))
                                                    {
                                                        return false;
                                                    }

                                                    if (Manager<PropManager>.Instance.PropAt(potTile) != null)
                                                    {
                                                        return false;
                                                    }

                                                    if (UnityEngine.Random.value < 0.5f)
                                                    {
                                                        return false;
                                                    }

                                                    return true;
                                                }))
                                                {
                                                    // The bedroll faces the fire: the yaw from the look
                                                    // rotation toward the fire, minus 90 degrees, plus a
                                                    // random shift between -15 and 15. It is owned by
                                                    // the member's own belongings rather than the
                                                    // faction's.
                                                    Quaternion rot = Quaternion.LookRotation((Vector3)(campFire.tilePos - spot));

                                                    bedroll = new BedPropActor(propType, UnityEngine.Random.Range(0, propType.prefabs.Count), spot, Mathf.RoundToInt(rot.eulerAngles.y - 90.0f + OctoberMath.DistributedRandom(-15.0f, 15.0f)), faction);

                                                    bedroll.Place();
                                                    bedroll.ProvideBuildResources();
                                                    bedroll.belonging.SetOwner(rentals);
                                                    bedroll.SetParty(this);

                                                    bedroll.IssueConstructCommand();
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Members who have rentals give up their own bedroll: it is
                                    // dismantled if building has started, otherwise destroyed.
                                    if (bedroll != null)
                                    {
                                        if (bedroll.buildStarted)
                                        {
                                            bedroll.IssueDismantleCommand();
                                        }
                                        else
                                        {
                                            bedroll.Destroy();
                                            bedroll = null;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // With no bedless member left, the camp fire is taken down the same way:
                    // dismantled once started, destroyed otherwise.
                    if (!anyBedless)
                    {
                        if (campFire != null)
                        {
                            if (campFire.buildStarted)
                            {
                                campFire.IssueDismantleCommand();
                            }
                            else
                            {
                                campFire.Destroy();
                                campFire = null;
                            }
                        }
                    }
                }
            }
        }

        // A quest-less party that is not led by a mage chooses its own next quest here, on every
        // tick until a quest is set.
        if (quest != null)
        {
            quest.Tick(dt);
        }
        else
        {
            if (leader != null && !leader.mage)
            {
                if (leader.title.kingdom == null)
                {
                    if (this != Manager<KingdomManager>.Instance.playerParty)
                    {
                        // A kingdomless party that is not the player's rolls each tick to settle.
                        // The chance grows with free places, party size and an important leader.
                        // Example: 3 kingdoms, 7 places, 2 members and an unimportant leader give
                        // (1 - 3/6) × 0.5 × 1 = 0.25.
                        float lack = 1.0f - (float)Manager<KingdomManager>.Instance.kingdoms.Count / (Manager<KingdomManager>.Instance.places.Count - 1);
                        float group = members.Count / 4.0f;
                        float importance = leader.important ? 4 : 1;

                        if (UnityEngine.Random.value <= lack * group * importance)
                        {
                            // Places are scanned in a circle from a random start, so each
                            // kingdomless place has a fair chance; the first one found gets a
                            // SettleQuest.
                            int first = UnityEngine.Random.Range(0, Manager<KingdomManager>.Instance.places.Count);

                            for (int a = 0; a < Manager<KingdomManager>.Instance.places.Count; a++)
                            {
                                int pick = (a + first) % Manager<KingdomManager>.Instance.places.Count;

                                if (pick > 0) // Don't attempt carldora for some reason
                                {
                                    Place place2 = Manager<KingdomManager>.Instance.places[pick];

                                    if (place2.kingdom == null)
                                    {
                                        new SettleQuest(this, place2);

                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Otherwise the party picks a kingdom home other than the place it is
                            // at, weighted by score with the same running-total rule used for
                            // followers. If no kingdom qualifies, no quest is started this tick.
                            float scoreSum = 0.0f;
                            Place choice = null;

                            foreach (Kingdom kingdom in Manager<KingdomManager>.Instance.kingdoms)
                            {
                                if (kingdom.home != place)
                                {
                                    float score = 1.0f;

                                    // Opinion of the ruler sets the base score. A positive value v
                                    // gives 0.5 + (1 - v) × 0.5, so 0.6 gives 0.7. A value of zero
                                    // or less gives max(v + 1, 0.01), so -0.4 gives 0.6. With no
                                    // opinion the score stays 1.
                                    if (leader.GetOpinion(kingdom.ruler) is Opinion opinion)
                                    {
                                        float val = opinion.GetValue();

                                        if (val > 0.0f)
                                        {
                                            score = 0.5f + (1.0f - val) * 0.5f;
                                        }
                                        else
                                        {
                                            score = Mathf.Max(val + 1.0f, 0.01f);
                                        }
                                    }

                                    float scan = 0.0f;

                                    // Crowding lowers the score: members of wander and envoy
                                    // parties from other kingdoms heading to that home, plus this
                                    // party, divided by the kingdom's member count. Example: 2
                                    // incoming plus 3 own against 10 members gives 0.5, so a 0.7
                                    // score becomes 0.35; the floor is 0.01.
                                    foreach (Party party in Manager<KingdomManager>.Instance.parties)
                                    {
                                        if (party.leader.title.kingdom != kingdom)
                                        {
                                            if (party.quest is WanderQuest wtq)
                                            {
                                                if (wtq.target == kingdom.home)
                                                {
                                                    scan += party.members.Count;
                                                }
                                            }
                                            else if (party.quest is EnvoyQuest rtq)
                                            {
                                                if (rtq.targetPlace == kingdom.home)
                                                {
                                                    scan += party.members.Count;
                                                }
                                            }
                                        }
                                    }

                                    scan += members.Count;
                                    scan /= kingdom.members.Count;
                                    score *= Mathf.Max(1.0f - scan, 0.01f);

                                    if (score > 0.0f)
                                    {
                                        scoreSum += score;

                                        if (UnityEngine.Random.value * scoreSum <= score)
                                        {
                                            choice = kingdom.home;
                                        }
                                    }
                                }
                            }

                            if (choice != null) // Wander
                            {
                                new WanderQuest(this, choice);
                            }
                        }
                    }
                }
                else
                {
                    // A kingdom member leading an idle party heads home, unless the leader is
                    // downed or holds the Prisoner title.
                    if (!leader.character.downed)
                    {
                        if (leader.title.type != PawnTitleType.Prisoner)
                        {
                            new GoHomeQuest(this);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// True only while not leaving and on an envoy, wander or moment quest; camp upkeep in Tick
    /// depends on it.
    /// </summary>
    public bool WantsCamp()
    {
        if (leaving)
        {
            return false;
        }
        else
        {
            if (quest is EnvoyQuest)
            {
                return true;
            }
            else if (quest is WanderQuest)
            {
                return true;
            }
            else if (quest is MomentQuest)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Place party at a position percent to place (Does not trigger visiting guest stuff)
    /// </summary>
    public void SkipTo(Place place, float percent = 1.0f)
    {
        // Moves the party straight to a place. It detaches from its current place at once,
        // clearing leaving, and then moves percent of the remaining distance and repositions each
        // member at pos plus its offset. Example: percent 0.25 covers a quarter of the way. It
        // does not add the party to the place; entry checks only run in Tick once the party is
        // within 0.1 units with no place.
        if (this.place == place)
        {
            return;
        }

        if (this.place != null)
        {
            leaving = false;
            this.place.RemoveParty(this, true);
        }

        if (place != null)
        {
            GoTo(place);

            Vector3 diff = place.pos - pos;

            pos += diff * percent;

            foreach (Pawn member in members)
            {
                member.SetPosition(pos + member.partyOffset);
            }
        }
    }

    /// <summary>
    /// Skip directly to destination place
    /// </summary>
    public void SkipToDestination()
    {
        // Does nothing while the party has no destination.
        if (destination != null)
        {
            SkipTo(destination);
        }
    }

    /// <summary>
    /// Observed party (Turns camp into visible objects)
    /// </summary>
    public void Observed()
    {
        // Only the first call after each visit has effect: it marks members observed and discovers
        // the quest. Left clears the flag when leaving a played place.
        if (observed)
        {
            return;
        }

        observed = true;

        foreach (Pawn member in members)
        {
            member.character.Observed();
        }

        if (quest != null)
        {
            quest.Discover();
        }
    }

    /// <summary>
    /// All members in party left
    /// </summary>
    private void Disbanded()
    {
        // Called from RemoveMember when the last member goes; the flag lets Disband and Tick
        // notice that this has already happened.
        disbanded = true;

        // Move party props to player if it was built, else destroy
        if (props != null)
        {
            // Props that were never started are destroyed. Started props owned by the party
            // faction, or with no belonging, are released to no faction and no party and given a
            // player dismantle command. Started props owned by someone else are left untouched.
            for (int a = props.Count - 1; a >= 0; a--)
            {
                PropActor prop = props[a];

                if (!prop.buildStarted)
                {
                    prop.Destroy();
                }
                else
                {
                    if (prop.belonging != null)
                    {
                        if (prop.belonging.owner == faction.belongings)
                        {
                            prop.belonging.SetOwner(null);
                            prop.SetFaction(null);
                            prop.SetParty(null);
                            prop.IssuePlayerDismantleCommand();
                        }
                    }
                    else
                    {
                        prop.SetFaction(null);
                        prop.SetParty(null);
                        prop.IssuePlayerDismantleCommand();
                    }
                }
            }

            props = null;
        }

        // The party is taken off its place, out of the manager's list and out of the player party
        // slot, and its quest is ended.
        if (place != null)
        {
            place.RemoveParty(this, false);
        }

        Manager<KingdomManager>.Instance.parties.Remove(this);

        if (quest != null)
        {
            quest.End();
        }

        if (Manager<KingdomManager>.Instance.playerParty == this)
        {
            Manager<KingdomManager>.Instance.ClearPlayerParty();
        }

        Manager<KingdomManager>.Instance.Log("Parties", GetLogName() + " Party: disbanded");
    }

    /// <summary>
    /// Removes every member, walking backwards; the last removal triggers Disbanded, so a second
    /// call returns at once.
    /// </summary>
    public void Disband()
    {
        if (disbanded)
        {
            return;
        }

        for (int a = members.Count - 1; a >= 0; a--)
        {
            RemoveMember(members[a]);
        }
    }

    /// <summary>
    /// Get party name
    /// </summary>
    public string GetName()
    {
        // The name is set by the constructor and by each leader change.
        return name;
    }

    /// <summary>
    /// Get party log name
    /// </summary>
    public string GetLogName()
    {
        // Same value as GetName, used in log lines.
        return name;
    }

    public override string ToString()
    {
        return name;
    }
}

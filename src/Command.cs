/*
 * Represents a unit of work that is owned either by a faction or by one character's command facet,
 * and is run by at most one executor at a time. The constructor registers the command with
 * CommandManager. Assign sets the executor, picks the job the pawn likes best for time logging,
 * then calls the Assigned hook. Unassign undoes this, cascades to the child and combinees, and
 * destroys a character-owned command unless persistOnUnassign is set. Complete, Cancel and Blocked
 * first move running verbs on to their next verb and then unassign. Blocked also records a block
 * code for that executor, and Complete and Cancel finish with Destroy, which unregisters the
 * command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Command : IOctSavePostLoad {
    public const float PRIORITIZED = -10000;
    /// <summary>
    /// Stored priorities lie between CRITICAL_PRIORITY (-30) and 9, because SetPriority clamps to
    /// that range.
    /// </summary>
    public const float CRITICAL_PRIORITY = -30;
    public const float HIGHER_PRIORITY = -20;
    public const float HIGH_PRIORITY = -10;
    public const float DEFAULT_PRIORITY = 5;
    /// <summary>
    /// GetStatus reports codes at or above COMMAND_BLOCKED_HARD (1000) as hard blocks, and
    /// GetMostRelevantBlocker prefers the lowest stored code. CHECK_PRIORITIES (-1) is never
    /// written into blockedRecords.
    /// </summary>
    public const int COMMAND_BLOCKED_CHECK_PRIORITIES = -1;
    public const int COMMAND_BLOCKED_SOFT = 0;
    public const int COMMAND_BLOCKED_TIMELIMIT_EXCEEDED = 1;
    public const int COMMAND_BLOCKED_CUSTOM_SOFT = 100;
    public const int COMMAND_BLOCKED_HARD = 1000;
    public const int COMMAND_BLOCKED_RESOURCES = 1002;
    public const int COMMAND_BLOCKED_UNASSIGNED = 1003;
    public const int COMMAND_BLOCKED_REQUIRES_WEAPON = 1004;
    public const int COMMAND_BLOCKED_CARRIED = 1006;
    public const int COMMAND_BLOCKED_RESERVED = 1007;
    public const int COMMAND_BLOCKED_REQUIRES = 1008;
    public const int COMMAND_BLOCKED_UNAVAILABLE = 1009;
    public const int COMMAND_BLOCKED_CUSTOM_HARD = 5000;
    public const int COMMAND_BLOCKED_UNREACHABLE = 10000;
    public const int COMMAND_BLOCKED_PATH_FAILED = 10001;
    public const int COMMAND_BLOCKED_INSUFFICIENT_SKILL = 15000;
    public const int COMMAND_BLOCKED_CANNOT_LEARN = 15001;

    public CommandDelegate onBlocked;
    public CommandDelegate onDestroy;
    public CommandDelegate onUnassign;
    /// <summary>
    /// Created on the first AddWorldIcon call; Destroy destroys the GameObjects of the icons it
    /// holds.
    /// </summary>
    protected List<UIWorldCommandIconBehavior> worldIcons;

    public float priority {
        get;
        private set;
    } = DEFAULT_PRIORITY;

    public void SetPriority(float priority) {
        // Clamping example: 12 becomes 9 and -100 becomes -30.
        this.priority = Mathf.Clamp(priority, CRITICAL_PRIORITY, 9);
    }

    /// <summary>
    /// Cycling up lowers the number and wraps 1 to 9, so 5 becomes 4 and 1 becomes 9. A value below
    /// 1 keeps falling until the clamp holds it at -30.
    /// </summary>
    public void CyclePriorityUp() {
        if (priority == 1) {
            SetPriority(9);
        } else {
            SetPriority(priority - 1);
        }
    }

    /// <summary>
    /// Cycling down raises the number and wraps 9 to 1, so 5 becomes 6 and 9 becomes 1.
    /// </summary>
    public void CyclePriorityDown() {
        if (priority == 9) {
            SetPriority(1);
        } else {
            SetPriority(priority + 1);
        }
    }

    /// <summary>
    /// The base ignores the executor; subclasses can override this to vary priority per executor.
    /// </summary>
    public virtual float GetPriority(CommandCharacterFacet forExecutor) {
        return priority;
    }

    public bool prioritized {
        get;
        private set;
    }

    public void SetPrioritized(bool prioritized = true) {
        this.prioritized = prioritized;
    }

    public void AddWorldIcon(UIWorldCommandIconBehavior icon) {
        if (worldIcons == null) {
            worldIcons = new List<UIWorldCommandIconBehavior>();
        }
        worldIcons.Add(icon);
    }

    public void RemoveWorldIcon(UIWorldCommandIconBehavior icon) {
        worldIcons.Remove(icon);
    }

    public Faction faction {
        get;
        private set;
    }

    public CommandCharacterFacet assignee {
        get;
        private set;
    }

    /// <summary>
    /// A Character owner clears faction, reserves the command for that character's facet, and
    /// unassigns the command if another executor is running it. A Faction owner clears the
    /// reservation. Any other actor leaves both unchanged.
    /// </summary>
    public void SetOwner(Actor owner) {
        Character character;
        Faction faction;
        if ((character = owner as Character) != null) {
            this.faction = null;
            this.assignee = character.commands;
            if (executor != null && executor != assignee) {
                Unassign();
            }
        } else if ((faction = owner as Faction) != null) {
            this.faction = faction;
            this.assignee = null;
        }
    }

    /// <summary>
    /// When false, Unassign and FailedToAssign destroy a command that has no faction and has an
    /// assignee.
    /// </summary>
    public bool persistOnUnassign {
        get;
        protected set;
    }

    public void SetPersistOnUnassign(bool persistOnUnassign) {
        this.persistOnUnassign = persistOnUnassign;
    }

    public CommandType type {
        get;
        private set;
    }

    public TimeStamp timeOfBirth {
        get;
        private set;
    }

    public Verb bodyVerb {
        get;
        protected set;
    }

    public UpperVerb upperVerb {
        get;
        protected set;
    }

    public CommandCharacterFacet executor {
        get;
        private set;
    }

    public bool complete {
        get;
        private set;
    }

    public bool cancelled {
        get;
        private set;
    }

    [field: OctSaveIgnoreField]
    public bool blocked {
        get;
        private set;
    }

    [field: OctSaveIgnoreField]
    public double nextBlockedCheck {
        get;
        private set;
    }

    /// <summary>
    /// The next check is set to the realtime clock plus a random 0–10 seconds. At realtime 100 it
    /// lands between 100 and 110, so commands blocked together get different recheck times.
    /// </summary>
    public void UpdateBlocked(bool blocked) {
        this.blocked = blocked;
        this.nextBlockedCheck = Manager<TimeManager>.Instance.realtimeSeconds + UnityEngine.Random.value * 10;
    }

    public void DirtyBlocked() {
        // Zero is earlier than any positive realtime reading, so the recheck time is already past.
        this.nextBlockedCheck = 0;
    }

    /// <summary>
    /// Holds one record per executor facet; a later block for the same facet overwrites the earlier
    /// record.
    /// </summary>
    public Dictionary<CommandCharacterFacet, CommandBlockedRecord> blockedRecords {
        get;
        private set;
    } = new Dictionary<CommandCharacterFacet, CommandBlockedRecord>();

    public bool IsBlockedFor(CommandCharacterFacet forExecutor) {
        // Only presence is tested: any stored record counts, whatever its code or stored time.
        return blockedRecords.TryGetValue(forExecutor, out CommandBlockedRecord record);
    }

    public void UnblockFor(CommandCharacterFacet forExecutor) {
        blockedRecords.Remove(forExecutor);
    }

    public CommandBlockedRecord GetBlockedRecord(CommandCharacterFacet forExecutor) {
        if (blockedRecords.TryGetValue(forExecutor, out CommandBlockedRecord record)) {
            return record;
        }
        return default(CommandBlockedRecord);
    }

    public bool destroyed {
        get;
        private set;
    }

    public CommandCharacterFacet queuedFor {
        get;
        private set;
    }

    /// <summary>
    /// While queuedFor is set, Assign, AttemptExecuteChild and AttemptExecuteCombinee all refuse
    /// this command.
    /// </summary>
    public void QueueFor(CommandCharacterFacet queuedFor) {
        this.queuedFor = queuedFor;
    }

    public void Dequeue(bool failedToAssign) {
        if (this.queuedFor != null) {
            CommandCharacterFacet queuedFor = this.queuedFor;
            // The field is cleared before FailedToAssign runs, so a resulting Destroy does not
            // dequeue from the same facet again.
            this.queuedFor = null;
            if (failedToAssign) {
                this.FailedToAssign(queuedFor);
            }
        }
    }

    public Command parent {
        get;
        private set;
    }

    public Command child {
        get;
        private set;
    }

    public Command combiner {
        get;
        private set;
    }

    public List<Command> combinees {
        get;
        private set;
    }

    /// <summary>
    /// Detaches the combinee and clears its executor without calling its Unassign, so its verbs are
    /// left as they are.
    /// </summary>
    protected virtual void RemoveCombinee(Command combinee) {
        combinees.Remove(combinee);
        combinee.combiner = null;
        combinee.executor = null;
    }

    public Job job {
        get;
        private set;
    }

    public TimeStamp timeAssigned {
        get;
        private set;
    }

    public float GetHoursAssigned() {
        // If the clock now reads earlier than the assignment stamp, the stamp is reset to zero so
        // the difference cannot go negative.
        if (Manager<TimeManager>.Instance.seconds < timeAssigned) {
            timeAssigned = TimeStamp.Zero;
        }
        // The clock difference is divided by 60. Assigned at 120 and read at 420, the result is 5.
        return (float)((Manager<TimeManager>.Instance.seconds - timeAssigned) / 60f);
    }

    public virtual bool ContinueResting() {
        return false;
    }

    public virtual bool ContinueSitting() {
        return false;
    }

    public virtual string RelevantSkill() {
        return "";
    }

    public virtual float GetHeuristic(CommandCharacterFacet forExecutor) {
        // Adds the seconds between start of play and this command's birth to 1000, so a command
        // born 50 seconds in scores 1050, and later commands score higher.
        return 1000 + (float)(this.timeOfBirth - Manager<TimeManager>.Instance.startOfPlay);
    }

    public virtual void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor) {
    }

    /// <summary>
    /// Leaves every property at its default. Unlike the owner constructor, it neither registers
    /// with CommandManager nor stamps timeOfBirth.
    /// </summary>
    public Command(OctSaveInitializer initializer) {
    }

    public Command(Actor owner) {
        // Any owner that is neither faction nor character only logs an error; the command is still
        // typed, registered and stamped.
        if (owner is Faction) {
            faction = (Faction)owner;
        } else if (owner is Character) {
            assignee = ((Character)owner).commands;
        } else {
            Debug.LogError("Command with no owner!");
        }
        type = Manager<CommandManager>.Instance.GetCommandType(this);
        Manager<CommandManager>.Instance.AddCommand(this);
        timeOfBirth = Manager<TimeManager>.Instance.seconds;
    }

    ~Command() {
    }

    public virtual void PostLoad() {
    }

    /// <summary>
    /// Needs a non-null executor. Upper verbs go to the executor's upperVerbs machine and all other
    /// verbs to bodyVerbs. The verb is linked to this command before the attempt, and on refusal
    /// the link is cleared and the stored verb fields keep their old values.
    /// </summary>
    public bool AttemptTransitionToVerb(Verb verb) {
        UpperVerb upperVerb;
        if ((upperVerb = verb as UpperVerb) != null) {
            upperVerb.SetCommand(this);
            if (executor.character.upperVerbs.AttemptTransition(upperVerb)) {
                this.upperVerb = upperVerb;
                return true;
            }
        } else {
            verb.SetCommand(this);
            if (executor.character.bodyVerbs.AttemptTransition(verb)) {
                bodyVerb = verb;
                return true;
            }
        }
        verb.SetCommand(null);
        return false;
    }

    /// <summary>
    /// Only a free order can become a child: one that has no executor, no parent, no combiner and
    /// is not queued.
    /// Any previous child is unassigned first, so there is at most one child.
    /// </summary>
    public bool AttemptExecuteChild(Command command) {
        if (command.executor != null || command.parent != null || command.combiner != null || command.queuedFor != null) {
            return false;
        }

        bool success = true;

        // One scoped casting context is shared by CanExecute and Assign, and it is released when
        // the using block ends.
        using (OctScriptContext.OctScriptScopedContext castingContext = OctScriptContext.AllocateScopedContext()) {
            if (command.CanExecute(executor, castingContext, parent: this, micro: executor.micro) == false) {
                success = false;
            }
            if (success) {
                if (child != null) {
                    child.Unassign();
                }

                // The parent link is set before Assign, so Assign sees a parent and skips job
                // selection for the child.
                child = command;
                command.parent = this;

                command.Assign(executor, castingContext);
            } else {
                // For a non-persistent command reserved for this executor, this ends in Destroy.
                command.FailedToAssign(executor);
            }
        }

        return success;
    }

    /// <summary>
    /// Multiple combinees are allowed. Besides the chain checks, this rejects a command reserved
    /// for a different character than this executor.
    /// </summary>
    public bool AttemptExecuteCombinee(Command command) {
        if (command.executor != null || command.parent != null || command.queuedFor != null ||
            (command.assignee != null && command.assignee != executor)) {
            return false;
        }

        bool success = true;

        using (OctScriptContext.OctScriptScopedContext castingContext = OctScriptContext.AllocateScopedContext()) {
            if (command.CanExecute(executor, castingContext, parent: null, micro: executor.micro) == false) {
                success = false;
            }
            if (success) {
                if (combinees == null) {
                    combinees = new List<Command>();
                }
                combinees.Add(command);
                // The combiner link is set before Assign, so Assign skips job selection for the
                // combinee, as it does for a child.
                command.combiner = this;

                command.Assign(executor, castingContext);
            } else {
                command.FailedToAssign(executor);
            }
        }

        return success;
    }

    public virtual CommandStatus GetStatus() {
        // An assigned command reads "In Progress". An unblocked, unassigned command reads
        // "Queued". A blocked one shows its most relevant blocker, and a stored reason string
        // takes precedence over the code's text.
        if (executor != null) {
            return new CommandStatus("In Progress", false);
        }
        if (blocked) {
            CommandBlockedRecord blockedRecord = GetMostRelevantBlocker();
            if (blockedRecord.blocked) {
                if (blockedRecord.reason != null) {
                    // Example: code 10000 with no reason shows "Unreachable" with blocked true,
                    // while code 0 shows "Blocked" with blocked false.
                    return new CommandStatus(blockedRecord.reason, blocked: blockedRecord.code >= COMMAND_BLOCKED_HARD);
                }
                return new CommandStatus(GetBlockedReason(blockedRecord.code), blocked: blockedRecord.code >= COMMAND_BLOCKED_HARD);
            }
            return new CommandStatus("No One Assigned", false);
        }
        return new CommandStatus("Queued", false);
    }

    public virtual ResearchEntry ResearchEntry() {
        return null;
    }

    public float ResearchProgress(CommandCharacterFacet forExecutor) {
        ResearchEntry entry;
        if ((entry = ResearchEntry()) != null) {
            return forExecutor.character.pawn.ResearchProgress(entry);
        }
        // A command with no research entry reports full progress, 1.
        return 1;
    }

    public bool BlockOnResearch(CommandCharacterFacet forExecutor) {
        // Blocks only when the entry is still locked for the pawn and also not available to it.
        // The block is recorded as CANNOT_LEARN for that executor.
        if (ResearchEntry() is ResearchEntry entry) {
            if (forExecutor.character.pawn.ResearchUnlocked(entry) == false) {
                if (entry.AvailableFor(forExecutor.character.pawn) == false) {
                    BlockedFor(forExecutor, COMMAND_BLOCKED_CANNOT_LEARN);
                    return true;
                }
            }
        }

        return false;
    }

    public virtual string GetBlockedReason(int code) {
        switch (code) {
        case COMMAND_BLOCKED_TIMELIMIT_EXCEEDED:
            return "Job Time Limit Exceeded";
        case COMMAND_BLOCKED_UNASSIGNED:
            return "Job Not Assigned";
        case COMMAND_BLOCKED_CANNOT_LEARN:
            return "Cannot Learn Yet";
        case COMMAND_BLOCKED_REQUIRES_WEAPON:
            return "Requires Weapon";
        case COMMAND_BLOCKED_INSUFFICIENT_SKILL:
            return "Insufficient Skill";
        case COMMAND_BLOCKED_RESOURCES:
            return "Insufficient Resources";
        case COMMAND_BLOCKED_UNREACHABLE:
            return "Unreachable";
        case COMMAND_BLOCKED_PATH_FAILED:
            return "Path Failed";
        default:
            return "Blocked";
        }
    }

    public CommandBlockedRecord GetMostRelevantBlocker() {
        // The default record's code is 0, and the loop starts from int.MaxValue so that any real
        // code replaces it.
        CommandBlockedRecord mostRelevant = default(CommandBlockedRecord);

        if (blocked) {
            if (mostRelevant.code == 0) {
                mostRelevant.code = int.MaxValue;
            }
            foreach (var pair in blockedRecords) {
                // Only executors whose character belongs to the player faction are considered, and
                // the lowest code wins: RESOURCES (1002) beats UNREACHABLE (10000).
                if (pair.Key.character is Character character &&
                    Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) {

                    if (pair.Value.code < mostRelevant.code) {
                        mostRelevant = pair.Value;
                    }
                }
            }
        }

        // If no player executor has a record, UNASSIGNED is reported instead. When blocked is
        // false, the default record is returned unchanged.
        if (mostRelevant.code == int.MaxValue) {
            mostRelevant = new CommandBlockedRecord(COMMAND_BLOCKED_UNASSIGNED, null);
        }

        return mostRelevant;
    }

    protected virtual Actor ResearchAt() {
        return null;
    }

    public virtual Command GetCommand(CommandCharacterFacet forExecutor) {
        // If the research is locked but learnable, a ResearchCommand for it is returned in place
        // of this command, carrying the same prioritized flag and priority. If it is not
        // learnable, CANNOT_LEARN is recorded and null is returned. Otherwise the command itself
        // is returned.
        ResearchEntry entry = this.ResearchEntry();
        if (entry != null) {
            if (forExecutor.character.pawn.ResearchUnlocked(entry) == false) {
                if (entry.AvailableFor(forExecutor.character.pawn)) {
                    ResearchCommand command = new ResearchCommand(forExecutor.character, ResearchAt(), entry);
                    command.SetPrioritized(this.prioritized);
                    command.SetPriority(this.priority);
                    return command;
                }
                BlockOnResearch(forExecutor);
                return null;
            }
        }
        return this;
    }

    /// <summary>
    /// The base check fails only when BlockOnResearch records a block.
    /// </summary>
    public virtual bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if (BlockOnResearch(forExecutor)) {
            return false;
        }
        return true;
    }

    public virtual bool CancelVerbOnUnassign(Verb verb) {
        return true;
    }

    public virtual bool Valid() {
        return true;
    }

    public bool Assign(CommandCharacterFacet toExecutor, OctScriptContext castingContext) {
        // Assignment is refused while the command is queued, or when it is reserved for a
        // different facet.
        if (this.queuedFor != null) {
            return false;
        }
        if (this.assignee != null && toExecutor != this.assignee) {
            return false;
        }
        executor = toExecutor;
        timeAssigned = Manager<TimeManager>.Instance.seconds;

        // Job selection happens only for a top-level command that has a type and an executor with
        // a pawn, and only when that pawn has a ruler.
        if (this.combiner == null &&
            this.parent == null &&
            this.type != null &&
            toExecutor.character.pawn != null) {
            PawnContext pawn = new PawnContext(toExecutor.character.pawn);
            if (pawn.ruler != null) {
                float relevantValue = 0;
                Job relevantJob = null;
                // Keeps the relevant job with the highest opinion value; on a tie, the first one
                // found stays. Research commands match jobs by skill attribute, and others by
                // command type. With no match, job stays null and relevantValue stays 0.
                foreach (Job job in Manager<CommandManager>.Instance.jobs) {
                    bool isRelevant = false;
                    if (this is ResearchCommand researchCommand) {
                        string skill = researchCommand.RelevantSkill();
                        if (job.relevantAttribute == skill) {
                            isRelevant = true;
                        }
                    } else if (job.CommandTypeIndex(this.type) != -1) {
                        isRelevant = true;
                    }
                    if (isRelevant) {
                        float value = toExecutor.character.pawn.GetOpinionValue(job, true);
                        if (relevantJob == null) {
                            relevantJob = job;
                            relevantValue = value;
                        } else if (value > relevantValue) {
                            relevantJob = job;
                            relevantValue = value;
                        }
                    }
                }
                this.job = relevantJob;

                // Outside the intro, with the jobs gate open and a non-neutral opinion, a matching
                // short-term feeling memory for this job and pawn has its expiration reset.
                if (ManagerBehavior.Instance.isIntro == false) {
                    if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Jobs") && Opinion.ToStrength(relevantValue) != Opinion.Strength.NoOpinion) {
                        bool existing = false;
                        pawn.pawn.VisitShortTermMemories((memory) => {
                            if (memory is FeelingMemory feelingMemory) {
                                if (feelingMemory.reason.info is AssignedJobInformation jobInfo &&
                                    jobInfo.job == relevantJob &&
                                    jobInfo.pawn == pawn) {
                                    memory.ResetExpiration();
                                    existing = true;
                                }
                            }
                        });
                        if (existing == false) {
                            AssignedJobInformation jobInfo = new AssignedJobInformation(toExecutor.character.pawn, relevantJob);
                        }
                    }
                }
            }
        }

        // A failing Assigned hook becomes a soft block. That records the block for this executor
        // and unassigns, so the executor set above is cleared again.
        if (Assigned(castingContext) == false) {
            Blocked();
            return false;
        }

        return true;
    }

    public void FailedToAssign(CommandCharacterFacet to) {
        // Only a command with no faction, reserved for the given facet and not persistent, is
        // destroyed.
        if (this.faction == null && this.assignee == to && this.persistOnUnassign == false) {
            Destroy();
        }
    }

    /// <summary>
    /// Needs a non-null executor, because executor.destroying is read at once.
    /// </summary>
    public void Unassign() {
        CommandCharacterFacet from = executor;

        // Running verbs are failed unless the executor is being destroyed or CancelVerbOnUnassign
        // declines. The verb fields are cleared in every case where the executor is not being
        // destroyed.
        if (executor.destroying == false) {
            if (upperVerb != null) {
                if (CancelVerbOnUnassign(upperVerb)) {
                    if (upperVerb.executor != null) {
                        upperVerb.Failed();
                    }
                }
                upperVerb = null;
            }
            if (bodyVerb != null) {
                if (CancelVerbOnUnassign(bodyVerb)) {
                    if (bodyVerb.executor != null) {
                        bodyVerb.Failed();
                    }
                }
                bodyVerb = null;
            }
        }

        // Time is logged before job is reset below, because LogTime needs both job and executor.
        LogTime(GetHoursAssigned());

        timeAssigned = TimeStamp.Zero;
        job = null;

        // If we're part of a chain we can't unassign ourselves, our owning chain will
        if (this.combiner == null && this.parent == null) {
            if (executor != null) {
                executor.ClearCommand();
                executor = null;
            }
        }

        if (child != null) {
            child.Unassign();
        }

        if (combinees != null) {
            // The loop runs backwards because each combinee's Unassign calls RemoveCombinee on
            // this command, which removes it from the list.
            for (int i = combinees.Count - 1; i >= 0; i--) {
                combinees[i].Unassign();
            }
            combinees = null;
        }

        // A child clears its own executor here, since the top-level branch above skipped it. For a
        // combinee, RemoveCombinee clears it.
        if (parent != null) {
            parent.child = null;
            parent = null;
            executor = null;
        }

        if (combiner != null) {
            combiner.RemoveCombinee(this);
        }

        Unassigned(from);

        // Checking destroyed prevents a second Destroy; Complete and Cancel also check it after
        // calling Unassign.
        if (destroyed == false &&
            faction == null &&
            assignee != null &&
            this.persistOnUnassign == false) {
            Destroy();
        }
    }

    protected virtual bool Assigned(OctScriptContext castingContext) {
        return true;
    }

    protected virtual void Unassigned(CommandCharacterFacet from) {
        if (onUnassign != null) {
            onUnassign.Invoke(this);
        }
    }

    protected virtual void LogTime(float hours) {
        // Adds the elapsed value to the executor's log for this command's job. Nothing is logged
        // without a job.
        if (this.executor != null && this.job != null) {
            this.executor.DeltaTimeLogged(this.job, hours);
        }
    }

    /// <summary>
    /// Returns true if this command is "time-limited" and has passed that limit
    /// </summary>
    public bool OutOfTime() {
        // Untimed cases return false: no executor, no job, micro control, or a limit of exactly
        // 24. Otherwise a limit of 8 with 8.5 logged returns true.
        if (executor == null) {
            return false;
        }
        if (job == null) {
            return false;
        }
        if (executor.micro) {
            return false;
        }
        float limit = executor.GetLimit(job);
        if (limit == 24) {
            return false;
        }
        return limit <= executor.GetTimeLogged(job);
    }

    protected void AddIconToTarget(string id, Actor target) {
        // Nothing is added when the target has no behavior or the id has no registered icon. The
        // icon is tinted yellow at 0.75 alpha.
        if (target != null && target.behavior != null) {
            CommandIcon icon = Manager<CommandManager>.Instance.GetIcon(id);
            if (icon != null) {
                UIWorldCommandIconBehavior iconBehavior = Manager<UIManager>.Instance.AddWorldIcon<UIWorldCommandIconBehavior>(target.behavior, Vector3.zero, icon.icon);
                iconBehavior.SetCommand(this);
                iconBehavior.SetColor(OctoberUtils.WithAlpha(Color.yellow, 0.75f));
            }
        }
    }

    public virtual void Tick(float dt) {
        // Needs an executor. The base ContinueSitting and ContinueResting both return false, so
        // the base Tick always clears a sitting spot, or completes an active RestVerb.
        if (executor.character.relaxSpot.sit) {
            if (ContinueSitting() == false) {
                executor.character.SetRelaxSpot(RelaxSpot.None);
            }
        } else if (executor.character.resting) {
            if (ContinueResting() == false) {
                if (executor.character.bodyVerbs.verb is RestVerb restVerb) {
                    restVerb.Complete();
                }
            }
        }
    }

    public virtual void RefreshSelectedProperties() {
    }

    public virtual void Complete() {
        // Unless the game is resetting, each running verb moves on to its NextVerb before the
        // command is marked complete, unassigned and destroyed.
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting) {
            if (upperVerb != null) {
                if (upperVerb.executor != null) {
                    upperVerb.executor.AttemptTransition(upperVerb.NextVerb());
                }
                upperVerb = null;
            }
            if (bodyVerb != null) {
                if (bodyVerb.executor != null) {
                    bodyVerb.executor.AttemptTransition(bodyVerb.NextVerb());
                }
                bodyVerb = null;
            }
        }
        this.complete = true;
        if (executor != null) {
            Unassign();
        }
        if (destroyed == false) {
            Destroy();
        }
    }

    public virtual void ChildBlocked(int code = COMMAND_BLOCKED_SOFT, string reason = null) {
        // Blocking the parent unassigns it, and that in turn unassigns the child.
        Blocked(code, reason);
    }

    public virtual void CombineeBlocked(Command combinee) {
        // Only the combinee is detached; the combiner keeps its executor and keeps running.
        RemoveCombinee(combinee);
    }

    public virtual void Blocked(int code = COMMAND_BLOCKED_SOFT, string reason = null) {
        // This does nothing when the command is unassigned, so no record is written without an
        // executor.
        if (executor == null) {
            return;
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting) {
            if (upperVerb != null) {
                if (upperVerb.executor != null) {
                    upperVerb.executor.AttemptTransition(upperVerb.NextVerb());
                }
                upperVerb = null;
            }
            if (bodyVerb != null) {
                if (bodyVerb.executor != null) {
                    bodyVerb.executor.AttemptTransition(bodyVerb.NextVerb());
                }
                bodyVerb = null;
            }
        }
        if (code != COMMAND_BLOCKED_CHECK_PRIORITIES) {
            // A PATH_FAILED record carries a time 60–120 seconds ahead: at 1000 it lies between
            // 1060 and 1120. Records are written before Unassign because the executor is their
            // key.
            if (code == COMMAND_BLOCKED_PATH_FAILED) {
                this.blockedRecords[executor] = new CommandBlockedRecord(code, reason, Manager<TimeManager>.Instance.seconds + 60 + 60 * UnityEngine.Random.value);
            } else {
                this.blockedRecords[executor] = new CommandBlockedRecord(code, reason);
            }
        }
        // The parent is told about the block before this command unassigns.
        if (parent != null) {
            parent.ChildBlocked(code, reason);
        }
        if (onBlocked != null) {
            onBlocked.Invoke(this);
        }
        if (executor != null) {
            Unassign();
        }
    }

    public void BlockedFor(CommandCharacterFacet forExecutor, int code = COMMAND_BLOCKED_SOFT, string reason = null) {
        // For the current executor, Blocked runs first and the record is then written again below,
        // so a PATH_FAILED record gets a new random time. For any other facet, only the record is
        // stored.
        if (forExecutor == executor) {
            Blocked(code, reason);
        }
        if (code != COMMAND_BLOCKED_CHECK_PRIORITIES) {
            if (code == COMMAND_BLOCKED_PATH_FAILED) {
                this.blockedRecords[forExecutor] = new CommandBlockedRecord(code, reason, Manager<TimeManager>.Instance.seconds + 60 + 60 * UnityEngine.Random.value);
            } else {
                this.blockedRecords[forExecutor] = new CommandBlockedRecord(code, reason);
            }
        }
    }

    protected void BlockToCancelReservation(Actor actor) {
        // Only a running command is soft-blocked; an unassigned one is left alone.
        if (executor != null) {
            Blocked(COMMAND_BLOCKED_SOFT);
        }
    }

    public virtual void Cancel() {
        // Same sequence as Complete, except that cancelled is set instead of complete.
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting) {
            if (upperVerb != null) {
                if (upperVerb.executor != null) {
                    upperVerb.executor.AttemptTransition(upperVerb.NextVerb());
                }
                upperVerb = null;
            }
            if (bodyVerb != null) {
                if (bodyVerb.executor != null) {
                    bodyVerb.executor.AttemptTransition(bodyVerb.NextVerb());
                }
                bodyVerb = null;
            }
        }
        this.cancelled = true;
        if (executor != null) {
            Unassign();
        }
        if (destroyed == false) {
            Destroy();
        }
    }

    protected virtual void Destroy() {
        // The facet the command is queued for drops it before the command is marked destroyed and
        // onDestroy fires.
        if (queuedFor != null) {
            queuedFor.Dequeue(this);
        }
        destroyed = true;
        if (onDestroy != null) {
            onDestroy.Invoke(this);
        }
        if (worldIcons != null) {
            // Live icons have their GameObjects destroyed; entries that are already null are
            // removed from the list.
            for (int i = worldIcons.Count - 1; i >= 0; i--) {
                if (worldIcons[i] != null) {
                    UnityEngine.Object.Destroy(worldIcons[i].gameObject);
                } else {
                    worldIcons.RemoveAt(i);
                }
            }
        }
        // Unregistering from CommandManager is the last step.
        Manager<CommandManager>.Instance.RemoveCommand(this);
    }

    public virtual string GetCommandNoun(string defaultNoun) {
        return defaultNoun;
    }

    public virtual void VisitProperties(IActorPropertyVisitor visitor) {
    }

    public virtual void VisitThirdPersonInteractions(Character forCharacter, Action<IThirdPersonInteraction> visitor) {

    }

    public virtual bool CanAddToSelection(Command selected) {
        // Only commands of the same type can be selected together.
        return this.type == selected.type;
    }
}

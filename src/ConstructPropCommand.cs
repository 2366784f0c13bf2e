/*
 * Drives a character through building a placed prop. It clears whatever occupies the target tile
 * first: a prop the target replaces, foliage, or a terrain gatherable. It then has build items
 * delivered into the prop's inventory through a child DepositItemsCommand, walks to the prop and
 * runs a ConstructVerb until the prop reports buildComplete. MaybeIssueDepositCommand creates,
 * keeps or cancels that child. It is called from the constructor, GetHeuristic, CanExecute and
 * Tick, so the deposit follows the items still missing. The depositCommand field is cleared
 * through the child's onDestroy event, and Destroy cancels the child and may remove an unfinished
 * target.
 */
using UnityEngine;

public class ConstructPropCommand : Command
{
    /// <summary>
    /// The prop being built; Destroy sets it to null, after which Valid returns false, as it also
    /// does once the prop is destroyed or complete.
    /// </summary>
    public PropActor target { get; private set; }

    /// <summary>
    /// Child command that brings build items to target; it is assigned only in
    /// MaybeIssueDepositCommand and reset by ClearDepositCommand when that child is destroyed.
    /// </summary>
    public DepositItemsCommand depositCommand { get; private set; }

    /// <summary>
    /// Subscribed to depositCommand.onDestroy; the argument is ignored and the field is simply
    /// dropped, so the next MaybeIssueDepositCommand call can issue a fresh child.
    /// </summary>
    public void ClearDepositCommand(Command command) {
        depositCommand = null;
    }

    public override string RelevantSkill() {
        return "Building";
    }

    /// <summary>
    /// Save-restore constructor; it sets no target and issues no deposit command.
    /// </summary>
    public ConstructPropCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public ConstructPropCommand(Actor owner, PropActor target) : base(owner) {
        this.target = target;

        // Flags research for recomputation when a player-faction build depends on a research entry
        // the kingdom has not unlocked yet.
        if (target.type.researchEntry != null && Manager<FactionManager>.Instance.IsPlayerFaction(faction) && !faction.kingdom.ResearchUnlocked(target.type.researchEntry)) {
            Manager<ResearchManager>.Instance.ResearchDirty();
        }

        // Issuing the deposit at creation lets item hauling begin before any character takes this
        // command.
        MaybeIssueDepositCommand();
    }

    protected override void Destroy() {
        // Cancelling the child stops hauling for a build that is going away.
        if (depositCommand != null) {
            depositCommand.Cancel();
        }

        if (target != null) {
            // The field is nulled before the prop is destroyed, so anything reached from
            // target.Destroy already sees this command without a target.
            PropActor target = this.target;
            this.target = null;

            // Only unfinished props are removed: an unfinished player-faction prop is destroyed,
            // an unfinished prop with no faction only if construction never began, and props of
            // other factions are left standing.
            if (!target.buildComplete) {
                if (target.faction != null) {
                    if (Manager<FactionManager>.Instance.IsPlayerFaction(target.faction)) {
                        target.Destroy();
                    }
                } else if (!target.buildStarted) {
                    target.Destroy();
                }
            }
        }

        base.Destroy();
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor) {
        // The prop position is the only future path target reported.
        visitor(target.pos);
    }

    public override string ToString() {
        return $"Building {target.GetName()}";
    }

    public override ResearchEntry ResearchEntry() {
        return target.type.researchEntry;
    }

    protected override Actor ResearchAt() {
        return target;
    }

    protected bool CanComplete() {
        return true;
    }

    public override float GetHeuristic(CommandCharacterFacet forExecutor) {
        // Calling MaybeIssueDepositCommand here also refreshes the child as a side effect.
        DepositItemsCommand depositCommand = MaybeIssueDepositCommand();
        if (depositCommand != null) {
            return 10000f + base.GetHeuristic(forExecutor);
        }

        // With deposits pending the score is 10000 plus the base heuristic; otherwise it is 1000
        // plus timeOfBirth minus startOfPlay, e.g. a command born 50 after start of play scores
        // 1050.
        return 1000f + (float)(timeOfBirth - Manager<TimeManager>.Instance.startOfPlay);
    }

    /// <summary>
    /// Keeps the deposit child in step with the prop. The missing count is buildItemCount minus
    /// matching items already in the prop inventory; e.g. 10 required with 4 present gives 6. An
    /// existing child with a different filter or fewer than 6 remaining is cancelled. If nothing is
    /// missing, building has started, or the prop has no inventory, any child is cancelled. Props
    /// with no buildItemFilter leave the field untouched.
    /// </summary>
    public DepositItemsCommand MaybeIssueDepositCommand() {
        if (target.type.buildItemFilter != null) {
            if (target.inventory != null) {
                if (!target.buildStarted) {
                    int count = target.type.buildItemCount - target.inventory.CountByFilter(target.type.buildItemFilter);
                    if (count > 0) {
                        if (depositCommand != null) {
                            if (depositCommand.GetFilter() != target.type.buildItemFilter) {
                                depositCommand.Cancel();
                            } else if (depositCommand.GetRemaining() < count) {
                                depositCommand.Cancel();
                            }
                        }

                        // A cancelled child is replaced here only if cancelling has already nulled
                        // the field through ClearDepositCommand.
                        if (depositCommand == null) {
                            depositCommand = new DepositItemsCommand(faction, target, target.type.buildItemFilter, count, count, true);
                            // Hooking onDestroy lets the field clear itself whenever the child
                            // ends, not only when cancelled here.
                            depositCommand.onDestroy += ClearDepositCommand;
                        }
                        // The child takes this command's prioritized flag on every refresh.
                        depositCommand.SetPrioritized(prioritized);
                    } else if (depositCommand != null) {
                        depositCommand.Cancel();
                    }
                } else if (depositCommand != null) {
                    depositCommand.Cancel();
                }
            } else if (depositCommand != null) {
                depositCommand.Cancel();
            }
        }
        // Returns the current child, or null when no deposit is needed or the child has been
        // cleared.
        return depositCommand;
    }

    public override bool Valid() {
        if (!base.Valid()) {
            return false;
        }

        if (target == null) {
            return false;
        }
        if (target.destroyed) {
            return false;
        }

        // IsComplete is virtual, so a subclass may redefine when the build counts as finished.
        if (IsComplete()) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks, in order: base rules, reachability, an equipped Primary item that is an
    /// InstancedItem with a Damage stat, and, for player-faction builds that need items, whether
    /// this executor could run the deposit child; each failure records its own blocked code for
    /// this executor.
    /// </summary>
    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        if (!target.CanPathTo(forExecutor.actor)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        InstancedItem weaponItem = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        if (weaponItem == null) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }

        if (!weaponItem.HasStat("Damage")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }

        if (Manager<FactionManager>.Instance.IsPlayerFaction(faction) && target.type.buildItemFilter != null) {
            DepositItemsCommand depositCommand = MaybeIssueDepositCommand();
            if (depositCommand != null && !depositCommand.CanExecute(forExecutor, castingContext, this, micro)) {
                // Copies the child's blocked code and reason, so the reported cause is the deposit
                // rather than the build.
                CommandBlockedRecord record = depositCommand.GetBlockedRecord(forExecutor);
                BlockedFor(forExecutor, record.code, record.reason);
                return false;
            }
        }

        return true;
    }

    public virtual bool IsComplete() {
        return target.buildComplete;
    }

    /// <summary>
    /// Each tick either completes the command, keeps the current verb, or picks the next step in
    /// priority order: dismantle a replaced prop, cut foliage, gather a terrain gatherable, deposit
    /// items, walk within 0.25 of the prop, and finally construct.
    /// </summary>
    public override void Tick(float dt) {
        base.Tick(dt);

        // The cast requires the executor's actor to be a Character; it is used only for pathing
        // distances below.
        Character character = (Character)executor.actor;

        if (target == null || target.destroyed) {
            Complete();
            return;
        }

        if (IsComplete()) {
            Complete();
            return;
        }

        // Finished or interrupted verbs are dropped so a new step is chosen below; a failed
        // GotoVerb blocks with a path failure, while any other failed verb is dropped and the step
        // chosen again.
        if (bodyVerb != null) {
            if (bodyVerb.complete) {
                bodyVerb = null;
            } else if (bodyVerb.interrupted) {
                bodyVerb = null;
            } else if (bodyVerb.failed) {
                if (bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                } else {
                    bodyVerb = null;
                }
            }
        }

        if (bodyVerb == null) {
            // A placed, started or completed prop that the target replaces is dismantled first,
            // through the child command it issues.
            PropActor replaces = target.FirstReplaces(PropState.PlacedStartedOrCompleted);
            if (replaces != null) {
                if (!AttemptExecuteChild(replaces.IssueDismantleCommand())) {
                    Blocked();
                    return;
                }
            } else {
                // For player-faction props, the shared cut or gather command of the foliage or
                // gatherable is reused and a null one blocks; for other factions a private command
                // is created for this executor.
                if (target.type.removeFoliage) {
                    Foliage foliage = Manager<FoliageManager>.Instance.FoliageAt(target.tilePos);
                    if (foliage != null) {
                        if (Manager<FactionManager>.Instance.IsPlayerFaction(target.faction)) {
                            Command command = foliage.GetOrIssueCutCommand();
                            if (command != null) {
                                if (!AttemptExecuteChild(command)) {
                                    Blocked();
                                    return;
                                }
                            } else {
                                Blocked();
                                return;
                            }
                        } else {
                            if (!AttemptExecuteChild(new CutFoliageCommand(executor.actor, foliage))) {
                                Blocked();
                            }
                        }
                    } else {
                        TerrainGatherableActor gatherable = Manager<TerrainManager>.Instance.GatherableAt(target.tilePos);
                        if (gatherable != null) {
                            if (Manager<FactionManager>.Instance.IsPlayerFaction(target.faction)) {
                                Command command = gatherable.GetOrIssueGatherCommand();
                                if (command != null) {
                                    if (!AttemptExecuteChild(command)) {
                                        Blocked();
                                        return;
                                    }
                                } else {
                                    Blocked();
                                    return;
                                }
                            } else {
                                // The gather command type comes from the gatherable's type and is
                                // built by reflection with (actor, gatherable) arguments, so that
                                // type needs a matching constructor.
                                if (!AttemptExecuteChild((GatherGatherableCommand)System.Activator.CreateInstance(gatherable.type.gatherCommandType, executor.actor, gatherable))) {
                                    Blocked();
                                }
                            }
                        } else {
                            // Before construction starts, items must be delivered; only when no
                            // deposit is pending does the character walk over and construct.
                            if (!target.buildStarted) {
                                DepositItemsCommand depositCommand = MaybeIssueDepositCommand();
                                if (depositCommand != null) {
                                    if (!AttemptExecuteChild(depositCommand)) {
                                        CommandBlockedRecord record = depositCommand.GetBlockedRecord(executor);
                                        Blocked(record.code, record.reason);
                                        return;
                                    }
                                } else {
                                    // Within 0.25 of the pathing target the character constructs;
                                    // farther away it first walks there with a GotoVerb.
                                    if (target.GetPathingTargetDistance(character) > 0.25f) {
                                        AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f));
                                        return;
                                    }

                                    AttemptTransitionToVerb(new ConstructVerb(target, RelevantSkill()));
                                }
                            } else {
                                if (target.GetPathingTargetDistance(character) > 0.25f) {
                                    AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f));
                                    return;
                                }

                                AttemptTransitionToVerb(new ConstructVerb(target, RelevantSkill()));
                            }
                        }
                    }
                } else {
                    // Same deposit, walk and construct sequence as above, for props that do not
                    // remove foliage.
                    if (!target.buildStarted) {
                        DepositItemsCommand depositCommand = MaybeIssueDepositCommand();
                        if (depositCommand != null) {
                            if (!AttemptExecuteChild(depositCommand)) {
                                CommandBlockedRecord record = depositCommand.GetBlockedRecord(executor);
                                Blocked(record.code, record.reason);
                                return;
                            }
                        } else {
                            if (target.GetPathingTargetDistance(character) > 0.25f) {
                                AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f));
                                return;
                            }

                            AttemptTransitionToVerb(new ConstructVerb(target, RelevantSkill()));
                        }
                    } else {
                        if (target.GetPathingTargetDistance(character) > 0.25f) {
                            AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building", 0.25f));
                            return;
                        }

                        AttemptTransitionToVerb(new ConstructVerb(target, RelevantSkill()));
                    }
                }
            }
        }
    }
}

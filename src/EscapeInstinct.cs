/*
 * Lets prisoners try to escape and gives the player commands to stop them. A script condition can
 * force an attempt; otherwise Tick rolls for one every half to one and a half days, with a chance
 * that falls as obedience rises, and also schedules intimidation and moves prisoners who are not
 * in a cell. Score turns a pending attempt into activation, Execute sends the character toward the
 * map edge with a GotoCommand, and once that command has a path it announces the attempt and opens
 * a capture command. AttemptComplete reports the outcome when the GotoCommand ends.
 */
using UnityEngine;

public class TryEscapeOctScriptCondition : OctScriptCondition
{
    public TryEscapeOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer) { }
    /// <summary>
    /// Scoring has a side effect: the first player-faction character with a pawn whose title type
    /// is Prisoner or lower and who has an EscapeInstinct is made to attempt escape, and 1 is
    /// returned; with no such character, or no player faction, the result is 0.
    /// </summary>
    public override float Score(OctScriptContext context)
    {
        if (Manager<FactionManager>.Instance.playerFaction != null)
        {
            foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters)
            {
                if (character.pawn != null)
                {
                    if (character.pawn.title.type <= PawnTitleType.Prisoner)
                    {
                        EscapeInstinct instinct;
                        if ((instinct = character.instincts.GetInstinctOfType<EscapeInstinct>()) != null)
                        {
                            instinct.AttemptEscape();
                            return 1;
                        }
                    }
                }
            }
        }
        return 0;
    }
}

public class EscapeInstinct : Instinct
{
    /// <summary>
    /// Game time of the next random escape roll in Tick.
    /// </summary>
    private TimeStamp nextEscapeAttempt;
    private bool wantsEscape;
    public Notification escapeNotification;
    public TimeStamp nextIntimidationAttempt;
    public TimeStamp nextTransportCheck;
    /// <summary>
    /// The attempt in progress, set only when AttemptCommand accepted it and cleared in
    /// AttemptComplete.
    /// </summary>
    public GotoCommand escapeCommand;
    /// <summary>
    /// Player-faction commands targeting this prisoner; each is created at most once and nulled by
    /// its onDestroy handler, so it can be issued again after it ends.
    /// </summary>
    public ImprisonCharacterCommand imprisonCommand;
    public CaptureCharacterCommand captureCommand;
    public IntimidateCharacterCommand intimidationCommand;
    public void IntimidationAttempted()
    {
        // Pushes the next intimidation check 120 to 360 seconds ahead.
        nextIntimidationAttempt = Manager<TimeManager>.Instance.seconds + 240 * (0.5f + UnityEngine.Random.value);
    }
    public bool IsEscaping()
    {
        return escapeCommand != null;
    }
    public void CancelEscape()
    {
        if (escapeCommand != null)
        {
            escapeCommand.Cancel();
        }
    }
    private void IssueImprisonCommand()
    {
        if (imprisonCommand == null)
        {
            imprisonCommand = new(Manager<FactionManager>.Instance.playerFaction, instincts.character);
            imprisonCommand.onDestroy += ClearImprisonCommand;
        }
    }
    private void ClearImprisonCommand(Command command)
    {
        imprisonCommand = null;
    }
    private void IssueCaptureCommand()
    {
        if (captureCommand == null)
        {
            captureCommand = new(Manager<FactionManager>.Instance.playerFaction, instincts.character);
            captureCommand.onDestroy += ClearCaptureCommand;
        }
    }
    private void ClearCaptureCommand(Command command)
    {
        captureCommand = null;
    }
    private void IssueIntimidationCommand()
    {
        if (intimidationCommand == null)
        {
            intimidationCommand = new(Manager<FactionManager>.Instance.playerFaction, instincts.character, this);
            intimidationCommand.onDestroy += ClearIntimidationCommand;
        }
    }
    private void ClearIntimidationCommand(Command command)
    {
        intimidationCommand = null;
    }
    public EscapeInstinct()
    {
        // The first random escape roll falls 0.5 to 1.5 days after creation.
        nextEscapeAttempt = Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value);
        IntimidationAttempted();
    }
    public EscapeInstinct(OctSaveInitializer initializer) : base(initializer) { }

    public override void Destroy()
    {
        if (escapeNotification != null)
        {
            escapeNotification.Destroy();
            escapeNotification = null;
        }
        if (imprisonCommand != null)
        {
            imprisonCommand.Cancel();
        }
        if (intimidationCommand != null)
        {
            intimidationCommand.Cancel();
        }
        if (captureCommand != null)
        {
            captureCommand.Cancel();
        }
        base.Destroy();
    }

    public void AttemptEscape()
    {
        wantsEscape = true;
    }
    /// <summary>
    /// Hooked to the escape GotoCommand's onDestroy. The null guards cover an instinct already torn
    /// down, and no toasts are queued while the game is resetting. A completed command means the
    /// character got away: the pawn leaves its place and is transferred as Escaped. An incomplete
    /// one is reported as thwarted, with a faction celebration, only if the attempt had been
    /// announced; in every case the notification is removed.
    /// </summary>
    public void AttemptComplete(Command command)
    {
        escapeCommand = null;
        if (instincts == null)
        {
            return;
        }
        if (instincts.character == null)
        {
            return;
        }
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Reseting)
        {
            if (command.complete)
            {
                Manager<ToastManager>.Instance.QueueToast(instincts.character.GetName() + " escaped!", ToastStinger.Negative, 1f, null);
                Pawn pawn = instincts.character.pawn;
                instincts.character.pawn.place.RemoveFromPlace(instincts.character.pawn);
                pawn.Transfer(PawnTransferReason.Escaped);
            }
            else if (escapeNotification != null)
            {
                Manager<ToastManager>.Instance.QueueToast(instincts.character.GetName() + "'s escape thwarted!", ToastStinger.Positive, 0f, null);
                instincts.character.faction.Celebrate();
            }
        }
        if (escapeNotification != null)
        {
            escapeNotification.Destroy();
            escapeNotification = null;
        }
    }
    public override float Score()
    {
        // A pending request or a running command keeps the instinct active.
        if (wantsEscape || command != null)
        {
            return 1;
        }
        return 0;
    }
    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (Manager<TimeManager>.Instance.seconds > nextIntimidationAttempt)
        {
            // Intimidation is requested only when obedience is under 0.75, but the timer restarts
            // either way.
            if (instincts.character.pawn.obedience.GetValue(true) < 0.75f)
            {
                IssueIntimidationCommand();
            }
            IntimidationAttempted();
        }
        // Only prisoners with no capture under way are moved; in the other case a pending imprison
        // command is cancelled.
        if (captureCommand == null && instincts.character.pawn.title.type == PawnTitleType.Prisoner)
        {
            if (imprisonCommand == null && (nextTransportCheck.IsZero() || Manager<TimeManager>.Instance.seconds > nextTransportCheck))
            {
                RoomActor room = Manager<RoomManager>.Instance.GetRoomAt(instincts.character.tilePos);
                // A prisoner already in a cell room stays put. Otherwise the nearest indoor cell
                // wins, scored by inverse distance so a room 5 tiles away (0.2) beats one 10 away
                // (0.1); with no cell at all, the prisoner is moved only if a home zone exists and
                // they stand outside it.
                if (room == null || !room.cell)
                {
                    room = Manager<RoomManager>.Instance.HighestScoringRoom(delegate (RoomActor potRoom)
                    {
                        if (potRoom.indoors && potRoom.cell)
                        {
                            return 1 / (potRoom.pos - instincts.character.pos).magnitude;
                        }
                        return 0;
                    });
                    if (room != null)
                    {
                        IssueImprisonCommand();
                    }
                    else if (Manager<ZoneManager>.Instance.home.tiles.Count > 0)
                    {
                        if (!Manager<ZoneManager>.Instance.home.tiles.Contains(instincts.character.tilePos))
                        {
                            IssueImprisonCommand();
                        }
                    }
                }
                // Transport is rechecked every 30 to 90 seconds.
                nextTransportCheck = Manager<TimeManager>.Instance.seconds + 60 * (0.5f + UnityEngine.Random.value);
            }
        }
        else
        {
            if (imprisonCommand != null)
            {
                imprisonCommand.Cancel();
            }
        }

        if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Esteem"))
        {
            if (Manager<TimeManager>.Instance.seconds > nextEscapeAttempt)
            {
                // The escape roll succeeds when Random.value is at least sqrt(obedience + 0.75):
                // obedience 0 gives a threshold of about 0.866, roughly a 13% chance, and from
                // obedience 0.25 the threshold reaches 1. A failed roll reschedules; a success
                // leaves the time for Execute to reset.
                if (UnityEngine.Random.value >= Mathf.Sqrt(instincts.character.pawn.obedience.GetValue(true) + 0.75f))
                {
                    wantsEscape = true;
                }
                else
                {
                    wantsEscape = false;
                    nextEscapeAttempt = Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value);
                }
            }
        }
    }
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);

        // The commands are listed with no issue callback and enabled only while they exist, so the
        // player can act on them but not create them here.
        visitor.VisitSharedCommandProperty("Capture", default, captureCommand, captureCommand != null);
        visitor.VisitSharedCommandProperty("Imprison", default, imprisonCommand, imprisonCommand != null);
        visitor.VisitSharedCommandProperty("Intimidate", default, intimidationCommand, intimidationCommand != null);
    }
    public override void Execute()
    {
        base.Execute();
        if (command == null)
        {
            // Picks a point on the border of the square from -127 to 127: both coordinates are
            // random (the integer Random.Range excludes its upper bound, hence the +1) and the
            // larger one in magnitude is pushed to ±127, so (40, -90) becomes (40, -127).
            TilePos escapePoint = new(UnityEngine.Random.Range(-127, 127 + 1), 0, UnityEngine.Random.Range(-127, 127 + 1));
            if (Mathf.Abs(escapePoint.x) >= Mathf.Abs(escapePoint.z))
            {
                escapePoint.x = Mathf.RoundToInt(Mathf.Sign(escapePoint.x) * 127);
            }
            else
            {
                escapePoint.z = Mathf.RoundToInt(Mathf.Sign(escapePoint.z) * 127);
            }
            // The point is snapped to the closest navigable spot; if none is found no command is
            // issued, but the attempt is still used up below.
            if (Manager<PathingManager>.Instance.ClosestNavSpot(null, escapePoint, ref escapePoint, BlockingQuery.Pathing, true, false, null, 100))
            {
                GotoCommand escape = new(instincts.character, null, escapePoint, true, "Melee", 0.25f);
                escape.SetPriority(-30f);
                if (AttemptCommand(escape))
                {
                    // AttemptComplete is attached only after AttemptCommand accepts the command.
                    escape.onDestroy += AttemptComplete;
                    escapeCommand = escape;
                }
            }
            // wantsEscape is cleared and the next roll set 0.5 to 1.5 days ahead whether or not
            // the command started.
            wantsEscape = false;
            nextEscapeAttempt = Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value);
        }
        else if (escapeNotification == null && (command.bodyVerb as GotoVerb != null && !(command.bodyVerb as GotoVerb).needPath) && command.executor.character.pather.hasPath)
        {
            // The attempt is announced once, when the running goto verb no longer needs a path and
            // the pather has one; the capture command opens at the same moment.
            Manager<ToastManager>.Instance.QueueToast(instincts.character.GetName() + " is attempting to escape!", ToastStinger.Negative, 1f, null);
            escapeNotification = new DismissPopupNotification(instincts.character.GetName() + " is attempting to escape!", "Enlist your guards and capture them if you can!", instincts.character, 0);
            IssueCaptureCommand();
        }
    }
    public override NeedDeltaReason ComfortState()
    {
        return new("Escaping", -30f);
    }
}

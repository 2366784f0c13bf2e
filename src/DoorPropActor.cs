/*
 * Runs a door in a wall slot as a timed state machine. OpenIn or OpenOut starts a half-second
 * swing, then the door stays fully open for at least one second, and it closes with another
 * half-second swing back to Closed. SetState runs ExitState, stores the new state, then runs
 * EnterState. EnterState resets stateTimer, sets blocked, plays the state's animation and adds or
 * removes the door from the prop manager's priority tickers. Tick counts the timer down and moves
 * to the next state. IsBlocking reads blocked for movement and line of sight. A barricade holder
 * bought from the door's inventory allows a barricade, which stops the door opening, forces it
 * shut and reduces damage. At most one barricade command exists at a time.
 */
using UnityEngine;

public class DoorPropActor : WallPropActor
{
    public override bool SnapToSurface
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Null when the actor's type is not a DoorPropType, so the barricade methods that read it need
    /// a door type.
    /// </summary>
    public DoorPropType doorType
    {
        get
        {
            return this.type as DoorPropType;
        }
    }

    /// <summary>
    /// Created in Placed. Loaded only hands it the type's animation set again, so the facet must
    /// already exist when Loaded runs.
    /// </summary>
    public AnimationFacet animations { get; private set; }

    public DoorPropActor.State state { get; protected set; }
    /// <summary>
    /// ExitState gets the incoming state while this.state still holds the old one. EnterState reads
    /// the new this.state and gets the old one as an argument, which it needs to decide whether
    /// priority ticking changes. Setting the current state again re-enters it, resetting the timer
    /// and replaying the animation; Barricade does this when the door is already Closed.
    /// </summary>
    protected void SetState(DoorPropActor.State state)
    {
        DoorPropActor.State prevState = this.state;
        this.ExitState(state);
        this.state = state;
        this.EnterState(prevState);
    }

    /// <summary>
    /// One slot shared by the four kinds of barricade command. Each typed getter below casts it, so
    /// at most one of them is non-null.
    /// </summary>
    public Command barricadeCommand { get; private set; }

    public AddBarricadeHolderCommand addBarricadeHolderCommand
    {
        get
        {
            return this.barricadeCommand as AddBarricadeHolderCommand;
        }
    }

    public RemoveBarricadeHolderCommand removeBarricadeHolderCommand
    {
        get
        {
            return this.barricadeCommand as RemoveBarricadeHolderCommand;
        }
    }

    public AddBarricadeCommand addBarricadeCommand
    {
        get
        {
            return this.barricadeCommand as AddBarricadeCommand;
        }
    }

    public RemoveBarricadeCommand removeBarricadeCommand
    {
        get
        {
            return this.barricadeCommand as RemoveBarricadeCommand;
        }
    }

    /// <summary>
    /// Ignores which command was destroyed and always empties the slot. Every Issue method
    /// registers it on its command's onDestroy.
    /// </summary>
    protected void ClearBarricadeCommand(Command command)
    {
        this.barricadeCommand = null;
    }

    /// <summary>
    /// Returns the pending command when it is already this kind, so repeated requests share one
    /// command. Otherwise it cancels the other kind and creates a new command only if the slot has
    /// become empty.
    /// </summary>
    public Command IssueAddBarricadeHolderCommand()
    {
        if (this.barricadeCommand is AddBarricadeHolderCommand)
        {
            return this.barricadeCommand;
        }
        if (this.barricadeCommand != null)
        {
            // The null recheck below depends on this Cancel leading to ClearBarricadeCommand. If
            // the slot is still set afterwards, the old command of the other kind is returned
            // unchanged.
            this.barricadeCommand.Cancel();
        }
        if (this.barricadeCommand == null)
        {
            this.barricadeCommand = new AddBarricadeHolderCommand(this.faction, this);
            this.barricadeCommand.onDestroy += this.ClearBarricadeCommand;
        }
        return this.barricadeCommand;
    }

    /// <summary>
    /// Same pattern as IssueAddBarricadeHolderCommand, for removing the holder.
    /// </summary>
    public Command IssueRemoveBarricadeHolderCommand()
    {
        if (this.barricadeCommand is RemoveBarricadeHolderCommand)
        {
            return this.barricadeCommand;
        }
        if (this.barricadeCommand != null)
        {
            this.barricadeCommand.Cancel();
        }
        if (this.barricadeCommand == null)
        {
            this.barricadeCommand = new RemoveBarricadeHolderCommand(this.faction, this);
            this.barricadeCommand.onDestroy += this.ClearBarricadeCommand;
        }
        return this.barricadeCommand;
    }

    /// <summary>
    /// Same pattern as IssueAddBarricadeHolderCommand, for adding the barricade itself.
    /// </summary>
    public Command IssueAddBarricadeCommand()
    {
        if (this.barricadeCommand is AddBarricadeCommand)
        {
            return this.barricadeCommand;
        }
        if (this.barricadeCommand != null)
        {
            this.barricadeCommand.Cancel();
        }
        if (this.barricadeCommand == null)
        {
            this.barricadeCommand = new AddBarricadeCommand(this.faction, this);
            this.barricadeCommand.onDestroy += this.ClearBarricadeCommand;
        }
        return this.barricadeCommand;
    }

    /// <summary>
    /// Same pattern as IssueAddBarricadeHolderCommand, for removing the barricade.
    /// </summary>
    public Command IssueRemoveBarricadeCommand()
    {
        if (this.barricadeCommand is RemoveBarricadeCommand)
        {
            return this.barricadeCommand;
        }
        if (this.barricadeCommand != null)
        {
            this.barricadeCommand.Cancel();
        }
        if (this.barricadeCommand == null)
        {
            this.barricadeCommand = new RemoveBarricadeCommand(this.faction, this);
            this.barricadeCommand.onDestroy += this.ClearBarricadeCommand;
        }
        return this.barricadeCommand;
    }

    /// <summary>
    /// Accents attached to the door. Barricade only sets barricade while a holder exists, and
    /// RemoveBarricadeHolder removes the barricade before the holder.
    /// </summary>
    public PropAccentActor barricadeHolder { get; private set; }
    public PropAccentActor barricade { get; private set; }

    /// <summary>
    /// Seconds left in the current phase: 0.5 for swings and 1 for the open hold, as set by
    /// EnterState and reset to 1 while someone stands in the doorway.
    /// </summary>
    public float stateTimer { get; private set; }

    /// <summary>
    /// Starts true to match the default Closed state. It is false only once the door reaches
    /// OpenedIn or OpenedOut, and it turns true again on the first closing tick.
    /// </summary>
    public bool blocked { get; private set; } = true;

    public DoorPropActor(PropType type, int prefab, Vector3 pos, int yaw, Faction faction) : base(type, prefab, pos, yaw, faction)
    {
    }

    public DoorPropActor(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Loaded()
    {
        base.Loaded();
        this.animations.SetAnimations(this.type.animations);
    }

    /// <summary>
    /// The state is not set here, so it keeps the enum default Closed. Because Closed does not want
    /// priority ticking, no ticker is added on placement.
    /// </summary>
    protected override void Placed()
    {
        base.Placed();
        this.audio = new AudioFacet(this);
        this.animations = new AnimationFacet(this, this.type.animations);
        this.animations.PlayAnimation("Armature|Closed", 1);
    }

    /// <summary>
    /// Only the barricade is removed; the holder accent stays.
    /// </summary>
    protected override void Broken(Actor by)
    {
        base.Broken(by);
        this.Debarricade();
    }

    /// <summary>
    /// Before building has started, every query goes to the wall base.
    /// </summary>
    public override BlockingResult IsBlocking(Actor actor, BlockingQuery query, TilePos from, TilePos delta)
    {
        if (this.buildStarted)
        {
            if (query == BlockingQuery.Movement)
            {
                // y is zeroed so that only the horizontal part of the step counts. Any step whose
                // horizontal magnitude exceeds 1 is refused whatever the door's state.
                TilePos d = delta;
                d.y = 0;
                if (d.magnitude > 1)
                {
                    return new BlockingResult(true, this);
                }

                // A character whose GetCell is non-null can never move through the door, even when
                // it is open.
                Character character = actor as Character;
                if (character != null && character.GetCell() != null)
                {
                    return new BlockingResult(true, this);
                }

                // Movement passes only while blocked is false, which is only after the opening
                // swing has finished and before the closing swing starts.
                if (this.blocked)
                {
                    return new BlockingResult(true, this);
                }

                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.Pathing)
            {
                return new BlockingResult(true, this);
            }
            else if (query == BlockingQuery.LineOfSight)
            {
                // A short wall falls through to the base for line of sight. Otherwise
                // testingLineOfSight forces a block, and a fully open door does not block.
                if (!this.IsShortWall())
                {
                    if (this.testingLineOfSight)
                    {
                        return new BlockingResult(true, this);
                    }

                    if (this.blocked)
                    {
                        return new BlockingResult(true, this);
                    }

                    return BlockingResult.Clear;
                }
            }
            else if (query == BlockingQuery.Items)
            {
                return BlockingResult.Clear;
            }
            else if (query == BlockingQuery.Nearby)
            {
                return BlockingResult.Clear;
            }
        }

        return base.IsBlocking(actor, query, from, delta);
    }

    /// <summary>
    /// Ignored while barricaded. There is no state check, so calling it while open or closing
    /// restarts the half-second opening swing. Each accepted open calls RollDecay with 0.025.
    /// </summary>
    public void OpenIn()
    {
        if (this.barricade == null)
        {
            this.SetState(DoorPropActor.State.OpenIn);
            this.RollDecay(0.025f);
        }
    }

    public void OpenOut()
    {
        if (this.barricade == null)
        {
            this.SetState(DoorPropActor.State.OpenOut);
            this.RollDecay(0.025f);
        }
    }

    /// <summary>
    /// Acts only from the two fully open states. During a swing or when Closed it does nothing.
    /// </summary>
    public void Close()
    {
        if (this.state == DoorPropActor.State.OpenedIn)
        {
            this.SetState(DoorPropActor.State.CloseIn);
        }
        else if (this.state == DoorPropActor.State.OpenedOut)
        {
            this.SetState(DoorPropActor.State.CloseOut);
        }
    }

    /// <summary>
    /// Offers Close only when fully open and Open only when Closed, so nothing is offered
    /// mid-swing. Open always swings inward, and OpenIn itself refuses a barricaded door.
    /// </summary>
    public override void VisitThirdPersonInteractions(Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
    {
        base.VisitThirdPersonInteractions(forCharacter, visitor);

        if (this.buildStarted)
        {
            if (this.state == DoorPropActor.State.OpenedIn)
            {
                visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Close", Close, 50f, true));
            }
            else if (this.state == DoorPropActor.State.OpenedOut)
            {
                visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Close", Close, 50f, true));
            }
            else if (this.state == State.Closed)
            {
                visitor(new GenericThirdPersonInteraction(ThirdPersonInteractionType.Interact, this, "Open", OpenIn, 100f, true));
            }
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        // The neighbouring tile watched for occupants. It is the tile at z-1, or the tile at x-1
        // when iyaw is above 0. For example, a door at (5,0,5) watches (5,0,4), or (4,0,5) when
        // rotated.
        TilePos otherSide = this.tilePos + new TilePos(0, 0, -1);
        if (this.rot.iyaw > 0)
        {
            otherSide = this.tilePos + new TilePos(-1, 0, 0);
        }

        switch (this.state)
        {
            case DoorPropActor.State.OpenIn:
                this.stateTimer -= dt;
                if (this.stateTimer <= 0)
                {
                    this.SetState(DoorPropActor.State.OpenedIn);
                }
                break;

            // The door is kept open while any character whose GetCell is null stands on the door
            // tile or the other side. Each time the timer runs out with someone there, it grants
            // one more second; when nobody is there, it starts closing.
            case DoorPropActor.State.OpenedIn:
                this.stateTimer -= dt;
                this.blocked = false;
                if (this.stateTimer <= 0)
                {
                    if (Manager<CharacterManager>.Instance.CharacterByPred(character =>
                    {
                        if (character.GetCell() != null)
                        {
                            return false;
                        }

                        if (character.tilePos == this.tilePos) { return true; }
                        if (character.tilePos == otherSide) { return true; }
                        return false;
                    }) != null)
                    {
                        this.stateTimer = 1;
                    }
                    else
                    {
                        this.SetState(DoorPropActor.State.CloseIn);
                    }
                }
                break;

            // blocked becomes true on the first closing tick, so movement is refused for the whole
            // closing swing.
            case DoorPropActor.State.CloseIn:
                this.stateTimer -= dt;
                this.blocked = true;
                if (this.stateTimer <= 0)
                {
                    this.SetState(DoorPropActor.State.Closed);
                }
                break;

            // Outward swing, mirroring OpenIn.
            case DoorPropActor.State.OpenOut:
                this.stateTimer -= dt;
                if (this.stateTimer <= 0)
                {
                    this.SetState(DoorPropActor.State.OpenedOut);
                }
                break;

            // Same occupancy hold as OpenedIn, closing outward afterwards.
            case DoorPropActor.State.OpenedOut:
                this.stateTimer -= dt;
                this.blocked = false;
                if (this.stateTimer <= 0)
                {
                    if (Manager<CharacterManager>.Instance.CharacterByPred(character =>
                    {
                        if (character.GetCell() != null)
                        {
                            return false;
                        }

                        if (character.tilePos == this.tilePos) { return true; }
                        if (character.tilePos == otherSide) { return true; }
                        return false;
                    }) != null)
                    {
                        this.stateTimer = 1;
                    }
                    else
                    {
                        this.SetState(DoorPropActor.State.CloseOut);
                    }
                }
                break;

            // Mirrors CloseIn, ending in Closed.
            case DoorPropActor.State.CloseOut:
                this.stateTimer -= dt;
                this.blocked = true;
                if (this.stateTimer <= 0)
                {
                    this.SetState(DoorPropActor.State.Closed);
                }
                break;
        }
    }

    /// <summary>
    /// Closed is the first member, so it is the default value of the state property.
    /// </summary>
    public enum State
    {
        Closed,
        OpenOut,
        OpenedOut,
        CloseOut,
        OpenIn,
        OpenedIn,
        CloseIn,
    }

    /// <summary>
    /// Empty hook. It runs before this.state changes and receives the next state.
    /// </summary>
    protected void ExitState(State nextState)
    {
    }

    /// <summary>
    /// True only for the four swing states; the three resting states return false.
    /// </summary>
    private static bool WantsPriorityTicking(State state)
    {
        switch (state)
        {
            case State.Closed:
            case State.OpenedOut:
            case State.OpenedIn:
                return false;
        }
        return true;
    }

    protected void EnterState(State prevState)
    {
        string anim = "";
        switch (this.state)
        {
            case DoorPropActor.State.Closed:
                this.blocked = true;
                anim = "Armature|Closed";
                break;

            case DoorPropActor.State.OpenIn:
                this.stateTimer = 0.5f;
                anim = "Armature|OpenIn";
                break;

            case DoorPropActor.State.OpenedIn:
                this.blocked = false;
                this.stateTimer = 1;
                anim = "Armature|OpenedIn";
                break;

            case DoorPropActor.State.CloseIn:
                this.stateTimer = 0.5f;
                anim = "Armature|CloseIn";
                break;

            case DoorPropActor.State.OpenOut:
                this.stateTimer = 0.5f;
                anim = "Armature|OpenOut";
                break;

            case DoorPropActor.State.OpenedOut:
                this.blocked = false;
                this.stateTimer = 1;
                anim = "Armature|OpenedOut";
                break;

            case DoorPropActor.State.CloseOut:
                this.stateTimer = 0.5f;
                anim = "Armature|CloseOut";
                break;
        }

        // The ticker is only added when moving from a resting state into a swing, and only removed
        // when moving from a swing back to rest, so each registration is paired with one removal.
        // For example, Closed to OpenIn adds, OpenIn to OpenedIn removes, OpenedIn to CloseIn
        // adds, and CloseIn to Closed removes.
        if (DoorPropActor.WantsPriorityTicking(this.state))
        {
            if (!DoorPropActor.WantsPriorityTicking(prevState))
            {
                Manager<PropManager>.Instance.AddPriorityTicker(this);
            }
        }
        else if (DoorPropActor.WantsPriorityTicking(prevState))
        {
            Manager<PropManager>.Instance.RemovePriorityTicker(this);
        }

        // State animations play with 2 as the second argument, while Placed starts the closed pose
        // with 1.
        this.animations.PlayAnimation(anim, 2);
    }

    /// <summary>
    /// Same as AddBarricadeHolder but consumes no items.
    /// </summary>
    public void DebugAddBarricadeHolder()
    {
        if (this.barricadeHolder == null)
        {
            this.barricadeHolder = new PropAccentActor(this.doorType.barricadeHolderAccent, this.pos, 1, this.rot);
            this.AddAccent(this.barricadeHolder);
        }
    }

    /// <summary>
    /// The holder is created only when ConsumeByFilter reports exactly barricadeItemCount items
    /// consumed from the door's inventory, and only when no holder exists yet.
    /// </summary>
    public void AddBarricadeHolder()
    {
        if (this.barricadeHolder == null && this.inventory.ConsumeByFilter(this.doorType.barricadeItemFilter, this.doorType.barricadeItemCount, null) == this.doorType.barricadeItemCount)
        {
            this.barricadeHolder = new PropAccentActor(this.doorType.barricadeHolderAccent, this.pos, 1, this.rot);
            this.AddAccent(this.barricadeHolder);
        }
    }

    /// <summary>
    /// The barricade goes first because it cannot exist without a holder.
    /// </summary>
    public void RemoveBarricadeHolder()
    {
        this.Debarricade();

        if (this.barricadeHolder != null)
        {
            this.barricadeHolder.Destroy();
            this.barricadeHolder = null;
        }
    }

    /// <summary>
    /// Forces Closed even mid-swing, which re-enters EnterState and sets blocked. It then plays the
    /// global DoorLocked sound and attaches the barricade accent. No items are consumed.
    /// </summary>
    public void Barricade()
    {
        if (this.barricadeHolder != null && this.barricade == null)
        {
            this.SetState(DoorPropActor.State.Closed);

            Manager<UIManager>.Instance.PlayAudio(Manager<AudioManager>.Instance.global.GetHandle("DoorLocked"), 1, 1);

            this.barricade = new PropAccentActor(this.doorType.barricadeAccent, this.pos, 1, this.rot);
            this.AddAccent(this.barricade);
        }
    }

    public void Debarricade()
    {
        if (this.barricade != null)
        {
            this.barricade.Destroy();
            this.barricade = null;
        }
    }

    /// <summary>
    /// A barricaded door scales damage to 0.25, except from a character of its own faction.
    /// Non-character causers also get 0.25. Without a barricade the scale is 1.
    /// </summary>
    public override float DamageScale(Actor causer)
    {
        if (this.barricade != null)
        {
            Character character = causer as Character;
            if (character != null && character.faction == this.faction)
            {
                return 1;
            }

            return 0.25f;
        }

        return 1;
    }
    
    /// <summary>
    /// For each command, the third argument is the pending command of that kind, or null when the
    /// slot holds another kind. The last argument mirrors the preconditions: add a lock only
    /// without a holder, remove it only with one, lock only with a holder and no barricade, and
    /// unlock only while barricaded.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        visitor.VisitSharedCommandProperty("Add Lock", IssueAddBarricadeHolderCommand, this.addBarricadeHolderCommand, this.barricadeHolder == null);
        visitor.VisitSharedCommandProperty("Remove Lock", IssueRemoveBarricadeHolderCommand, this.removeBarricadeHolderCommand, this.barricadeHolder != null);
        visitor.VisitSharedCommandProperty("Lock", IssueAddBarricadeCommand, this.addBarricadeCommand, this.barricadeHolder != null && this.barricade == null);
        visitor.VisitSharedCommandProperty("Unlock", IssueRemoveBarricadeCommand, this.removeBarricadeCommand, this.barricade != null);
    }

    /// <summary>
    /// Debug entries appear only when ManagerBehavior.IncludeDebug is set. Add Lock is always
    /// listed, and the method itself ignores an existing holder.
    /// </summary>
    public override void VisitContextFunctions(IContextFunctionVisitor visitor)
    {
        base.VisitContextFunctions(visitor);
        if (ManagerBehavior.IncludeDebug)
        {
            visitor.VisitContextFunction("Debug: Add Lock", DebugAddBarricadeHolder);
            if (this.barricadeHolder != null)
            {
                visitor.VisitContextFunction("Debug: Remove Lock", RemoveBarricadeHolder);
                visitor.VisitContextFunction("Debug: Lock", Barricade);
                if (this.barricade != null)
                {
                    visitor.VisitContextFunction("Debug: Unlock", Debarricade);
                }
            }
        }
    }
}

/*
 * Moves a prisoner into a holding spot by having the executor carry them. The command finishes
 * once the prisoner lies in a cell room or the carrier reaches the chosen tile. CanExecute checks
 * who reserves or carries the prisoner and picks that tile. It stores the tile in the casting
 * context under "target", and Assigned reads it back, so CanExecute must fill the same context
 * first. Tick then alternates a pick-up child command with walking to the tile. Unassigned drops
 * the prisoner if still carried.
 */
using System.Linq;

public class ImprisonCharacterCommand : Command
{
    public const int IMPRISON_COMMAND_BLOCKED_CARRIED = 5000;
    public const int IMPRISON_COMMAND_BLOCKED_REQUIRES_HOME = 5001;
    private Character targetCharacter;
    private TilePos target;

    public override string RelevantSkill() => "Melee";

    public ImprisonCharacterCommand(OctSaveInitializer initializer) : base(initializer) { }

    public ImprisonCharacterCommand(Actor owner, Character targetCharacter) : base(owner)
    {
        this.targetCharacter = targetCharacter;
    }

    public override string ToString() => targetCharacter == null ? "Capturing" : "Capturing " + targetCharacter.GetName();

    public override string GetBlockedReason(int code) => code == IMPRISON_COMMAND_BLOCKED_REQUIRES_HOME ? "Requires Home Area" : base.GetBlockedReason(code);

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        // A reservation held by this executor passes; any other reserver blocks.
        if ((object)this.targetCharacter.reservedBy != (object)forExecutor.actor && this.targetCharacter.reservedBy != null)
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + this.targetCharacter.reservedBy.GetName());
            return false;
        }
        // A prisoner on the ground must be reachable by path; one already carried by this executor
        // skips that check; one carried by anyone else blocks with code 5000.
        if (this.targetCharacter.attachedTo == null)
        {
            if (!this.targetCharacter.CanPathTo(forExecutor.actor))
            {
                this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
                return false;
            }
        }
        else if ((object)this.targetCharacter.attachedTo != (object)forExecutor.actor)
        {
            this.BlockedFor(forExecutor, 5000, "Carried by " + this.targetCharacter.attachedTo.GetName());
            return false;
        }
        // Only indoor cell rooms score, at 1 / distance, so nearer rooms win: a room 2 units away
        // scores 0.5 and beats one 4 units away at 0.25.
        RoomActor room1 = Manager<RoomManager>.Instance.HighestScoringRoom((RoomScorer)(room => room.indoors && room.cell ? 1f / (room.pos - this.targetCharacter.pos).magnitude : 0.0f));
        TilePos tilePos;
        if (room1 != null)
        {
            // Unity's integer Random.Range excludes the upper bound, so the index runs from 0 to
            // Count - 1.
            tilePos = room1.tileIndex.ElementAt<TilePos>(UnityEngine.Random.Range(0, room1.tileIndex.Count));
        }
        else
        {
            // With no cell room found, the home zone is the fallback; an empty home zone blocks
            // with code 5001.
            if (Manager<ZoneManager>.Instance.home.tiles.Count == 0)
            {
                this.BlockedFor(forExecutor, 5001);
                return false;
            }
            tilePos = Manager<ZoneManager>.Instance.home.tiles.ElementAt<TilePos>(UnityEngine.Random.Range(0, Manager<ZoneManager>.Instance.home.tiles.Count));
        }
        // Each call draws a fresh random tile, and the tile is kept only when a context is passed
        // in.
        if (castingContext != null)
            castingContext.SetValue("target", tilePos);
        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        if (!base.Assigned(castingContext))
            return false;
        this.target = castingContext.GetValue<TilePos>("target");
        return true;
    }

    /// <summary>
    /// Releases a prisoner still held when the command leaves this executor, so they are not left
    /// attached to it.
    /// </summary>
    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        if (fromExecutor.character.carrying.Contains(this.targetCharacter))
            fromExecutor.character.Drop(this.targetCharacter);
        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        Character character = (Character) this.executor.actor;
        // These cases end the command outright: the target is missing, destroyed, dead, off map or
        // no longer titled Prisoner.
        if (this.targetCharacter == null || this.targetCharacter.destroyed)
        {
            this.Cancel();
        }
        else if (this.targetCharacter.dead)
        {
            this.Cancel();
        }
        else if (this.targetCharacter.offMap)
        {
            this.Cancel();
        }
        else if (this.targetCharacter.pawn.title.type != PawnTitleType.Prisoner)
        {
            this.Cancel();
        }
        else if (this.targetCharacter.attachedTo != null && (object)this.targetCharacter.attachedTo != (object)this.executor.actor)
        {
            this.Blocked();
        }
        else
        {
            // Success is checked only while the prisoner is on the ground; once they are inside a
            // cell room the job is done.
            if (this.targetCharacter.attachedTo == null)
            {
                RoomActor roomAt = Manager<RoomManager>.Instance.GetRoomAt(this.targetCharacter.tilePos);
                if (roomAt != null && roomAt.cell)
                {
                    this.Complete();
                    return;
                }
            }
            // A completed or interrupted verb frees the slot for the next step, while a failed
            // walk blocks with a path failure and any other failure cancels.
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.interrupted)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.failed)
                {
                    if (this.bodyVerb is GotoVerb)
                        this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    else
                        this.Cancel();
                    return;
                }
            }
            if (this.bodyVerb != null)
                return;
            // If the prisoner is on the ground, the executor picks them up; if carried, it walks
            // until within 0.25 of the target horizontally, ignoring floor height, and then
            // completes.
            if (this.targetCharacter.attachedTo == null)
            {
                if (!this.AttemptExecuteChild((Command) new PickUpActorCommand((Actor) this.executor.character, (Actor) this.targetCharacter, "Melee")))
                    this.Blocked();
            }
            else if (OctoberMath.DiffIgnoreFloorHeight((UnityEngine.Vector3) this.target, this.executor.character.pos).magnitude > 0.25f)
                this.AttemptTransitionToVerb((Verb) new GotoVerb((IPathingTarget) null, (UnityEngine.Vector3) this.target, true, "Melee", 0.25f));
            else
                this.Complete();
        }
    }
}

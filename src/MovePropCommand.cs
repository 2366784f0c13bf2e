/// <summary>
/// Relocates a finished prop by crating it and then uncrating it at its newPlacement. CanExecute
/// needs a reachable target, a Primary equipped InstancedItem with a Damage stat, a completed build
/// (else code 5000) and no other reserver. Assigned reserves the prop with ReservationCancelled as
/// the callback, so losing the reservation blocks an assigned command. Tick cancels on a missing or
/// destroyed target, blocks while unbuilt, and clears any ended verb. It then runs CratePropCommand
/// when the prop is not crated, else UncratePropCommand. Destroy clears the newPlacement links in
/// both directions.
/// </summary>
public class MovePropCommand : Command
{
    public const int MOVE_COMMAND_BLOCKED_INCOMPLETE = 5000;
    private PropActor target;

    public override string RelevantSkill() => "Building";

    public MovePropCommand(Actor owner, PropActor target) : base(owner)
    {
        this.target = target;
    }

    public MovePropCommand(OctSaveInitializer initializer) : base(initializer) { }

    public override void VisitFuturePathTargets(
      CommandCharacterFacet forExecutor,
      System.Action<UnityEngine.Vector3> visitor)
    {
        if ((object) this.target.inCrate != (object) null || this.target.newPlacement == null)
            return;
        visitor((UnityEngine.Vector3) this.target.newPlacement.pos);
    }

    public override string ToString() => "Moving " + this.target.GetName();

    public override ResearchEntry ResearchEntry() => this.target.type.researchEntry;

    protected override Actor ResearchAt() => this.target;

    protected bool CanComplete() => true;

    public override bool Valid()
    {
        return base.Valid() && !((object) this.target == (object) null) && !this.target.destroyed && this.target.newPlacement != null;
    }

    protected override void Destroy()
    {
        if (this.target.newPlacement != null)
        {
            if (this.target.newPlacement.newPlacementFor != null)
                this.target.newPlacement.SetNewPlacementFor((PropActor)null);
            this.target.SetNewPlacement((PropActor)null);
        }
        base.Destroy();
    }

    private void ReservationCancelled(Actor actor)
    {
        if (this.executor == null)
            return;
        this.Blocked();
    }

    public override string GetBlockedReason(int code) => code == 5000 ? "Construction Incomplete" : base.GetBlockedReason(code);

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        if (!this.target.CanPathTo(forExecutor.actor))
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }
        if (!(forExecutor.character.inventory.GetEquipped("Primary") is InstancedItem equipped))
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }
        if (!equipped.HasStat("Damage"))
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }
        if (!this.target.buildComplete)
        {
            this.BlockedFor(forExecutor, 5000);
            return false;
        }
        if ((object) this.target.reservedBy != (object) null && (object) this.target.reservedBy != (object) forExecutor.character)
        {
            this.BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + this.target.reservedBy.GetName());
            return false;
        }
        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        return base.Assigned(castingContext) && this.executor.actor.TryReserve((Actor) this.target, new System.Action<Actor>(this.ReservationCancelled));
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        fromExecutor.actor.ReleaseIfReserved((Actor) this.target, new System.Action<Actor>(this.ReservationCancelled));
        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        Character character = (Character) this.executor.actor;
        if ((object) this.target == (object) null)
        {
            this.Cancel();
        }
        else if (this.target.destroyed)
        {
            this.Cancel();
        }
        else if (!this.target.buildComplete)
        {
            this.Blocked(5000);
        }
        else
        {
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.interrupted)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.failed)
                    this.bodyVerb = (Verb) null;
            }
            if (this.bodyVerb != null)
                return;
            if (this.target.inCrate == null)
            {
                if (!this.AttemptExecuteChild((Command) new CratePropCommand((Actor) this.executor.character, this.target, true)))
                    this.Blocked();
            }
            else if (!this.AttemptExecuteChild((Command) new UncratePropCommand((Actor) this.executor.character, this.target.newPlacement)))
                this.Blocked();
        }
    }
}

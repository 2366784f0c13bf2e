/*
 * Carries a corpse into an empty completed grave. CanExecute requires the corpse to lie in an
 * actor that is not reserved or carried by another character, and it picks a free grave that it
 * stores in the casting context under "Grave". Assigned reads that grave back as the target. Each
 * Tick re-checks the corpse and the grave, searches for another empty grave when the current one
 * is unusable, and runs a DepositItemCommand child that moves the corpse into the grave's
 * inventory. The command completes once the corpse sits in a grave's inventory.
 */
using UnityEngine;

public class BuryCorpseCommand : Command {
    public const int BURY_CORPSE_COMMAND_BLOCKED_NO_GRAVE = 5000;

    public CorpseItem corpse {
        get;
        private set;
    }
    public GravePropActor targetGrave {
        get;
        private set;
    }

    public override string RelevantSkill() {
        return "Nursing";
    }

    public BuryCorpseCommand(Actor owner, CorpseItem corpse) : base(owner) {
        this.corpse = corpse;
    }

    public BuryCorpseCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public override string ToString() {
        if(corpse != null) {
            return "Burying "+corpse.GetName();
        }
        return "Burying corpse";
    }

    public override string GetBlockedReason(int code) {
        if(code == BURY_CORPSE_COMMAND_BLOCKED_NO_GRAVE) {
            return "No Grave Available";
        }
        return base.GetBlockedReason(code);
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

        // A corpse that is not lying in an actor cannot be picked up and is reported as
        // unavailable.
        if(this.corpse.inActor == null) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNAVAILABLE);
            return false;
        }

        if(this.corpse.inActor.reservedBy != null && this.corpse.inActor.reservedBy != forExecutor.character) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by "+this.corpse.inActor.reservedBy.GetName());
            return false;
        }

        if(this.corpse.inActor.attachedTo != null && this.corpse.inActor.attachedTo != forExecutor.character) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_CARRIED, "Carried by "+this.corpse.inActor.attachedTo.GetName());
            return false;
        }

        GravePropActor castGrave = CastGrave();

        if(castGrave != null) {
            if(castingContext != null) {
                castingContext.SetValue("Grave", castGrave);
            }
        }
        else {
            BlockedFor(forExecutor, BURY_CORPSE_COMMAND_BLOCKED_NO_GRAVE);
            return false;
        }

        return true;
    }

    private GravePropActor CastGrave() {
        // Returns a completed grave whose corpse is null, or null when no prop matches.
        return Manager<PropManager>.Instance.PropByPred(prop => (prop is GravePropActor) && ((GravePropActor)prop).corpse == null, PropState.Completed) as GravePropActor;
    }

    protected override bool Assigned(OctScriptContext castingContext) {
        if(!base.Assigned(castingContext))
            return false;
        // Relies on CanExecute having stored a grave under this key in the same context.
        this.targetGrave = castingContext.GetValue<GravePropActor>("Grave");
        return true;
    }
    
    public override void Tick(float dt) {
        base.Tick(dt);

        if(this.corpse == null) {
            Cancel();
            return;
        }

        if(this.corpse.destroyed) {
            Cancel();
            return;
        }

        // Once the corpse is held in any inventory, a grave's inventory ends the command and any
        // other inventory blocks it.
        InventoryFacet inInv = this.corpse.inInventory;

        if(inInv != null) {
            if(inInv.actor is GravePropActor) {
                Complete();
                return;
            }
            else {
                Blocked();
                return;
            }
        }

        if(this.corpse.inActor == null) {
            Blocked();
            return;
        }

        // A grave that was destroyed, is no longer complete or already holds items is dropped, so
        // that a new one is searched for below.
        if(this.targetGrave != null) {
            if(this.targetGrave.destroyed)
                this.targetGrave = null;
            else if(!this.targetGrave.buildComplete)
                this.targetGrave = null;
            else if(this.targetGrave.inventory.items.Count > 0)
                this.targetGrave = null;
        }

        if(this.targetGrave == null) {
            this.targetGrave = CastGrave();
            if(this.targetGrave == null) {
                Blocked(BURY_CORPSE_COMMAND_BLOCKED_NO_GRAVE);
                return;
            }
        }

        // When no child can start the command blocks. When one starts, Buried is called on the
        // dead character's pawn with the executor's pawn.
        if(!AttemptExecuteChild(new DepositItemCommand(this.executor.character, this.targetGrave.inventory, this.corpse, RelevantSkill()))) {
            Blocked();
            return;
        }
        else {
            if(this.corpse.character.pawn != null) {
                this.corpse.character.pawn.Buried(this.executor.character.pawn);
            }
            return;
        }
    }
}

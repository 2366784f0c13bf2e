/*
 * Carries an item actor to a drop target. A child PickUpActorCommand gets the item into the
 * executor's hands, a GotoVerb moves to the storage prop or drop position, and a StoreItemVerb
 * puts the item down. Assigned reserves the item. Unassigned drops it if it is still carried and
 * releases the reservation, so the next executor starts fresh. Tick completes when the item is
 * gone or is already heading to or sitting at this target.
 */
using UnityEngine;

public class HaulItemCommand : Command
{
    /// <summary>
    /// Blocked codes specific to this class. Only the invalid-destination code gets its own text in
    /// GetBlockedReason.
    /// </summary>
    public const int HAUL_COMMAND_BLOCKED_CARRIED = 5000;
    public const int HAUL_COMMAND_BLOCKED_INVALID_DEST = 5001;

    private ItemActor targetItemActor;
    private ItemTargetPos dropTarget;
    private StoragePropFacet targetStorage;
    private string skill;

    public override string RelevantSkill()
    {
        return skill;
    }

    public HaulItemCommand(Actor owner, ItemActor targetItemActor, ItemTargetPos dropTarget, string skill) : base(owner)
    {
        this.targetItemActor = targetItemActor;
        this.dropTarget = dropTarget;
        this.skill = skill;
    }

    public HaulItemCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }
    
    public override string ToString()
    {
        if(targetItemActor != null)
        {
            return "Hauling " + targetItemActor.item.type.definition.GetName();
        }
        return "Hauling";
    }

    public override string GetBlockedReason(int code)
    {
        if(code == HAUL_COMMAND_BLOCKED_INVALID_DEST)
        {
            return "Invalid Destination";
        }
        return base.GetBlockedReason(code);
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext: castingContext, parent: parent, micro: micro))
        {
            return false;
        }

        // A reservation held by the executor itself is allowed, so a reassigned hauler is not
        // blocked by its own claim.
        if (targetItemActor.reservedBy != forExecutor.actor && targetItemActor.reservedBy != null)
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + targetItemActor.reservedBy.GetName());
            return false;
        }

        if (targetItemActor.attachedTo == null)
        {
            if (!targetItemActor.CanPathTo(forExecutor.actor))
            {
                BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
                return false;
            }
        }
        else if (targetItemActor.attachedTo != forExecutor.actor)
        {
            BlockedFor(forExecutor, HAUL_COMMAND_BLOCKED_CARRIED, "Carried by " + targetItemActor.attachedTo.GetName());
            return false;
        }

        // With a storage prop set, only its reachability is checked; otherwise the drop target
        // must not be none.
        if(targetStorage != null)
        {
            if(!targetStorage.actor.CanPathTo(forExecutor.actor))
            {
                BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE, targetStorage.prop.type.name + " Unreachable");
                return false;
            }
        }
        else if(dropTarget.IsNone())
        {
            BlockedFor(forExecutor, HAUL_COMMAND_BLOCKED_INVALID_DEST);
            return false;
        }

        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        if(!base.Assigned(castingContext))
        {
            return false;
        }


        // If the item cannot be reserved, assignment fails. The reservation uses
        // BlockToCancelReservation, the same callback Unassigned releases with.
        if(!executor.actor.TryReserve(targetItemActor, BlockToCancelReservation))
        {
            return false;
        }


        return true;
    }
    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        // A carried item is dropped before the reservation is released and before the base cleanup
        // runs.
        if(fromExecutor.character.carrying.Contains(targetItemActor))
        {
            fromExecutor.character.Drop(targetItemActor);
        }

        fromExecutor.actor.ReleaseIfReserved(targetItemActor, BlockToCancelReservation);

        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = (Character)executor.actor;

        if(targetItemActor == null || targetItemActor.destroyed)
        {
            Complete();
            return;
        }

        // For a target without a storage slot, the command is done once the item is already
        // dropping toward this exact target. For a slotted target, it is done once the item sits
        // in that slot.
        if(dropTarget.storageSlot.IsNone())
        {
            if(targetItemActor.storageState == ItemActor.StorageState.Dropping &&
                targetItemActor.dropTarget == dropTarget)
            {
                Complete();
                return;
            }
        }
        else if(targetItemActor.storageSlot == dropTarget.storageSlot)
        {
            Complete();
            return;
        }

        if(bodyVerb != null)
        {
            if(bodyVerb.complete)
            {
                if(bodyVerb is StoreItemVerb)
                {
                    Complete();
                    return;
                }
                // A completed verb that is not StoreItemVerb is cleared, so the next step is
                // picked below in this same tick.
                bodyVerb = null; // Should be a goto verb if not
            }
            else if (bodyVerb.interrupted)
            {
                bodyVerb = null;
            }
            else if(bodyVerb.failed)
            {
                if (bodyVerb is GotoVerb) { Blocked(COMMAND_BLOCKED_PATH_FAILED); return; }

                Blocked();
                return;
            }
        }

        if(bodyVerb == null)
        {
            if(executor.character.carrying.Contains(targetItemActor))
            {
                // For a storage prop, the check uses the prop's pathing distance. For any other
                // target, it uses the distance to the drop position ignoring floor height. Both
                // require a quarter tile and move with a 0.25 goto radius.
                if(dropTarget.storageSlot.storage is StoragePropFacet targetProp)
                {
                    if(targetProp.prop.GetPathingTargetDistance(ec) > OctoberMath.TILE_SIZE / 4)
                    {
                        AttemptTransitionToVerb(new GotoVerb(targetProp.prop, dropTarget.Pos(), true, skill, 0.25f));
                        return;
                    }
                } else if(OctoberMath.DiffIgnoreFloorHeight(dropTarget.Pos(), ec.pos).magnitude > OctoberMath.TILE_SIZE / 4)
                {
                    AttemptTransitionToVerb(new GotoVerb(null, dropTarget.Pos(), true, skill, 0.25f));
                    return;
                }
                // Reached only once the executor is in range, whichever distance rule applied.
                AttemptTransitionToVerb(new StoreItemVerb(targetItemActor, dropTarget));
            }
            else
            {
                // If the item is not carried yet, a child pick-up command fetches it; the command
                // blocks if that child cannot start.
                if(!AttemptExecuteChild(new PickUpActorCommand(executor.character, targetItemActor, skill)))
                {
                    Blocked();
                    return;
                }
            }
        }
    }
}

using UnityEngine;

// The action verb results in a pick up action by the actor.
public class PickUpActorVerb : Verb {
	private Actor target;
	private ItemActor intoStack;

	public PickUpActorVerb(Actor target, ItemActor intoStack = null) {
		this.target = target;
		this.intoStack = intoStack;
	}

	public PickUpActorVerb(OctSaveInitializer initializer)
		: base(initializer)
	{
	}

	// Called whenever we are assigned a new verb to execute
	protected override void Assigned(Verb previousVerb)
    {
	    base.Assigned(previousVerb);
	    
	    // This could get called twice whenever multiple ConsumeCommands target the same Actor
        if (target != null && target.destroyed)
        {
            Failed();
            return;
        }

        // We store down everything (well, the primary) when starting up a pickup verb
        executor.character.inventory.StowAll();
        
        // A stack target with a destination stack is merged into it; anything else is carried.
        var itemActor = target as ItemActor;
        if (itemActor != null)
        {
            var stackToTransfer = itemActor.item as StackedItem;
            if (stackToTransfer != null
                && intoStack != null)
            {
                // Transfer the stack to an expanded stack
                var intoStackedItem = intoStack.item as StackedItem;
                if (intoStackedItem != null)
                {
                    if (stackToTransfer.type == intoStackedItem.type)
                    {
                        // Moves every instance, which may leave the source stack destroyed.
                        stackToTransfer.TransferInstances(intoStackedItem, stackToTransfer.instances.Count);

                        // Ensure that it won't try try to add click handlers, etc, if this was the last item transferred
                        if (!stackToTransfer.destroyed)
                        {
                            var source = stackToTransfer.inActor?.storeCommand;
                            source?.RemoveTargetItem(stackToTransfer.inActor);
                        }

                        Complete();
                    }
                    else
                    {
                        // Fail to transfer to expanded stacks of different item types
                        Failed();
                    }
                }
                else
                {
                    // Fail to transfer from single to type mismatched stack
                    Failed();
                }
                
                return;
            }
        }

        // A null target counts as done.
        if (target != null)
        {
            if (executor.character.Carry(target))
            {
                Complete();
            }
            else
            {
                Failed();
            }
        }
        else
        {
            Complete();
        }
    }

	// Called every frame to let the verb act
	public override void Tick(float dt)
    {
	    // Assigned always finishes the verb, so reaching a tick means something went wrong;
	    // failing stops the character grabbing another target.
	    base.Tick(dt);

        // We need to give up or we would jump to a new random target of opportunity after picking up
        Failed();
    }
}

/*
 * Walks the executor to a serf or prisoner and frees them on arrival. Freeing transfers the
 * target's pawn with the Freed reason. If recruiting, it then moves the pawn into the executor's
 * kingdom or party and gives them a stone axe if their Primary slot is empty. CanExecute rejects a
 * target that another actor has reserved, that cannot be reached, or that someone else is
 * carrying. Tick completes early when there is nothing left to free. The approach is handled by a
 * child GotoCommand, so Tick keeps repeating until the distance check passes.
 */
using UnityEngine;

public class FreeCharacterCommand : Command
{
    /// <summary>
    /// Blocked code for a target carried by another actor. The carrier's name is passed to
    /// BlockedFor along with it.
    /// </summary>
    public const int FREE_COMMAND_BLOCKED_CARRIED = 5000;

    public Character targetCharacter { get; private set; }
    
    /// <summary>
    /// When true, freeing is followed by recruiting: the pawn changes kingdom or party and may
    /// receive a weapon.
    /// </summary>
    private bool recruit = false;

    public override string RelevantSkill()
    {
        return "Melee";
    }

    public FreeCharacterCommand(Actor owner, Character targetCharacter, bool recruit = false) : base(owner)
    {
        this.targetCharacter = targetCharacter;
        this.recruit = recruit;
    }

    public FreeCharacterCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override string ToString()
    {
        if(targetCharacter != null)
        {
            return "Freeing " + targetCharacter.GetName();
        }
        return "Freeing a character";
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if(!base.CanExecute(forExecutor, castingContext: castingContext, parent: parent, micro: micro))
        {
            return false;
        }
        // A reservation held by the executor itself does not block.
        if(targetCharacter.reservedBy != null && targetCharacter.reservedBy != forExecutor.actor)
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + targetCharacter.reservedBy.GetName());
            return false;
        }

        // A free-standing target must be reachable. A target attached to the executor skips the
        // path check, while one attached to anyone else is rejected.
        if(targetCharacter.attachedTo == null)
        {
            if(!targetCharacter.CanPathTo(forExecutor.actor))
            {
                BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
                return false;
            }
        }
        else if(targetCharacter.attachedTo != forExecutor.actor)
        {
            BlockedFor(forExecutor, FREE_COMMAND_BLOCKED_CARRIED, "Carried by " + targetCharacter.attachedTo.GetName());
            return false;
        }

        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = (Character)executor.actor;

        // Every exit in this chain completes rather than cancels. The causes are a missing,
        // destroyed or dead target, no pawn, no kingdom, or a title other than Serf or Prisoner.
        if(targetCharacter == null || targetCharacter.destroyed)
        {
            Complete(); // Incapacitated or dead so we automatically complete our activity!
            return;
        }
        else if(targetCharacter.dead)
        {
            Complete(); // Incapacitated or dead so we automatically complete our activity!
            return;

        }
        else if(targetCharacter.pawn == null)
        {
            Complete();
            return;

        }
        else if(targetCharacter.pawn.title.kingdom == null)
        {
            Complete();
            return;

        }
        else if(targetCharacter.pawn.title.type != PawnTitleType.Serf && targetCharacter.pawn.title.type != PawnTitleType.Prisoner)
        {
            Complete( );
            return;
        }
        // Any carrier, including the executor, blocks the command here.
        if(targetCharacter.attachedTo != null)
        {
            Blocked();
            return;
        }

        if (bodyVerb != null)
        {

            if (bodyVerb.complete)
            {
                bodyVerb = null;
            }
            else if (bodyVerb.interrupted)
            {
                // An interrupted verb is just cleared, so the approach is attempted again below.
                bodyVerb = null;
            }
            else if (bodyVerb.failed)
            {
                // A failed GotoVerb blocks with the path-failed code; any other failed verb
                // cancels the command.
                if (bodyVerb is GotoVerb) { Blocked(COMMAND_BLOCKED_PATH_FAILED); return; }

                Cancel(); return;
            }
        }

        if (bodyVerb == null)
        {
            // A pathing distance of 0.5 or less counts as arrival. Otherwise a child GotoCommand
            // with a half-tile radius is started.
            if (targetCharacter.GetPathingTargetDistance(executor.actor) <= 0.5f)
            {
                if (targetCharacter.pawn != null)
                {
                    // The Freed transfer runs first, with a null kingdom, title None and a null
                    // party. The recruit checks below then read the pawn's kingdom after this
                    // transfer.
                    targetCharacter.pawn.Transfer(PawnTransferReason.Freed, null, PawnTitleType.None, null, by: ec.pawn);
                    if (recruit)
                    {
                        // If the kingdoms differ, a pawn that still has a kingdom defects and one
                        // with none joins. Either way it becomes a Noble in the executor's kingdom
                        // and party.
                        if (targetCharacter.pawn.title.kingdom != ec.pawn.title.kingdom)
                        {
                            if(targetCharacter.pawn.title.kingdom != null)
                            {
                                targetCharacter.pawn.Transfer(PawnTransferReason.Defected, ec.pawn.title.kingdom, PawnTitleType.Noble, ec.pawn.party);
                            }
                            else
                            {
                                targetCharacter.pawn.Transfer(PawnTransferReason.Joined, ec.pawn.title.kingdom, PawnTitleType.Noble, ec.pawn.party);
                            }
                        }
                        else
                        {
                            // If the kingdom is the same, only party membership changes. The pawn
                            // leaves its old party if it has one and joins the executor's party if
                            // that exists.
                            if(targetCharacter.pawn.party != ec.pawn.party)
                            {
                                if(targetCharacter.pawn.party != null)
                                {
                                    targetCharacter.pawn.party.RemoveMember(targetCharacter.pawn);
                                }
                                if(ec.pawn.party != null)
                                {
                                    ec.pawn.party.AddMember(targetCharacter.pawn);
                                }
                            }
                        }
                        // A recruit with an empty Primary slot gets a new Stone Axe instance. The
                        // axe goes into their inventory, is owned by their belongings, and is
                        // equipped. If the item type is not found, nothing is given.
                        if (targetCharacter.inventory.GetEquipped("Primary") == null)
                        {
                            var itemType = Manager<ItemManager>.Instance.GetItemType("Stone Axe") as InstancedItemType;
                            if (itemType != null)
                            {
                                var instance = (InstancedItem)itemType.NewItem(itemType, new InstancedItemInitializer(0.15f, 0.25f));
                                instance.SetInInventory(targetCharacter.inventory);
                                instance.belonging.SetOwner(targetCharacter.belongings, reason: BelongingFacet.OwnerChangeReason.General);
                                targetCharacter.inventory.Equip("Primary", instance);
                            }
                        }
                    }
                }

                Complete();
                return;
            }
            else if(!AttemptExecuteChild(new GotoCommand(executor.character, targetCharacter, targetCharacter.pos, forWork: true, skill: "Melee", withinDist: OctoberMath.TILE_SIZE * 0.5f)))
            {
                Blocked();
                return;
            }
        }
    }
}

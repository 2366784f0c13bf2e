/*
 * Picks up an animal owned by its own faction and carries it to a random tile in the home zone.
 * CanExecute checks the target and requires a non-empty home zone. It then picks the tile and
 * stores it in the casting context under "target", and Assigned reads it back from there. Tick
 * cancels when the animal is lost or stops being player-faction. It picks the animal up through a
 * child PickUpActorCommand, walks to the tile with a GotoVerb, and completes on arrival.
 */
using System.Linq;
using UnityEngine;

public class HerdCharacterCommand : Command
{
    /// <summary>
    /// Codes 100, 101, 102 and 5001 are named in GetBlockedReason; 5000 has no case there and falls
    /// through to the base text.
    /// </summary>
    public const int HERD_COMMAND_BLOCKED_ORDERED = 100;
    public const int HERD_COMMAND_BLOCKED_GRAZING = 101;
    public const int HERD_COMMAND_BLOCKED_ENLISTED = 102;
    public const int HERD_COMMAND_BLOCKED_CARRIED = 5000;
    public const int HERD_COMMAND_BLOCKED_REQUIRES_HOME = 5001;

    private Character targetCharacter;

    /// <summary>
    /// Home-zone tile chosen in CanExecute and set in Assigned. It is the walking destination once
    /// the animal is carried.
    /// </summary>
    private TilePos target;

    public override string RelevantSkill()
    {
        return "Ranching";
    }

    public HerdCharacterCommand(OctSaveInitializer initializer) : base(initializer)
    {
        
    }

    public HerdCharacterCommand(Actor owner, Character targetCharacter) : base(owner)
    {
        this.targetCharacter = targetCharacter;
    }

    public override string ToString()
    {
        if(targetCharacter != null)
        {
            return "Herding " + targetCharacter.GetName();
        }
        return "Herding";
    }

    public override string GetBlockedReason(int code)
    {
        switch(code)
        {
            case HERD_COMMAND_BLOCKED_ORDERED: return "Ordered Away";
            case HERD_COMMAND_BLOCKED_GRAZING: return "Grazing";
            case HERD_COMMAND_BLOCKED_ENLISTED: return "Enlisted";
            case HERD_COMMAND_BLOCKED_REQUIRES_HOME: return "Requires Home Area";
            default: return base.GetBlockedReason(code);
        }
    }

    public override bool Valid()
    {
        if(!base.Valid())
        {
            return false;
        }

        if(targetCharacter.belonging == null)
        {
            return false;
        }
        if(targetCharacter.belonging.owner == null)
        {
            return false;
        }
        // The command stays valid only while the target's belonging owner is a Faction equal to
        // the target's own faction. No belonging, no owner, or an owner of any other type makes it
        // invalid.
        if(targetCharacter.belonging.owner.actor is Faction herder)
        {
            if(herder != targetCharacter.faction)
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        return true;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if(!base.CanExecute(forExecutor, castingContext: castingContext, parent: parent, micro: micro))
        {
            return false;
        }
        
        if(targetCharacter.reservedBy != forExecutor.actor && targetCharacter.reservedBy != null)
        {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + targetCharacter.reservedBy.GetName());
            return false;
        }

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
            BlockedFor(forExecutor, HERD_COMMAND_BLOCKED_CARRIED, "Carried by " + targetCharacter.attachedTo.GetName());
            return false;
        }
        // The animal is rejected if it is under micro orders, enlisted, or currently grazing.
        if(targetCharacter.commands.micro)
        {
            BlockedFor(forExecutor, HERD_COMMAND_BLOCKED_ORDERED);
            return false;
        }
        if(targetCharacter.enlisted)
        {
            BlockedFor(forExecutor, HERD_COMMAND_BLOCKED_ENLISTED);
            return false;
        }
        if(targetCharacter.instincts.instinct is GrazeInstinct)
        {
            BlockedFor(forExecutor, HERD_COMMAND_BLOCKED_GRAZING);
            return false;
        }

        TilePos found = TilePos.Invalid;

        if(Manager<ZoneManager>.Instance.home.tiles.Count == 0)
        {
            BlockedFor(forExecutor, HERD_COMMAND_BLOCKED_REQUIRES_HOME);
            return false;
        }

        // Random.Range with int bounds excludes the upper bound. With 12 home tiles, it picks an
        // index from 0 to 11, and ElementAt then walks the collection to that position.
        found = Manager<ZoneManager>.Instance.home.tiles.ElementAt(Random.Range(0, Manager<ZoneManager>.Instance.home.tiles.Count));

        // The chosen tile reaches the command only through the casting context, which Assigned
        // reads from.
        if(castingContext != null)
        {
            castingContext.SetValue("target", found);
        }
        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext)
    {
        if(!base.Assigned(castingContext))
        {
            return false;
        }

        target = castingContext.GetValue<TilePos>("target");

        return true;
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        if(fromExecutor.character.carrying.Contains(targetCharacter))
        {
            fromExecutor.character.Drop(targetCharacter);
        }
        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = (Character)executor.actor;

        // Unlike FreeCharacterCommand, these checks cancel rather than complete. They cover a
        // missing, destroyed, dead, off-map, or non-player-faction animal.
        if(targetCharacter == null || targetCharacter.destroyed)
        {
            Cancel();
            return;
        }
        if(targetCharacter.dead)
        {
            Cancel();
            return;
        }
        if(targetCharacter.offMap)
        {
            Cancel();
            return;
        }
        if(!Manager<FactionManager>.Instance.IsPlayerFaction(targetCharacter.faction))
        {
            Cancel();
            return;
        }


        // Being carried by another actor blocks the command. By this point, a non-null attachedTo
        // means the executor itself carries the animal.
        if(targetCharacter.attachedTo != null && targetCharacter.attachedTo != executor.actor)
        {
            Blocked();
            return;
        }


        if(bodyVerb != null)
        {
            if(bodyVerb.complete)
            {
                bodyVerb = null;
            }
            else if(bodyVerb.interrupted)
            {
                bodyVerb = null;
            }
            else if(bodyVerb.failed)
            {
                if (bodyVerb is GotoVerb) { Blocked(COMMAND_BLOCKED_PATH_FAILED); return; }

                Cancel(); return;
            }
        }

        if(bodyVerb == null)
        {
            if(targetCharacter.attachedTo == null)
            {
                // An animal that is not attached is picked up by a child command using the
                // Ranching skill.
                if (!AttemptExecuteChild(new PickUpActorCommand(executor.character, targetCharacter, "Ranching")))
                {
                    Blocked();
                    return;
                }
            }
            else
            {
                // While the animal is carried, its HerdInstinct, if it has one, is told about the
                // manual herding on every such tick.
                if(targetCharacter.instincts.GetInstinctOfType<HerdInstinct>() is var herdInstinct && herdInstinct != null)
                {
                    herdInstinct.ManuallyHerded();
                }

                // Distance ignores floor height and is compared with the same quarter-tile radius
                // the GotoVerb uses. Completing here does not drop the animal; Unassigned drops it
                // if the executor still carries it.
                if(OctoberMath.DiffIgnoreFloorHeight((Vector3)target, executor.character.pos).magnitude > OctoberMath.TILE_SIZE / 4)
                {
                    AttemptTransitionToVerb(new GotoVerb(null, (Vector3)target, forWork: true, skill: "Ranching", withinDist: OctoberMath.TILE_SIZE / 4));
                }
                else
                {
                    Complete();
                }
            }
        }
    }
}

/*
 * Hunting version of FightCommand. It keeps fighting after the target dies or is downed, does not
 * cancel when fighting is disallowed, and marks itself as hunting. For the player's faction it
 * puts the ranged icon on the target. CanExecute also requires a Secondary item with a Damage stat
 * and at least 10 Ammo instances. Micro orders skip both requirements.
 */
using UnityEngine;

public class HuntCharacterCommand : FightCommand
{
    public const int HUNT_COMMAND_BLOCKED_NEED_BOW = 101;

    private float storeTimeout = 0f;

    public HuntCharacterCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public HuntCharacterCommand(Actor owner, Character target) : base(owner, target, true)
    {
        // These flags turn off FightCommand's automatic cancel and completion. The behaviour they
        // control lives in FightCommand.
        cancelWhenNotAllowedToFight = false;
        completeWhenTargetDead = false;
        completeWhenTargetDowned = false;
        hunting = true;

        if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            AddIconToTarget("Oct.Commands.Icons.Ranged", target);
        }
    }

    public override void PostLoad()
    {
        base.PostLoad();

        if(Manager<FactionManager>.Instance.IsPlayerFaction(faction))
        {
            // After loading, the icon is only added if the target actor still exists.
            if(target.actor != null)
            {
                AddIconToTarget("Oct.Commands.Icons.Ranged", target.actor);
            }
        }
    }

    public override string ToString()
    {
        if(target.actor != null)
        {
            return "Hunting " + target.actor.GetName();
        }
        return "Hunting";
    }

    public override string GetBlockedReason(int code)
    {
        if(code == HUNT_COMMAND_BLOCKED_NEED_BOW)
        {
            return "Need Bow";
        }
        return base.GetBlockedReason(code);
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if(!base.CanExecute(forExecutor, castingContext: castingContext, parent: parent, micro: micro))
        {
            return false;
        }

        // A Secondary item that is not an InstancedItem becomes null from the cast and counts as
        // having no bow.
        var bow = forExecutor.character.inventory.GetEquipped("Secondary") as InstancedItem;
        if(bow == null)
        {
            if(!micro)
            {
                BlockedFor(forExecutor, HUNT_COMMAND_BLOCKED_NEED_BOW);
                return false;
            }
        }
        else if(!bow.HasStat("Damage"))
        {
            if(!micro)
            {
                BlockedFor(forExecutor, HUNT_COMMAND_BLOCKED_NEED_BOW);
                return false;
            }
        }

        var ammo = forExecutor.character.inventory.GetEquipped("Ammo") as StackedItem;
        if(ammo == null)
        {
            if(!micro)
            {
                // Ammo problems block with code 100. This class only names code 101, so 100 uses
                // the base text.
                BlockedFor(forExecutor, 100);
                return false;
            }
        }
        else if(ammo.instances.Count < 10)
        {
            if(!micro)
            {
                BlockedFor(forExecutor, 100);
                return false;
            }
        }

        return true;
    }
}

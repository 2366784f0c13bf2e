/*
 * Repairs a damaged prop by first getting enough repair items into the prop's inventory and then
 * running RepairVerb next to it. Items are delivered through a child DepositItemsCommand. The
 * repair finishes once rounded health reaches rounded 75% of maximum health. RepairSoilCommand
 * reuses this flow and changes only the skill passed to RepairVerb and the label.
 */
using UnityEngine;
using UnityEngine.Events;

public class RepairPropCommand : Command {
    public override string RelevantSkill()
    {
        return "Building";
    }
    private PropActor target;
    public RepairPropCommand(OctSaveInitializer initializer) : base(initializer) {}

    public RepairPropCommand(Actor owner, PropActor target) : base(owner) {
        this.target = target;
    }

    /// <summary>
    /// Plain straight-line distance from the character to the prop, so closer repair jobs score
    /// lower.
    /// </summary>
    public override float GetHeuristic(CommandCharacterFacet forExecutor)
    {
        return (target.pos - forExecutor.character.pos).magnitude;
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<UnityEngine.Vector3> visitor)
    {
        visitor(target.pos);
    }

    public override string ToString() {
        if(target != null) {
            return "Repairing " + target.GetName();
        } else {
            return "Repairing prop";
        }
    }

    public override bool Valid() {
        if(!base.Valid()) {
            return false;
        }

        if(target == null) {
            return false;
        }

        if(target.destroyed) {
            return false;
        }

        return true;
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        if(!target.CanPathTo(forExecutor.actor)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        InstancedItem weapon = forExecutor.character.inventory.GetEquipped("Primary") as InstancedItem;
        if(weapon == null || !weapon.HasStat("Damage")) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES_WEAPON);
            return false;
        }

        // Counts how many items must still come from elsewhere to supply at least one. For
        // example, with 0 in the prop and 0 carried this gives 1, and the faction must have at
        // least 1 available; with 1 already in the prop it gives 0 and both stock checks are
        // skipped.
        int potentialRepairItems =  1 - target.inventory.CountByFilter(target.type.repairItemFilter) - forExecutor.character.inventory.CountByFilter(target.type.repairItemFilter);
        if(potentialRepairItems > 0) {
            if(Manager<FactionManager>.Instance.playerFaction.GetAvailableItemCountByFilter(target.type.repairItemFilter) < potentialRepairItems) {
                BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + target.type.repairItemFilter.GetName());
                return false;
            }
            // Faction stock alone is not enough: an item actor matching the filter must also be
            // found for this character.
            if(!Manager<ItemManager>.Instance.HasActorOfFilter(forExecutor.character, target.type.repairItemFilter)) {
                BlockedFor(forExecutor, COMMAND_BLOCKED_RESOURCES, "Insufficient " + target.type.repairItemFilter.GetName());
                return false;
            }
        }

        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        Character me = (Character)executor.actor;

        // For example, with max health 100 the threshold rounds to 75, so health 74.6 already
        // counts as repaired.
        if(target == null || target.destroyed || Mathf.RoundToInt(target.health) >= Mathf.RoundToInt(target.GetMaxHealth() * 0.75f)) {
            Complete();
            return;
        }

        if(bodyVerb != null){
            if(bodyVerb.complete){
                bodyVerb = null;
            } else if(bodyVerb.interrupted){
                bodyVerb = null;
            } else if(bodyVerb.failed){
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                bodyVerb = null;
            }
        }

        if(bodyVerb == null){
            InventoryFacet targetInventory = target.GetFacet<InventoryFacet>();
            //compute instances
            int instancesNeeded = target.type.repairItemFilter == null ? 0 : Mathf.Max(OctoberMath.FloorToInt((target.quality - target.health) / 10f), 1);
            int needed = instancesNeeded - targetInventory.CountByFilter(target.type.repairItemFilter);
            if(needed <= 0) {
                //not close enough for interaction
                if(target.GetPathingTargetDistance(me) > 0.25f) {

                    AttemptTransitionToVerb(new GotoVerb(target, target.pos, true, "Building"));
                    return;
                }

                AttemptTransitionToVerb(new RepairVerb(target, RelevantSkill()));
            } else {
                // The deposit asks for the shortfall, but its second amount is raised to at least
                // the item's stack limit. After the child finishes, the next tick recounts the
                // prop's inventory.
                AttemptExecuteChild(new DepositItemsCommand(executor.character, target, target.type.repairItemFilter, needed, Mathf.Max(needed, Manager<ItemManager>.Instance.StackLimit(target.type.repairItemFilter))));
            }
        }
    }
}


/// <summary>
/// Skill override that also reaches RepairVerb through RelevantSkill(), so soil repair trains
/// Farming.
/// </summary>
public class RepairSoilCommand : RepairPropCommand {
    public override string RelevantSkill()
    {
        return "Farming";
    }

    public RepairSoilCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override string ToString() {
        return "Repairing Soil";
    }
}

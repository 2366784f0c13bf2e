/*
 * Targets open breaches within a pathing distance of the caster. Activation needs one nearby, and
 * CollectTargets adds the nearest open breach as the ability's target.
 */
using UnityEngine;

public class BreachAbilityTargetType : AbilityTargetType
{
    public float range;

    public override bool CanActivate(Ability ability)
    {
        // Uses the same search as CollectTargets, so activation is allowed exactly when a target
        // would be found.
        return Manager<BreachManager>.Instance.GetNearestOpenBreach(ability.abilities.character, range) != null;
    }

    public override bool TargetIsValid(Actor target)
    {
        BreachActor breachActor;
        // Anything other than an open breach is rejected.
        if ((breachActor = target as BreachActor) != null)
        {
            return breachActor.open;
        }
        return false;
    }

    public override bool TargetWithinRange(Ability ability, Actor target)
    {
        return target.GetPathingTargetDistance(ability.abilities.character, null) <= range;
    }

    public override bool CollectTargets(Ability ability, bool manual = false)
    {
        BreachActor actor = Manager<BreachManager>.Instance.GetNearestOpenBreach(ability.abilities.character, range);
        if (actor != null)
        {
            ability.targets.Add(actor);
            return true;
        }

        return false;
    }
}

/*
 * Accepts any actor within pathing range of the caster. CollectTargets gathers nothing; it only
 * checks that exactly one target has already been added and that it is valid and in range.
 */
using UnityEngine;

public class SelectedAbilityTargetType : AbilityTargetType
{
    public float range { get; private set; }

    public override bool TargetIsValid(Actor target)
    {
        return true;
    }

    public override bool TargetWithinRange(Ability ability, Actor target)
    {
        return target.GetPathingTargetDistance(ability.abilities.character, null) <= range;
    }

    public override bool CollectTargets(Ability ability, bool manual = false)
    {
        if (ability.targets.Count != 1)
            return false;

        if (!TargetIsValid(ability.targets[0]))
            return false;
        if (!TargetWithinRange(ability, ability.targets[0]))
            return false;

        return true;
    }
}

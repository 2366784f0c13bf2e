/*
 * Base target rule for an ability: every check passes, but CollectTargets gathers nothing and
 * returns false, so subclasses override it to supply targets.
 */
using UnityEngine;

public class AbilityTargetType : IOctSaveIgnore
{
    public virtual bool CanActivate(Ability ability)
    {
        return true;
    }

    public virtual bool TargetIsValid(Actor target)
    {
        return true;
    }

    public virtual bool TargetWithinRange(Ability ability, Actor target)
    {
        return true;
    }

    public virtual bool CollectTargets(Ability ability, bool manual = false)
    {
        return false;
    }
}

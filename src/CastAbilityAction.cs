/*
 * Makes the caster perform a cast verb at the ability's first target, cancelling the ability if
 * the verb cannot start or stops running.
 */
using UnityEngine;

public class CastAbilityActionType : AbilityActionType
{
    public override AbilityAction Begin(Ability ability)
    {
        return new CastAbilityAction(this, ability);
    }
}

public class CastAbilityAction : AbilityAction
{
    CastAbilityVerb verb = null;

    public CastAbilityAction(CastAbilityActionType type, Ability ability) : base(type, ability)
    {
        // Requires at least one target, since targets[0] is read.
        verb = new CastAbilityVerb(ability, ability.targets[0]);

        if (!ability.abilities.character.bodyVerbs.AttemptTransition(verb))
        {
            // A refused transition leaves verb null, and the next Tick cancels the ability.
            verb = null;
        }
    }

    public CastAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (verb == null)
        {
            ability.Deactivate(AbilityResolution.Cancelled);
        }
        else
        {
            if (verb.executor == null)  // failed somewhere
            {
                ability.Deactivate(AbilityResolution.Cancelled);
            }
        }
    }

    public override void End(AbilityResolution resolution)
    {
        if (verb != null)
        {
            // Completes the verb only if it is still running, so ending the ability also ends the
            // cast.
            if (verb.executor != null)
            {
                verb.Complete();
            }
            verb = null;
        }

        base.End(resolution);
    }
}

using System.Collections.Generic;
using UnityEngine;

public class AbilityActionType : IOctSaveIgnore
{
    public bool self;

    public virtual AbilityAction Begin(Ability ability) { return null; }

    /// <summary>The actors an action of this type acts on: the caster when self is set, else the ability's targets.</summary>
    public List<Actor> TargetsOf(Ability ability)
    {
        return self ? new List<Actor> { ability.abilities.character } : ability.targets;
    }
}

/// <summary>
/// A running effect of an ability; it registers with the ability on construction and unregisters in
/// End.
/// </summary>
public class AbilityAction
{
    public Ability ability { get; private set; }

    public AbilityAction(AbilityActionType type, Ability ability)
    {
        this.ability = ability;
        ability.AddAction(this);
    }

    public AbilityAction(OctSaveInitializer initializer)
    {

    }

    public virtual void Tick(float dt)
    {

    }

    public virtual void End(AbilityResolution resolution)
    {
        ability.RemoveAction(this);
    }
}

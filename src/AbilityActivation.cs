/*
 * Base activation behavior held by an ability: it gates and performs activation, ticks, and
 * reports cost text, cost color and cooldown progress. The defaults never block, show no cost and
 * report a full cooldown.
 */
using UnityEngine;

public class AbilityActivation
{
    public Ability ability { get; private set; }

    public AbilityActivation(Ability ability)
    {
        this.ability = ability;
    }

    public AbilityActivation(OctSaveInitializer initializer)
    {

    }

    public virtual bool CanActivate() { return true; }
    public virtual bool Activate() { return true; }
    public virtual void Deactivate() { }

    public virtual void Tick(float dt) { }

    public virtual string Cost() { return null;  }
    public virtual Color CostColor() { return Color.clear;  }
    public virtual float CooldownProgress() { return 1; }
}

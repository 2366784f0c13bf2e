/*
 * Time-boxed activation. Activate stamps an end time from lengthMinutes, and Tick deactivates the
 * ability as Complete once that time passes. Deactivate starts a cooldown of cooldownMinutes that
 * CanActivate waits out.
 */
using UnityEngine;

public class CooldownAbilityActivation : AbilityActivation
{
    protected TimeStamp activatedAt;
    protected TimeStamp cooldownUntil;
    protected TimeStamp activeUntil;

    public CooldownAbilityActivationType cooldownType { get { return ability.type.activation as CooldownAbilityActivationType; } }

    public CooldownAbilityActivation(Ability ability) : base(ability)
    {
    }

    public CooldownAbilityActivation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override bool CanActivate()
    {
        if (ability.abilities.character.dead)
            return false;

        if (ability.active)
            return false;

        // A zero cooldown stamp means the ability has never been deactivated, so no wait applies.
        if (!cooldownUntil.IsZero() && Manager<TimeManager>.Instance.seconds < cooldownUntil)
            return false;

        return true;
    }

    public override bool Activate()
    {
        activatedAt = Manager<TimeManager>.Instance.seconds;
        activeUntil = activatedAt + cooldownType.lengthMinutes * 1f;

        return true;
    }

    public override void Deactivate()
    {
        cooldownUntil = Manager<TimeManager>.Instance.seconds + cooldownType.cooldownMinutes * 1f;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (ability.active)
        {
            // The ability ends only once the time is strictly later than the end stamp, checked
            // once per tick.
            if (Manager<TimeManager>.Instance.seconds > activeUntil)
            {
                ability.Deactivate(AbilityResolution.Complete);
            }
        }
    }

    /// <summary>
    /// While active, this reports the share of the active span left, falling to 0; otherwise it
    /// reports the share of the cooldown elapsed, rising to 1. Example: a cooldown of 10 with 4
    /// left gives 1 - 0.4 = 0.6.
    /// </summary>
    public override float CooldownProgress()
    {
        if (ability.active)
        {
            TimeStamp t = TimeStamp.Max(activeUntil - Manager<TimeManager>.Instance.seconds, TimeStamp.Zero);
            return (float)t / (cooldownType.lengthMinutes * 1f);
        }
        else
        {
            TimeStamp t = TimeStamp.Max(cooldownUntil - Manager<TimeManager>.Instance.seconds, TimeStamp.Zero);
            return 1 - (float)t / (cooldownType.cooldownMinutes * 1f);
        }
    }
}

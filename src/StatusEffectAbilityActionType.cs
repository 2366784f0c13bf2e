/*
 * Puts a named status effect on each Character target while the action runs. Timed effects expire
 * on their own and are not kept, while untimed ones are kept and destroyed when the action ends.
 */
using System.Collections.Generic;

public class StatusEffectAbilityActionType : AbilityActionType
{
    public string statusEffectName;
    public float statusEffectMinutes;
    public bool stack;

    public override AbilityAction Begin(Ability ability)
    {
        return new StatusEffectAbilityAction(this, ability);
    }
}

public class StatusEffectAbilityAction : AbilityAction
{
    List<StatusEffect> statusEffects = new List<StatusEffect>();

    public StatusEffectAbilityAction(StatusEffectAbilityActionType statusEffectActionType, Ability ability) : base(statusEffectActionType, ability)
    {
        foreach (Actor target in statusEffectActionType.TargetsOf(ability))
        {
            if (target is Character toChar)
            {
                ApplyStatusEffectTo(statusEffectActionType, ability, toChar);
            }
        }
    }

    public StatusEffectAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void End(AbilityResolution resolution)
    {
        foreach (StatusEffect effect in statusEffects)
        {
            effect.Destroy();
        }
        statusEffects.Clear();

        base.End(resolution);
    }

    void ApplyStatusEffectTo(StatusEffectAbilityActionType statusEffectActionType, Ability ability, Character toChar)
    {
        StatusEffect effect = null;
        // Without stacking, an existing effect of the same name on the character is destroyed
        // first, so it is replaced rather than doubled.
        if (!statusEffectActionType.stack)
        {
            StatusEffect existingEffect = toChar.statusEffects.GetEffect(statusEffectActionType.statusEffectName);
            if (existingEffect != null)
            {
                existingEffect.Destroy();
            }
        }
        effect = Manager<StatusEffectManager>.Instance.InstanceEffect(toChar.statusEffects, statusEffectActionType.statusEffectName);
        // A null instance is skipped, so nothing is tracked for it.
        if (effect != null)
        {
            TargetedStatusEffect targetedEffect = effect as TargetedStatusEffect;
            if (targetedEffect != null)
            {
                // Targeted effects point at the caster, not at the character receiving the effect.
                targetedEffect.SetTarget(ability.abilities.character);
            }
            // Example: 3 minutes makes the effect expire on its own after 3 minutes and leaves it
            // out of the list; 0 keeps it until End destroys it.
            if (statusEffectActionType.statusEffectMinutes > 0)
            {
                effect.ExpireAfter(statusEffectActionType.statusEffectMinutes);
            }
            else
            {
                statusEffects.Add(effect);
            }
        }
    }
}

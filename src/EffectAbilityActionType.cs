/*
 * Plays a visual effect on each target, or on the caster when self is set, when the action begins.
 * Tracked effects are stopped when the action ends; untracked effects are left to run on their
 * own.
 */
using System.Collections.Generic;
using UnityEngine;

public class EffectAbilityActionType : AbilityActionType
{
    public EffectType effect;
    public string transform;
    public bool track = true;       //  false leaves it running

    public override AbilityAction Begin(Ability ability)
    {
        return new EffectAbilityAction(this, ability);
    }
}

public class EffectAbilityAction : AbilityAction
{
    List<EffectActor> effects = new List<EffectActor>();

    public EffectAbilityAction(EffectAbilityActionType effectType, Ability ability) : base(effectType, ability)
    {
        foreach (Actor target in effectType.TargetsOf(ability))
        {
            PlayEffectOn(effectType, target);
        }
    }

    public EffectAbilityAction(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void End(AbilityResolution resolution)
    {
        // stop any messy effects that loop indefinitely, e.g. torch flicker
        foreach (EffectActor effect in effects)
        {
            effect.Stop();
        }
        // Cleared, so a second End has nothing left to stop.
        effects.Clear();

        base.End(resolution);
    }
	
    void PlayEffectOn(EffectAbilityActionType effectActionType, Actor target)
    {
        EffectActor effect = null;
        // A named transform anchors the effect there; otherwise the effect sits half a unit above
        // the target.
        if (effectActionType.transform != null)
        {
            effect = Manager<EffectsManager>.Instance.InstanceEffect(effectActionType.effect, new EffectPositioning(target, effectActionType.transform));
        }
        else
        {
            effect = Manager<EffectsManager>.Instance.InstanceEffect(effectActionType.effect, new EffectPositioning(target, Vector3.up * 0.5f));
        }
        // Only tracked effects are stopped in End; with track false, the effect outlives the
        // action.
        if (effectActionType.track)
        {
            effects.Add(effect);
        }
    }
}

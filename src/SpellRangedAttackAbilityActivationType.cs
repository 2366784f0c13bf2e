/*
 * Cooldown activation data with a mana cost for ranged spell attacks.
 */
using System;
using UnityEngine;

public class SpellRangedAttackAbilityActivationType : CooldownAbilityActivationType
{
    public float mana;

    public override Type activationType { get { return typeof(SpellRangedAttackAbilityActivation); } }
}

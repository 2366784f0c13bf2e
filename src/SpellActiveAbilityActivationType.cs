/*
 * Spell activation data: cooldown timing plus a mana cost.
 */
using System;
using UnityEngine;

public class SpellActiveAbilityActivationType : ActiveAbilityActivationType
{
    public float mana { get; private set; }

    public override Type activationType { get { return typeof(SpellActiveAbilityActivation); } }
}

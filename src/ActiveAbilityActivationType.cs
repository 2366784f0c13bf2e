/*
 * Activation data that builds an ActiveAbilityActivation, with cooldown timing inherited.
 */
using System;
using UnityEngine;

public class ActiveAbilityActivationType : CooldownAbilityActivationType
{
    public override Type activationType { get { return typeof(ActiveAbilityActivation); } }
}

/*
 * Activation data with an active length and a cooldown length, both read as minutes by
 * CooldownAbilityActivation.
 */
using System;
using UnityEngine;

public class CooldownAbilityActivationType : AbilityActivationType 
{
    public float lengthMinutes { get; private set; }
    public float cooldownMinutes { get; private set; }

    public override Type activationType { get { return typeof(CooldownAbilityActivation); } }
}

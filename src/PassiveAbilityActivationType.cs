/*
 * Activation data that builds a PassiveAbilityActivation.
 */
using System;
using UnityEngine;

public class PassiveAbilityActivationType : AbilityActivationType
{
    public override Type activationType { get { return typeof(PassiveAbilityActivation); } }
}

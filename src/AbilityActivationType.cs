/*
 * Activation data whose subclasses name the runtime activation class to build.
 */
using System;
using UnityEngine;

public class AbilityActivationType : IOctSaveIgnore 
{
    public virtual Type activationType { get { return null;  } }
}

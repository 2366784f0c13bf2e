/*
 * Abstract source of float values; subclasses decide how GetFloat produces each.
 */
using System;

using UnityEngine;

using Random = UnityEngine.Random;

public abstract class FloatRange
{
    public abstract float GetFloat();
}

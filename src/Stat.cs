/*
 * A numeric stat of a facet. Its value is the raw value plus the sum of all modifiers, multiplied
 * by the product of all multipliers, then clamped. The bounds come either from the type's fixed
 * limits or from other stats on the same facet. ClampRaw keeps the raw value within those bounds,
 * and ClampDependencies re-clamps the stats listed as dependents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Stat
{
  public StatFacet facet;
  public StatType type;
  public List<StatModifier> modifiers;
  public List<StatMultiplier> multipliers;
  public float raw;
  public TimeStamp lastLoss;


  public float GetValue()
  {
    float offset = 0;
    if (modifiers != null)
    {
      foreach (var item in modifiers)
      {
        offset += item.modifier;
      }
    }
    float factor = 1;
    if (multipliers != null)
    {
      foreach (var item in multipliers)
      {
        factor *= item.multiplier;
      }
    }
    // Example: raw 10, modifiers summing to +2 and a multiplier of 1.5 give 18, which is then
    // clamped to [GetMin, GetMax].
    return Mathf.Clamp((raw + offset) * factor, GetMin(), GetMax());
  }

  public float GetMultipliers()
  {
    float factor = 1;
    if (multipliers != null)
    {
      foreach (var item in multipliers)
      {
        factor *= item.multiplier;
      }
    }
    return factor;
  }

  public float GetMin(float minOverride = float.MinValue)
  {
    // The lower bound is read from another stat when the type names one, otherwise from the fixed
    // min. It is never below the override.
    return Mathf.Max(type.minStat != null ? facet.GetStatValue(type.minStat) : type.min, minOverride);
  }

  public float GetMax(float maxOverride = float.MaxValue)
  {
    return Mathf.Min(type.maxStat != null ? facet.GetStatValue(type.maxStat) : type.max, maxOverride);
  }

  public void ClampRaw()
  {
    // A NaN raw value is logged and reset to the maximum, because clamping can't repair NaN.
    if (float.IsNaN(raw))
    {
      Debug.LogException(new Exception("NaN STAT! " + type.name));
      raw = GetMax();
    }
    else
    {
      raw = Mathf.Clamp(raw, GetMin(), GetMax());
    }
  }

  public Stat()
  {

  }

  public Stat(OctSaveInitializer initializer)
  {

  }

  public void ClampDependencies()
  {
    // Each dependency is looked up on this facet. Ids with no matching stat are skipped.
    if (type.dependencies != null)
    {
      foreach (var dependencyId in type.dependencies)
      {
        var dependency = facet.GetStat(dependencyId);
        if (dependency != null)
        {
          dependency.ClampRaw();
        }
      }
    }
  }

  public override string ToString()
  {
    return type.name + ": " + GetValue();
  }
}

/*
 * Abstract base for a named group of specifications, with a priority. It uses the same cached min
 * and max value fields as a single specification.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class Specifications : OctDatGlobal
{
  public string name;
  public float priority;

  public List<Specification> specifications { get; private set; } = new List<Specification>();

  protected bool calculatedValue;
  protected int minValue;
  protected int maxValue;

  public Specifications(OctDatGlobalInitializer initializer) : base(initializer)
  {

  }

  public abstract void GetValueRange(out int min, out int max);
}

/*
 * Delegates to one child generator picked uniformly at random, since the integer Random.Range
 * excludes its upper bound, or returns null when there are no children.
 */
using System.Collections.Generic;
using UnityEngine;

public class PickGenerator : Generator
{
	private List<Generator> generators = new List<Generator>();

	public override string Generate ()
	{
		if (this.generators.Count > 0) {
			return this.generators[Random.Range (0, this.generators.Count)].Generate();
		}
		return null;
	}

	public PickGenerator (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}
}

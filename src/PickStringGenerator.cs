/*
 * Returns one of its strings picked uniformly at random, or null when the list is empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class PickStringGenerator : Generator
{
	private List<string> strings = new List<string>();

	public override string Generate ()
	{
		if (this.strings.Count > 0) {
			return this.strings[Random.Range (0, this.strings.Count)];
		}
		return null;
	}

	public PickStringGenerator (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}
}

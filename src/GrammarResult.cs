/*
 * One weighted text choice that acts as a leaf of a grammar draw; a plain string loads with weight
 * 1.
 */
using UnityEngine;

public struct GrammarResult : IOctDatFromString {
	public float weight;
	public string result;

	public void FromString (string value)
	{
		this.weight = 1.0f;
		this.result = value;
	}

	public bool Resolve (OctScriptContext context, ref float totalWeight, ref string result, float multiplier = 1.0f) {
		// Replaces result with chance weight/total. Three weight-1 results win 1, 1/2 and then 1/3
		// of the time, which leaves each at 1/3 overall.
		totalWeight += this.weight * multiplier;
		if (Random.value * totalWeight <= this.weight * multiplier) {
			result = this.result;
			return true;
		}
		return false;
	}
}

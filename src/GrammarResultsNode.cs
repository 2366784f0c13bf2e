/*
 * Adds its listed results to the shared weighted draw and damps the index that won the previous
 * draw to a tenth of its weight, which discourages repeats.
 */
using System.Collections.Generic;

public class GrammarResultsNode : GrammarNode
{
	public List<GrammarResult> results = new List<GrammarResult>();
	private int last = -1;

	public GrammarResultsNode (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}

	public override bool Resolve (OctScriptContext context, ref float totalWeight, ref string result, float multiplier = 1.0f)
	{
		object deterministic = context.GetValue ("grammar.deterministic");
		// When the context holds true under grammar.deterministic, the first result is used every
		// time, and both the draw and the update of last are skipped.
		if (deterministic is bool && (bool)deterministic) {
			if (this.results.Count > 0) {
				result = this.results [0].result;
				return true;
			}
			return false;
		}

		int chosen = -1;
		for (int i = 0; i < this.results.Count; ++i) {
			var grammarResult = this.results [i];
			if (grammarResult.Resolve (context, ref totalWeight, ref result, multiplier * (i == this.last ? 0.1f : 1.0f))) {
				chosen = i;
			}
		}
		// last persists on the node across every expansion. chosen is -1 when none of these
		// results won, and a later sibling can still replace result.
		this.last = chosen;
		return chosen != -1;
	}
}

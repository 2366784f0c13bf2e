/*
 * Lets every child compete in one weighted draw through the shared totalWeight, and damps the
 * child that won the previous draw.
 */
using System.Collections.Generic;

public class GrammarCompoundNode : GrammarNode
{
	public List<GrammarNode> children = new List<GrammarNode> ();
	private int last = -1;

	public GrammarCompoundNode (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}

	public override bool Resolve (OctScriptContext context, ref float totalWeight, ref string result, float multiplier = 1.0f)
	{
		int chosen = -1;
		for (int i = 0; i < this.children.Count; ++i) {
			if (this.children [i] != null) {
				// The last winner's whole subtree is weighted ×0.1. With two children of weight 1,
				// the other child then wins about 10 draws in 11.
				if (this.children [i].Resolve (context, ref totalWeight, ref result, multiplier * (this.last == i ? 0.1f : 1.0f))) {
					chosen = i;
				}
			}
		}
		this.last = chosen;
		return chosen != -1;
	}
}

/// <summary>
/// Base for grammar nodes. After loading, a node with an id registers with GrammarManager; a node
/// without one is not registered.
/// </summary>
public abstract class GrammarNode : OctDatGlobal
{
	public abstract bool Resolve (OctScriptContext context, ref float totalWeight, ref string result, float multiplier = 1.0f);

	public GrammarNode (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}

	public override void PostInit ()
	{
		base.PostInit ();
		if (this.id != null) {
			Manager<GrammarManager>.Instance.AddNode (this);
		}
	}
}

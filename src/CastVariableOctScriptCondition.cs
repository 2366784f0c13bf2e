/// <summary>
/// Resolves the inherited variable against the context and stores the result under variableKey,
/// scoring 1. With no variableKey set, it stores nothing and scores 0.
/// </summary>
public class CastVariableOctScriptCondition : VariableOctScriptCondition
{
	public CastVariableOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		if (this.variableKey != null)
		{
			context.SetValue(this.variableKey, this.ResolveVariable(context));
			return 1f;
		}
		return 0f;
	}

	public string variableKey;
}

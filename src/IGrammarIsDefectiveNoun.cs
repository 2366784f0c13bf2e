/// <summary>
/// Asks whether the implementer is a defective noun within a given OctScriptContext.
/// </summary>
public interface IGrammarIsDefectiveNoun
{
	bool IsDefectiveNoun(OctScriptContext context);
}

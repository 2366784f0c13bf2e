/// <summary>
/// Script operations that forward to the PetitionManager singleton. One marks a petition type as
/// heard; the other reschedules the next random draw after a delay.
/// </summary>
public class MarkPetitionHeardOctScriptOperation : OctScriptOperation
{
	public MarkPetitionHeardOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public PetitionType petition;

	public override void Execute(OctScriptContext context)
	{
		base.Execute(context);
		Manager<PetitionManager>.Instance.AddHeardType(petition);
	}
}

public class EvaluatePetitionsOctScriptOperation : OctScriptOperation
{
	public EvaluatePetitionsOctScriptOperation(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	/// <summary>
	/// Passed unchanged to EvaluatePetitions, which adds it directly to the current seconds value.
	/// </summary>
	public float afterMinutes;

	public override void Execute(OctScriptContext context)
	{
		base.Execute(context);
		Manager<PetitionManager>.Instance.EvaluatePetitions(afterMinutes);
	}
}

public class MarkPetitionHeardRenlarelScriptOperation : RenlarelScriptOperation
{
	public MarkPetitionHeardRenlarelScriptOperation(RenlarelDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public PetitionType petition;

	public override void Execute(RenlarelScriptContext context)
	{
		base.Execute(context);
		Manager<PetitionManager>.Instance.AddHeardType(petition);
	}
}

/// <summary>
/// Lets a script delay the next random draw by afterMinutes.
/// </summary>
public class EvaluatePetitionsRenlarelScriptOperation : RenlarelScriptOperation
{
	public EvaluatePetitionsRenlarelScriptOperation(RenlarelDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public float afterMinutes;

	public override void Execute(RenlarelScriptContext context)
	{
		base.Execute(context);
		Manager<PetitionManager>.Instance.EvaluatePetitions(afterMinutes);
	}
}

/// <summary>
/// Two principle effects. The first changes a pawn's opinion of a subject by delta, and the second
/// changes the pawn's alignment by delta. Each Remove applies the opposite of delta to reverse what
/// Apply did.
/// </summary>
public class OpinionPawnPrincipleEffect : PawnPrincipleEffect
{
	public OpinionPawnPrincipleEffect(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void Apply(Pawn pawn)
	{
		pawn.DeltaOpinionOfSubject(this.subject, this.delta, FeelingReason.None);
	}

	public override void Remove(Pawn pawn)
	{
		// The negated delta is passed with no feeling reason, as in Apply.
		pawn.DeltaOpinionOfSubject(this.subject, -this.delta, FeelingReason.None);
	}

	public ISubject subject;
	public float delta;
}

public class AlignmentPawnPrincipleEffect : PawnPrincipleEffect
{
	public AlignmentPawnPrincipleEffect(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override void Apply(Pawn pawn)
	{
		pawn.SetAlignment(pawn.alignment + this.delta);
	}

	public override void Remove(Pawn pawn)
	{
		pawn.SetAlignment(pawn.alignment - this.delta);
	}

	public float delta;
}

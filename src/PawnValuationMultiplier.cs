/// <summary>
/// One factor attached to a pawn valuation under a criterion. The constructor adds it to the
/// valuation's list, where PawnValuation.Multiplier multiplies it in. Destroy removes it once. The
/// save-initializer constructor leaves the factor unregistered.
/// </summary>
public class PawnValuationMultiplier
{
	public PawnValuationMultiplier(PawnValuation valuation, PawnValuationModifierCriteria criteria, float multiplier)
	{
		this.valuation = valuation;
		this.criteria = criteria;
		this.multiplier = multiplier;
		valuation.AddMultiplier(this);
	}

	public PawnValuationMultiplier(OctSaveInitializer initializer)
	{
	}

	protected virtual void Destroyed()
	{
		this.valuation.RemoveMultiplier(this);
		this.destroyed = true;
	}

	public void Destroy()
	{
		if (this.destroying)
		{
			return;
		}
		this.destroying = true;
		this.Destroyed();
	}

	public PawnValuationModifierCriteria criteria { get; private set; }

	public PawnValuation valuation { get; private set; }

	public float multiplier { get; private set; }

	public bool destroying { get; private set; }

	public bool destroyed { get; private set; }
}

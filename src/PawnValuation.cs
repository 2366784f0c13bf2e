/*
 * The base for one way a pawn values things. The constructor registers it with its pawn, and
 * Destroy unregisters it once. Multipliers attached to it combine into a factor through
 * Multiplier. Subclasses decide which valuables that factor applies to and how it appears in
 * summed lists.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class PawnValuation
{
	public Pawn pawn { get; private set; }

	public void AddMultiplier(PawnValuationMultiplier multiplier)
	{
		this.multipliers.Add(multiplier);
	}

	public void RemoveMultiplier(PawnValuationMultiplier multiplier)
	{
		this.multipliers.Remove(multiplier);
	}

	public bool destroying { get; private set; }

	public bool destroyed { get; private set; }

	public abstract void PopulateSummedValuation(List<SummedPawnValuation> summed, float strength = 1f, IPawnValuable affecting = null);

	public abstract float GetMultiplier(IPawnValuable valuable, float strength);

	public List<PawnValuationMultiplier> multipliers { get; private set; } = new List<PawnValuationMultiplier>();

	public PawnValuation(Pawn pawn)
	{
		this.pawn = pawn;
		pawn.AddValuation(this);
	}

	public PawnValuation(OctSaveInitializer initializer)
	{
	}

	protected virtual void Destroyed()
	{
		this.pawn.RemoveValuation(this);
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

	/// <summary>
	/// Multiplies all attached multipliers together; with none attached the result is 1. A scale of
	/// 1 or more returns the product unchanged. A smaller scale moves the result toward 1. A
	/// product of 2 at scale 0.5 becomes 1.5.
	/// </summary>
	public float Multiplier(float scale = 1f)
	{
		float num = 1f;
		foreach (PawnValuationMultiplier pawnValuationMultiplier in this.multipliers)
		{
			num *= pawnValuationMultiplier.multiplier;
		}
		if (scale < 1f)
		{
			if (num < 1f)
			{
				// A product below 1 is scaled in reciprocal form, so a penalty weakens
				// symmetrically with a bonus. A product of 0.5 at scale 0.5 gives 1 × 0.5 = 0.5,
				// then 1 / 1.5 ≈ 0.667.
				float num2 = (1f / num - 1f) * scale;
				float num3 = 1f + num2;
				num = 1f / num3;
			}
			else
			{
				float num4 = (num - 1f) * scale;
				num = 1f + num4;
			}
		}
		return num;
	}
}

/*
 * One row of a summed valuation breakdown. It keys a reference object to a label and a combined
 * multiplier.
 */
using UnityEngine;

public struct SummedPawnValuation
{
	public SummedPawnValuation(object reference, string description, float multiplier, bool hidePerc = false)
	{
		this.reference = reference;
		this.description = description;
		this.multiplier = multiplier;
		this.hidePerc = hidePerc;
	}

	public override string ToString()
	{
		if (this.hidePerc)
		{
			return this.description;
		}
		// The multiplier is shown as a rounded percent change: 1.25 gives "+25%", 0.8 gives
		// "-20%", and 1.004 gives "0%" with no plus sign.
		float num = (float)Mathf.RoundToInt(100f * (this.multiplier - 1f));
		if (num > 0f)
		{
			return string.Concat(new object[]
			{
				this.description,
				": +",
				num,
				"%"
			});
		}
		return string.Concat(new object[]
		{
			this.description,
			": ",
			num,
			"%"
		});
	}

	public object reference;

	public string description;

	public float multiplier;

	public bool hidePerc;
}

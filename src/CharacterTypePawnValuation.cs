/*
 * Makes a pawn's valuation apply to one character type. Only a valuable that is that same
 * CharacterType gets the pawn's combined multiplier. Every other valuable gets 1. The summed list
 * keeps one entry per character type, and repeated contributions are multiplied into that entry.
 */
using System.Collections.Generic;

public class CharacterTypePawnValuation : PawnValuation
{
	public CharacterType characterType { get; private set; }

	public CharacterTypePawnValuation(Pawn pawn, CharacterType type) : base(pawn)
	{
		this.characterType = type;
	}

	public CharacterTypePawnValuation(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public override void PopulateSummedValuation(List<SummedPawnValuation> summed, float strength = 1f, IPawnValuable affecting = null)
	{
		float num = 1f;
		if (affecting != null)
		{
			num = this.GetMultiplier(affecting, strength);
		}
		else
		{
			num = this.Multiplier(strength);
		}
		// A neutral 1 is left out of the list, so no 0% entry is shown.
		if (num == 1f)
		{
			return;
		}
		for (int i = 0; i < summed.Count; i++)
		{
			if (summed[i].reference == this.characterType)
			{
				// SummedPawnValuation is a struct, so the element is copied, changed and written
				// back. Changing it in place through the indexer would not compile.
				SummedPawnValuation value = summed[i];
				value.multiplier *= num;
				summed[i] = value;
				return;
			}
		}
		summed.Add(new SummedPawnValuation(this.characterType, this.characterType.GetName(), num, false));
	}

	public override float GetMultiplier(IPawnValuable valuable, float strength)
	{
		float num = 1f;
		CharacterType characterType = valuable as CharacterType;
		if (characterType != null && characterType == this.characterType)
		{
			return this.Multiplier(strength);
		}
		return num;
	}
}

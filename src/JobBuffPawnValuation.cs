/*
 * Makes a pawn's valuation apply to stat buffs on items that match a job's relevant attribute.
 * Summed entries are keyed by the job and labelled with its name. One overload scores an instanced
 * item by its first matching buff. The other scores a buff definition with no scaling by amount.
 */
using System.Collections.Generic;
using UnityEngine;

public class JobBuffPawnValuation : PawnValuation
{
	public Job job { get; private set; }

	public JobBuffPawnValuation(Pawn pawn, Job job) : base(pawn)
	{
		this.job = job;
	}

	public JobBuffPawnValuation(OctSaveInitializer initializer) : base(initializer)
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
		if (num == 1f)
		{
			return;
		}
		for (int i = 0; i < summed.Count; i++)
		{
			if (summed[i].reference == this.job)
			{
				SummedPawnValuation value = summed[i];
				value.multiplier *= num;
				summed[i] = value;
				return;
			}
		}
		summed.Add(new SummedPawnValuation(this.job, this.job.name, num, false));
	}

	public override float GetMultiplier(IPawnValuable valuable, float strength)
	{
		InstancedItem instancedItem = valuable as InstancedItem;
		if (instancedItem != null && instancedItem.buffs != null)
		{
			// The first StatModifier buff for the job's attribute decides the result, and later
			// matching buffs are ignored.
			foreach (InstancedItemBuff instancedItemBuff in instancedItem.buffs)
			{
				StatModifierInstancedItemBuff statModifierInstancedItemBuff = instancedItemBuff as StatModifierInstancedItemBuff;
				if (statModifierInstancedItemBuff != null && statModifierInstancedItemBuff.statModifierDefinition.statName == this.job.relevantAttribute)
				{
					// The buff's modifier scales the strength, with 5 as the neutral amount. A +5
					// buff keeps the strength, +2.5 halves it and +10 doubles it. Multiplier only
					// damps scales below 1, so any scale of 1 or more gives the full product.
					return this.Multiplier(strength * (statModifierInstancedItemBuff.modifier / 5f));
				}
			}
		}
		return 1f;
	}

	public float GetMultiplier(InstancedItemBuffDefinition buffDef, float strength)
	{
		StatModifierInstancedItemBuffDefinition statModifierInstancedItemBuffDefinition = buffDef as StatModifierInstancedItemBuffDefinition;
		if (statModifierInstancedItemBuffDefinition != null && statModifierInstancedItemBuffDefinition.statName == this.job.relevantAttribute)
		{
			return this.Multiplier(strength);
		}
		return 1f;
	}
}

/*
 * Maps the context kingdom's member count linearly from min to max, capped at 1, and optionally
 * inverted. With the defaults 5 and 10, 8 members score 0.6, or 0.4 inverted. The low end is not
 * floored, so 3 members score -0.4. A missing kingdom, or max not above min, scores 0.
 */
using UnityEngine;

public class MemberRatioOctScriptCondition : OctScriptCondition
{
	public MemberRatioOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
		if (kingdom == null)
		{
			return 0f;
		}
		if (this.max > this.min)
		{
			if (this.inverse)
			{
				return 1f - Mathf.Min(((float)kingdom.members.Count - this.min) / (this.max - this.min), 1f);
			}
			return Mathf.Min(((float)kingdom.members.Count - this.min) / (this.max - this.min), 1f);
		}
		return 0f;
	}

	private bool inverse;

	public string kingdomKey = "kingdom";

	private float min = 5f;

	private float max = 10f;
}

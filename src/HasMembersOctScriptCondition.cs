/*
 * Compares the member count of the kingdom found in the context with count, using the configured
 * comparison. It scores 1 when the comparison holds and 0 otherwise. A missing kingdom or an
 * unrecognised comparison also scores 0. With the defaults GreaterOrEqual and 1, any kingdom that
 * has at least one member scores 1.
 */
using System;

public class HasMembersOctScriptCondition : OctScriptCondition
{
	public HasMembersOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}

	public override float Score(OctScriptContext context)
	{
		Kingdom kingdom = context.GetValue(this.kingdomKey) as Kingdom;
		if (kingdom == null)
		{
			return 0f;
		}
		switch (this.comparison)
		{
		case OctScriptComparison.Less:
			return (kingdom.members.Count >= this.count) ? 0f : 1f;
		case OctScriptComparison.LessOrEqual:
			return (kingdom.members.Count <= this.count) ? 1f : 0f;
		case OctScriptComparison.Equal:
			return (kingdom.members.Count != this.count) ? 0f : 1f;
		case OctScriptComparison.GreaterOrEqual:
			return (kingdom.members.Count >= this.count) ? 1f : 0f;
		case OctScriptComparison.Greater:
			return (kingdom.members.Count <= this.count) ? 0f : 1f;
		default:
			return 0f;
		}
	}

	public string kingdomKey = "kingdom";

	public OctScriptComparison comparison = OctScriptComparison.GreaterOrEqual;

	private int count = 1;
}

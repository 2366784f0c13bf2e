/*
 * OctScriptMomentType adds a list of end conditions, and OctScriptMoment ends on any tick where
 * the product of those scores is positive.
 */
using UnityEngine;
using System.Collections.Generic;

public class OctScriptMomentType : MomentType
{
	public List<OctScriptCondition> end { get; private set; } = new List<OctScriptCondition>();

	public OctScriptMomentType(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}
}

public class OctScriptMoment : Moment
{
	public OctScriptMomentType scriptType { get { return type as OctScriptMomentType; } }

	public OctScriptMoment(MomentType type, OctScriptContext context) : base(type, context)
	{

	}

	public OctScriptMoment(OctSaveInitializer initializer) : base(initializer)
	{

	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		float final = 1.0f;

		// Stops at the first condition that brings the product to zero or less. An empty list
		// leaves it at 1, so the moment ends on its first tick.
		foreach(var script in scriptType.end)
		{
			final *= script.Score(context);

			if(final <= 0.0f)
			{
				break;
			}
		}

		if(final > 0.0f)
		{
			End();
		}
	}
}

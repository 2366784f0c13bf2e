/*
 * MomentType holds the data-defined settings for one kind of moment and registers itself with
 * MomentManager unless it is built for defaults. ScoreDraw and ScoreProc multiply the scores of
 * their conditions, so any condition scoring 0 blocks the moment. ScoreProc also refuses when the
 * type's heartbeats cannot be tapped. MomentTypeData records the last moment of a type that
 * ticked.
 */
using UnityEngine;
using System.Collections.Generic;

public class MomentType : OctDatGlobal
{
	public System.Type momentClass { get; private set; }
	public float avgDaysBetween { get; private set; }
	public float perRollChance;
	public int heartbeats;
	public List<string> tags { get; private set; } = new List<string>();
	public List<OctScriptCondition> draw { get; private set; } = new List<OctScriptCondition>();
	public List<OctScriptCondition> proc { get; private set; } = new List<OctScriptCondition>();
	public List<OctScriptOperation> completeOperations { get; private set; } = new List<OctScriptOperation>();

	public MomentType(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if(!initializer.forDefaults)
		{
			Manager<MomentManager>.Instance.AddMomentType(this);
		}
	}

	public virtual float ScoreDraw(OctScriptContext context, float defaultValue = 0.0f)
	{
		// With no draw conditions the caller's default is returned: 0 from DrawMoment, 1 from
		// TryTriggerMoment.
		if(draw.Count == 0)
		{
			return defaultValue;
		}

		context.SetValue("momentType", this);
		float total = 1.0f;
		for(int i = 0; i < draw.Count; i++)
		{
			total *= draw[i].Score(context);
		}
		return total;
	}

	public virtual float ScoreProc(OctScriptContext context, bool ignoreHeartbeats = false)
	{
		if(heartbeats > 0 && !ignoreHeartbeats && !Manager<MomentManager>.Instance.CanTapHeartbeats(heartbeats))
		{
			OctScript.MaybeTrace("Cannot Tap Heartbeats", this);
			return 0.0f;
		}

		// An empty proc list scores 1.
		float total = 1.0f;
		for(int i = 0; i < proc.Count; i++)
		{
			total *= proc[i].Score(context);
		}
		return total;
	}

	public string GetName()
	{
		return id;
	}
}

public class MomentTypeData
{
	public MomentType type { get; private set; }
	public Moment last;

	public MomentTypeData(MomentType type)
	{
		this.type = type;
	}

	public MomentTypeData(OctSaveInitializer initializer)
	{

	}
}

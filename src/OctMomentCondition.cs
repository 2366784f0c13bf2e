/*
 * These script conditions read or change moment state, and each Score returns 1 or 0.
 * TriggerMoment also tries to start a moment and, on success, stores it in the context.
 */
using UnityEngine;

public class LastMomentWithTagOctScriptCondition : OctScriptCondition
{
	public string tag;
	public float days;

	public LastMomentWithTagOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}

	public override float Score(OctScriptContext context)
	{
		// When no tagged moment exists, LastEndWithTag returns Zero, so the elapsed days count
		// from time zero.
		if((Manager<TimeManager>.Instance.seconds - Manager<MomentManager>.Instance.LastEndWithTag(tag)).value * 1.0f / TimeManager.SecondsPerDay >= days)
		{
			return 1.0f;
		}

		return 0.0f;
	}
}

public class HasHeartbeatsOctScriptCondition : OctScriptCondition
{
	public float heartbeats;

	public HasHeartbeatsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}

	public override float Score(OctScriptContext context)
	{
		return Manager<MomentManager>.Instance.CanTapHeartbeats(heartbeats) ? 1.0f : 0.0f;
	}
}

public class NoTappedHeartbeatsOctScriptCondition : OctScriptCondition
{
	public NoTappedHeartbeatsOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}

	public override float Score(OctScriptContext context)
	{
		return Manager<MomentManager>.Instance.TappedHeartbeats() <= 0.0f ? 1.0f : 0.0f;
	}
}

public class HasMomentOctScriptCondition : OctScriptCondition
{
	public MomentType momentType;
	public string tag;

	public HasMomentOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}

	public override float Score(OctScriptContext context)
	{
		// The tag is checked first; the type is tried only when the tag is null or no tagged
		// moment is live.
		if(tag != null && Manager<MomentManager>.Instance.GetMoment(tag) != null)
		{
			return 1.0f;
		}
		else if(momentType != null && Manager<MomentManager>.Instance.GetMoment(momentType) != null)
		{
			return 1.0f;
		}
		return 0.0f;
	}
}

public class TriggerMomentOctScriptCondition : OctScriptCondition
{
	public MomentType moment;
	public bool forceDraw;
	public bool forceProc;
	public bool ignoreDaysPassed;
	public bool ignoreHeartbeats;
	public string key = "moment";

	public TriggerMomentOctScriptCondition(OctDatGlobalInitializer initializer) : base(initializer)
	{

	}

	public override float Score(OctScriptContext context)
	{
		// Both flags are global and are cleared again below, so they affect only this one
		// TryTriggerMoment call. The heartbeat override works through CanTapHeartbeats, since the
		// call itself passes false.
		if(ignoreHeartbeats)
		{
			Manager<MomentManager>.Instance.SetIgnoreHeartbeats(true);
		}

		if(ignoreDaysPassed)
		{
			Manager<TimeManager>.Instance.SetIgnoreDaysPassed(true);
		}

		Moment moment = Manager<MomentManager>.Instance.TryTriggerMoment(this.moment, context, forceDraw, forceProc, false);
		if(moment != null)
		{
			// Lets later script steps reach the new moment under the configured key.
			context.SetValue(key, moment);
		}

		if(ignoreDaysPassed)
		{
			Manager<TimeManager>.Instance.SetIgnoreDaysPassed(false);
		}

		if(ignoreHeartbeats)
		{
			Manager<MomentManager>.Instance.SetIgnoreHeartbeats(false);
		}

		return moment != null ? 1.0f : 0.0f;
	}
}

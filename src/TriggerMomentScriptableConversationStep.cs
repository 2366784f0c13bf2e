using UnityEngine;
using System;

public class TriggerMomentScriptableConversationStep : ScriptableConversationStep
{
	///<summary>Moment to draw and proc.</summary>
	public MomentType moment
	{
		get;
		private set;
	}

	///<summary>Draw regardless of draw weights and conditions of the moment.</summary>
	public bool forceDraw
	{
		get;
		private set;
	}

	///<summary>Ignore proc weights and conditions of the moment.</summary>
	public bool forceProc
	{
		get;
		private set;
	}

	///<summary>Whether to ignore heartbeat effects on the moment.</summary>
	public bool ignoreHeartbeats
	{
		get;
		private set;
	}

	public TriggerMomentScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	/// <summary>
	/// Tries every tick until the moment triggers. Only then does the step move on. A null moment
	/// moves on at once.
	/// </summary>
	public override void Tick(ScriptableConversationInstance instance)
	{
		base.Tick(instance);

		if(moment != null)
		{
			if(Manager<MomentManager>.Instance.TryTriggerMoment(moment, instance.context, forceDraw, forceProc, ignoreHeartbeats) != null)
			{
				instance.Progress();
			}
		}
		else
		{
			instance.Progress();
		}
	}
}

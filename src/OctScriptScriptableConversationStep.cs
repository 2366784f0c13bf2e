using UnityEngine;
using System;

/// <summary>
/// Runs the script only when it is set and scores above zero for the context, then advances in
/// every case.
/// </summary>
public class OctScriptScriptableConversationStep : ScriptableConversationStep
{
	public OctScript script;

	public OctScriptScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		if((script != null) && (script.Score(instance.context) > 0f))
		{
			script.Execute(instance.context);
		}

		instance.Progress();
	}
}

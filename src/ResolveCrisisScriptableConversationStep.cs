using UnityEngine;

/// <summary>
/// Resolves the crisis stored in the context under "crisis" with the configured resolution; with no
/// crisis it does nothing.
/// </summary>
public class ResolveCrisisScriptableConversationStep : ScriptableConversationStep
{
	public string resolution;	///<summary>Resolution to use.</summary>

	public ResolveCrisisScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Crisis crisis = instance.context.GetValue("crisis") as Crisis;
		if(crisis != null)
		{
			crisis.Resolve(resolution);
		}
	}
}

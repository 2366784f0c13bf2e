using UnityEngine;
using System;

/// <summary>
/// Creates a PreventedLeavingInformation for the context pawn if it is present, then advances; the
/// object is not stored here.
/// </summary>
public class PreventedLeavingScriptableConversationStep : ScriptableConversationStep
{
	public string pawn = "pawn";

	public PreventedLeavingScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn pawnValue = instance.context.GetValue(pawn) as Pawn;
		if(pawnValue != null)
		{
			new PreventedLeavingInformation(pawnValue);
		}

		instance.Progress();
	}
}

using UnityEngine;
using System;

/// <summary>
/// Creates a PreventedJoiningInformation between the context ruler and pawn when both are present,
/// then advances in every case; this step does not keep the new object.
/// </summary>
public class PreventedJoiningScriptableConversationStep : ScriptableConversationStep
{
	public string pawn = "pawn";
	public string ruler = "ruler";

	public PreventedJoiningScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn pawnValue = instance.context.GetValue(pawn) as Pawn;
		if(pawnValue != null)
		{
			Pawn rulerValue = instance.context.GetValue(ruler) as Pawn;
			if(rulerValue != null)
			{
				new PreventedJoiningInformation(rulerValue, pawnValue);
			}
		}

		instance.Progress();
	}
}

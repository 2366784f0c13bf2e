/*
 * Frees the context pawn, naming the pawn under the by key as the one who freed it, and then
 * advances; a missing pawn skips the transfer, while a missing ruler is passed on as null.
 */
using UnityEngine;
using System;

public class FreeScriptableConversationStep : ScriptableConversationStep
{
	public string pawn = "pawn";
	public string by = "ruler";

	public FreeScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn rulerValue = instance.context.GetValue(by) as Pawn;
		Pawn pawnValue = instance.context.GetValue(pawn) as Pawn;
		if(pawnValue != null)
		{
			pawnValue.Transfer(PawnTransferReason.Freed, null, PawnTitleType.None, null, rulerValue);
		}

		instance.Progress();
	}
}

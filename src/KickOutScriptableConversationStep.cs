using UnityEngine;
using System;

/// <summary>
/// Expels the context pawn with no new kingdom or title and then advances; a missing pawn is
/// skipped.
/// </summary>
public class KickOutScriptableConversationStep : ScriptableConversationStep
{
	public string pawn = "pawn";

	public KickOutScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn pawnValue = instance.context.GetValue(pawn) as Pawn;
		if(pawnValue != null)
		{
			pawnValue.Transfer(PawnTransferReason.KickedOut, null, PawnTitleType.None);
		}

		instance.Progress();
	}
}

using UnityEngine;
using System;

/// <summary>
/// Moves the context pawn into the kingdom of the pawn under the ruler key as a noble, using the
/// configured reason. If either pawn is missing nothing changes, and the conversation advances
/// either way.
/// </summary>
public class JoinScriptableConversationStep : ScriptableConversationStep
{
	public string pawn = "pawn";
	public string ruler = "ruler";
	public PawnTransferReason reason = PawnTransferReason.Joined;

	public JoinScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn pawnValue = instance.context.GetValue(pawn) as Pawn;
		if(pawnValue != null)
		{
			Pawn rulerValue = instance.context.GetValue(ruler) as Pawn;
			if(rulerValue != null)
			{
				pawnValue.Transfer(reason, rulerValue.title.kingdom, PawnTitleType.Noble);
			}
		}

		instance.Progress();
	}
}

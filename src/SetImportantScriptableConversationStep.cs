using UnityEngine;
using System;

/// <summary>
/// Marks or clears importance on the pawn read by pawnKey, as important says, then advances; a key
/// that does not resolve to a pawn changes nothing.
/// </summary>
public class SetImportantScriptableConversationStep : ScriptableConversationStep
{
	public string pawnKey
	{
		get;
		private set;
	}

	public bool important
	{
		get;
		private set;
	}

	public SetImportantScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		Pawn pawnSubject;
		if((pawnSubject = instance.context.GetValue(pawnKey) as Pawn) != null)
		{
			if(important)
			{
				pawnSubject.MarkImportant();
			}
			else
			{
				pawnSubject.ClearImportant();
			}
		}

		instance.Progress();
	}
}

/*
 * Sets a diorama character's equipped torch lit or out and drawn or stowed, then regenerates the
 * character's diorama instance. The key must name a pawn in the active diorama's context, that
 * pawn must have a diorama instance, and it must have an equipped torch, or nothing changes.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Diorama")]
	[Tooltip("Control Diorama Character Torch.")]
	public class UpdateDioramaCharacterTorch : FsmStateAction
	{
		[Tooltip("Character Key")]
		public string key;
		public bool lit;
		public bool drawn;

		public override void Reset()
		{
			this.key = null;
			this.lit = false;
			this.drawn = false;
		}

		public override void OnEnter()
		{
			bool flag = this.key == null || DioramaBooth.Instance.dioramaBeh == null;
			if (!flag)
			{
				Pawn pawn = DioramaBooth.Instance.dioramaBeh.context.GetValue(this.key) as Pawn;
				bool flag2 = pawn != null;
				if (flag2)
				{
					DioramaCharacterInstance speaker = DioramaBooth.Instance.dioramaBeh.GetSpeaker(pawn);
					bool flag3 = speaker != null;
					if (flag3)
					{
						TorchStackedItem torchStackedItem = pawn.character.inventory.GetEquipped("Torch") as TorchStackedItem;
						bool flag4 = torchStackedItem != null;
						if (flag4)
						{
							// Lighting and drawing are set independently, so a torch can be lit
							// while stowed or drawn while out.
							if (this.lit)
							{
								torchStackedItem.Light();
							}
							else
							{
								torchStackedItem.PutOut();
							}
							if (this.drawn)
							{
								pawn.character.inventory.Draw("Torch");
							}
							else
							{
								pawn.character.inventory.Stow("Torch");
							}
							// Called once after both inventory changes, so the instance is rebuilt
							// from the final lit and drawn state.
							speaker.Regenerate(false);
						}
					}
				}
			}
		}
	}
}

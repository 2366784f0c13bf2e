/*
 * Sets Unity's sky, equator and ground ambient colours all to one FSM colour. With everyFrame off,
 * the colour is applied once on entry and the action finishes. With it on, entry does nothing and
 * each update reapplies the colour, so changes to the colour variable take effect.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Lighting")]
	[Tooltip("Set Ambient Lighting Color.")]
	public class SetAmbientColor : FsmStateAction
	{
		[Tooltip("Color")]
		public FsmColor color;
		[Tooltip("Check this box to preform this action every frame.")]
		public FsmBool everyFrame;

		public override void Reset()
		{
			this.color = Color.black;
			this.everyFrame = false;
		}

		public override void OnEnter()
		{
			bool flag = !this.everyFrame.Value;
			if (flag)
			{
				this.SetAmbientAction();
				base.Finish();
			}
		}

		public override void OnUpdate()
		{
			bool value = this.everyFrame.Value;
			if (value)
			{
				this.SetAmbientAction();
			}
		}

		private void SetAmbientAction()
		{
			RenderSettings.ambientSkyColor = this.color.Value;
			RenderSettings.ambientEquatorColor = this.color.Value;
			RenderSettings.ambientGroundColor = this.color.Value;
		}
	}
}

/*
 * Stops the effect on a given game object through its EffectBehavior component. Nothing happens
 * when the variable, its object or that component is missing.
 */
using HutongGames.PlayMaker;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Oct Effect")]
	[Tooltip("Stop An Oct Effect.")]
	public class StopOctEffect : FsmStateAction
	{
		[Tooltip("GO")]
		public FsmGameObject gameObject;

		public override void Reset()
		{
			this.gameObject = null;
		}

		public override void OnEnter()
		{
			bool flag = this.gameObject == null || this.gameObject.Value == null;
			if (!flag)
			{
				EffectBehavior component = this.gameObject.Value.GetComponent<EffectBehavior>();
				bool flag2 = component != null;
				if (flag2)
				{
					component.effect.Stop();
				}
			}
		}
	}
}

/*
 * Spawns an effect chosen by id at the parent object's position, matches the parent's scale,
 * parents the effect to it and stores the effect's game object in an FSM variable. The action does
 * nothing without a variable and a live parent, or when the id names no effect type.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Oct Effect")]
	[Tooltip("Start An Oct Effect.")]
	public class PlayOctEffect : FsmStateAction
	{
		[Tooltip("Effect Oct Id")]
		public string id;
		[Tooltip("Parent")]
		public FsmGameObject parent;
		[Tooltip("Variable to store in")]
		public FsmVar variable;

		public override void Reset()
		{
			this.id = null;
			this.variable = null;
		}

		public override void OnEnter()
		{
			bool flag = this.variable == null || this.parent == null || this.parent.Value == null;
			if (!flag)
			{
				EffectType effectType = Manager<EffectsManager>.Instance.GetEffectTypeById(this.id);
				bool flag2 = effectType != null;
				if (flag2)
				{
					EffectActor effectActor = Manager<EffectsManager>.Instance.InstanceEffect(effectType, parent.Value.transform.position);
					// The parent's local scale is copied before parenting, and SetParent's true
					// argument keeps the effect's current world position, rotation and scale.
					effectActor.SetScale(this.parent.Value.transform.localScale);
					effectActor.SetUnscaledTime(true);
					effectActor.effectBeh.SetDestroyActorOnDestroy(true);
					effectActor.effectBeh.transform.SetParent(this.parent.Value.transform, true);
					this.variable.SetValue(effectActor.behavior.gameObject);
				}
			}
		}
	}
}

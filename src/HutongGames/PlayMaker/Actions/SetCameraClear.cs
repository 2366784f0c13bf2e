/*
 * Sets a camera's clear flags and background colour from FSM values. The camera is taken from the
 * owner or a chosen object. With everyFrame off, the values are applied once on entry and the
 * action finishes. With it on, they are reapplied on every update.
 */
using System;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Camera")]
	[Tooltip("Set Camera Clear Flags.")]
	public class SetCameraClear : FsmStateAction
	{
		[ObjectType(typeof(CameraClearFlags))]
		public FsmEnum clear;
		[Tooltip("Color")]
		public FsmColor color;
		[RequiredField]
		[CheckForComponent(typeof(Camera))]
		public FsmOwnerDefault gameObject;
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
				this.SetCameraClearAction();
				base.Finish();
			}
		}

		public override void OnUpdate()
		{
			bool value = this.everyFrame.Value;
			if (value)
			{
				this.SetCameraClearAction();
			}
		}

		private void SetCameraClearAction()
		{
			// The target is resolved on each call, so a missing object or one without a Camera is
			// skipped silently rather than raising an error.
			GameObject ownerDefaultTarget = base.Fsm.GetOwnerDefaultTarget(this.gameObject);
			bool flag = ownerDefaultTarget != null;
			if (flag)
			{
				Camera component = ownerDefaultTarget.GetComponent<Camera>();
				bool flag2 = component != null;
				if (flag2)
				{
					// The ObjectType attribute on clear limits its editor value to
					// CameraClearFlags, so this cast maps the stored enum back to that type.
					component.clearFlags = (CameraClearFlags)this.clear.Value;
					component.backgroundColor = this.color.Value;
				}
			}
		}
	}
}

/*
 * Forwards a ScrollRect's position changes to the FSM as a UI Vector2 event, storing the new value
 * in the event data first. Initialize adds the listener once and uses this object's ScrollRect
 * when none is assigned. OnDisable removes the listener and resets the initialized flag.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HutongGames.PlayMaker
{
	[AddComponentMenu("PlayMaker/UI/UI Vector2 Value Changed Event")]
	public class PlayMakerUiVector2ValueChangedEvent : PlayMakerUiEventBase
	{
		public ScrollRect scrollRect;

		protected override void Initialize()
		{
			if (this.initialized)
			{
				return;
			}
			this.initialized = true;
			if (this.scrollRect == null)
			{
				this.scrollRect = base.GetComponent<ScrollRect>();
			}
			if (this.scrollRect != null)
			{
				this.scrollRect.onValueChanged.AddListener(new UnityAction<Vector2>(this.OnValueChanged));
			}
		}

		protected void OnDisable()
		{
			this.initialized = false;
			if (this.scrollRect != null)
			{
				// The new delegate equals the one added in Initialize because it targets the same
				// method and instance.
				this.scrollRect.onValueChanged.RemoveListener(new UnityAction<Vector2>(this.OnValueChanged));
			}
		}

		private void OnValueChanged(Vector2 value)
		{
			Fsm.EventData.Vector2Data = value;
			base.SendEvent(FsmEvent.UiVector2ValueChanged);
		}
	}
}

/*
 * Forwards a dropdown's value changes to the FSM as a UI int event, putting the new index in the
 * event data first. Initialize subscribes once and uses this object's Dropdown if none was
 * assigned. OnDisable unsubscribes and clears the flag, so the next Initialize subscribes again.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HutongGames.PlayMaker
{
	[AddComponentMenu("PlayMaker/UI/UI Int Value Changed Event")]
	public class PlayMakerUiIntValueChangedEvent : PlayMakerUiEventBase
	{
		public Dropdown dropdown;

		protected override void Initialize()
		{
			if (this.initialized)
			{
				return;
			}
			this.initialized = true;
			if (this.dropdown == null)
			{
				this.dropdown = base.GetComponent<Dropdown>();
			}
			if (this.dropdown != null)
			{
				this.dropdown.onValueChanged.AddListener(new UnityAction<int>(this.OnValueChanged));
			}
		}

		protected void OnDisable()
		{
			this.initialized = false;
			if (this.dropdown != null)
			{
				// A new delegate for the same method and instance compares equal, so this removes
				// the listener added in Initialize.
				this.dropdown.onValueChanged.RemoveListener(new UnityAction<int>(this.OnValueChanged));
			}
		}

		private void OnValueChanged(int value)
		{
			Fsm.EventData.IntData = value;
			base.SendEvent(FsmEvent.UiIntValueChanged);
		}
	}
}

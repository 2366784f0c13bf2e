/*
 * Turns pointer click, down, enter, exit and up callbacks from the Unity event system into the
 * matching FSM UI events. Each handler first stores the pointer data in the static field on
 * UiGetLastPointerDataInfo, so actions reacting to the event can read it. That field holds only
 * the latest data, whichever handler set it.
 */
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HutongGames.PlayMaker
{
	[AddComponentMenu("PlayMaker/UI/UI Pointer Events")]
	public class PlayMakerUiPointerEvents : PlayMakerUiEventBase, IPointerClickHandler, IEventSystemHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler
	{
		public void OnPointerClick(PointerEventData eventData)
		{
			// Set before sending so the data is already in place when the event is handled.
			UiGetLastPointerDataInfo.lastPointerEventData = eventData;
			base.SendEvent(FsmEvent.UiPointerClick);
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			UiGetLastPointerDataInfo.lastPointerEventData = eventData;
			base.SendEvent(FsmEvent.UiPointerDown);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			UiGetLastPointerDataInfo.lastPointerEventData = eventData;
			base.SendEvent(FsmEvent.UiPointerEnter);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			UiGetLastPointerDataInfo.lastPointerEventData = eventData;
			base.SendEvent(FsmEvent.UiPointerExit);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			UiGetLastPointerDataInfo.lastPointerEventData = eventData;
			base.SendEvent(FsmEvent.UiPointerUp);
		}
	}
}

// Stand-in for the PlayMaker plug-in (HutongGames.PlayMaker): the action base, variables, events and attributes the game's own actions use. No state machine runs here.
using System;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>A scene's state machine: holds its variables and current state name; events go nowhere.</summary>
public class PlayMakerFSM : MonoBehaviour
{
	public string ActiveStateName { get; set; }
	public FsmVariables FsmVariables { get; } = new FsmVariables();

	public void SendEvent(string eventName) { }
}

namespace HutongGames.PlayMaker
{
	public class Fsm
	{
		public static FsmEventData EventData { get; set; } = new FsmEventData();

		/// <summary>No state machine owns a GameObject here.</summary>
		public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) => null;
	}

	public class FsmEventData
	{
		public int IntData;
		public Vector2 Vector2Data;
	}

	public class FsmEvent
	{
		public static FsmEvent UiIntValueChanged = new FsmEvent();
		public static FsmEvent UiPointerClick = new FsmEvent();
		public static FsmEvent UiPointerDown = new FsmEvent();
		public static FsmEvent UiPointerEnter = new FsmEvent();
		public static FsmEvent UiPointerExit = new FsmEvent();
		public static FsmEvent UiPointerUp = new FsmEvent();
		public static FsmEvent UiVector2ValueChanged = new FsmEvent();
	}

	public class FsmVariables
	{
		/// <summary>The state machine has no variables here.</summary>
		public FsmGameObject GetFsmGameObject(string name) => null;
	}

	public abstract class NamedVariable { }

	public class FsmBool : NamedVariable
	{
		public bool Value { get; set; }
		public static implicit operator FsmBool(bool value) => new FsmBool { Value = value };
	}

	public class FsmColor : NamedVariable
	{
		public Color Value { get; set; }
		public static implicit operator FsmColor(Color value) => new FsmColor { Value = value };
	}

	public class FsmEnum : NamedVariable
	{
		public Enum Value { get; set; }
	}

	public class FsmGameObject : NamedVariable
	{
		public GameObject Value { get; set; }
	}

	public class FsmOwnerDefault { }

	public class FsmVar
	{
		object value;

		public void SetValue(object value) { this.value = value; }
	}

	public abstract class FsmStateAction
	{
		public Fsm Fsm { get; set; }

		public virtual void Reset() { }
		public virtual void OnEnter() { }
		public virtual void OnUpdate() { }
		public void Finish() { }
	}

	/// <summary>Base of the components that turn uGUI events into state machine events.</summary>
	public class PlayMakerUiEventBase : MonoBehaviour
	{
		protected bool initialized;

		protected void OnEnable() { Initialize(); }
		protected virtual void Initialize() { }
		protected void SendEvent(FsmEvent fsmEvent) { }
	}

	public sealed class ActionCategoryAttribute : Attribute { public ActionCategoryAttribute(string category) { } }
	public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string text) { } }
	public sealed class RequiredFieldAttribute : Attribute { }
	public sealed class CheckForComponentAttribute : Attribute { public CheckForComponentAttribute(Type type) { } }
	public sealed class ObjectTypeAttribute : Attribute { public ObjectTypeAttribute(Type type) { } }
}

namespace HutongGames.PlayMaker.Actions
{
	public class UiGetLastPointerDataInfo : FsmStateAction
	{
		public static PointerEventData lastPointerEventData;
	}
}

// Stand-in for the PlayMaker plug-in (HutongGames.PlayMaker): a state machine component that runs states of the game's own actions (entry, each frame, FINISHED and event transitions), its named variables, the action base, events and attributes.
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A scene's state machine: enters its start state when enabled, updates the active state's actions each frame and
/// moves between states on events.
/// </summary>
public class PlayMakerFSM : MonoBehaviour
{
	public Fsm Fsm { get; } = new Fsm();
	public string ActiveStateName => Fsm.ActiveStateName;
	public FsmVariables FsmVariables => Fsm.Variables;

	public void SendEvent(string eventName) => Fsm.Event(eventName);

	void OnEnable()
	{
		Fsm.Owner = this;
		Fsm.Start();
	}

	void Update() => Fsm.Update();
}

namespace HutongGames.PlayMaker
{
	/// <summary>The running machine: its states, the active one, its variables and its owner.</summary>
	public class Fsm
	{
		public static FsmEventData EventData { get; set; } = new FsmEventData();

		public MonoBehaviour Owner { get; set; }
		public GameObject GameObject => Owner != null ? Owner.gameObject : null;
		public FsmVariables Variables { get; } = new FsmVariables();
		public List<FsmState> States { get; } = new List<FsmState>();
		public string StartState { get; set; }
		public FsmState ActiveState { get; private set; }
		public string ActiveStateName => ActiveState?.Name;

		/// <summary>The owner's GameObject, or the one the action names.</summary>
		public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) =>
			ownerDefault.OwnerOption == OwnerDefaultOption.UseOwner ? GameObject : ownerDefault.GameObject?.Value;

		public void Start() => EnterState(StartState);

		/// <summary>Takes the active state's transition for this event, if it has one.</summary>
		public void Event(string eventName)
		{
			var transition = ActiveState?.Transitions.Find(t => t.EventName == eventName);
			if (transition != null)
				EnterState(transition.ToState);
		}

		/// <summary>OnUpdate of the active state's unfinished actions, then FINISHED once all are finished.</summary>
		public void Update()
		{
			var state = ActiveState;
			if (state == null)
				return;
			foreach (var action in state.Actions)
				if (!action.Finished && ActiveState == state)
					action.OnUpdate();
			if (ActiveState == state)
				FinishIfDone(state);
		}

		void EnterState(string name)
		{
			var state = ActiveState = States.Find(s => s.Name == name);
			if (state == null)
				return;
			foreach (var action in state.Actions)
			{
				action.Fsm = this;
				action.Finished = false;
			}
			foreach (var action in state.Actions)
				if (ActiveState == state)
					action.OnEnter();
			if (ActiveState == state)
				FinishIfDone(state);
		}

		void FinishIfDone(FsmState state)
		{
			if (state.Actions.TrueForAll(a => a.Finished))
				Event("FINISHED");
		}
	}

	/// <summary>A state: the actions it runs and where its events lead.</summary>
	public class FsmState
	{
		public string Name { get; set; }
		public List<FsmStateAction> Actions { get; } = new List<FsmStateAction>();
		public List<FsmTransition> Transitions { get; } = new List<FsmTransition>();
	}

	public class FsmTransition
	{
		public string EventName { get; set; }
		public string ToState { get; set; }
	}

	public class FsmEventData
	{
		public int IntData;
		public Vector2 Vector2Data;
	}

	public class FsmEvent
	{
		public string Name { get; }
		public FsmEvent(string name) { Name = name; }

		public static FsmEvent UiIntValueChanged = new FsmEvent("UI INT VALUE CHANGED");
		public static FsmEvent UiPointerClick = new FsmEvent("UI POINTER CLICK");
		public static FsmEvent UiPointerDown = new FsmEvent("UI POINTER DOWN");
		public static FsmEvent UiPointerEnter = new FsmEvent("UI POINTER ENTER");
		public static FsmEvent UiPointerExit = new FsmEvent("UI POINTER EXIT");
		public static FsmEvent UiPointerUp = new FsmEvent("UI POINTER UP");
		public static FsmEvent UiVector2ValueChanged = new FsmEvent("UI VECTOR2 VALUE CHANGED");
	}

	/// <summary>The machine's named variables; an action's field holding one of them shares its value.</summary>
	public class FsmVariables
	{
		public List<FsmGameObject> GameObjectVariables { get; } = new List<FsmGameObject>();

		public FsmGameObject GetFsmGameObject(string name) => GameObjectVariables.Find(v => v.Name == name);
	}

	public abstract class NamedVariable
	{
		public string Name { get; set; }
		public abstract object RawValue { get; set; }
	}

	public class FsmBool : NamedVariable
	{
		public bool Value { get; set; }
		public override object RawValue { get => Value; set => Value = (bool)value; }
		public static implicit operator FsmBool(bool value) => new FsmBool { Value = value };
	}

	public class FsmColor : NamedVariable
	{
		public Color Value { get; set; }
		public override object RawValue { get => Value; set => Value = (Color)value; }
		public static implicit operator FsmColor(Color value) => new FsmColor { Value = value };
	}

	public class FsmEnum : NamedVariable
	{
		public Enum Value { get; set; }
		public override object RawValue { get => Value; set => Value = (Enum)value; }
	}

	public class FsmGameObject : NamedVariable
	{
		public GameObject Value { get; set; }
		public override object RawValue { get => Value; set => Value = (GameObject)value; }
	}

	public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

	/// <summary>The GameObject an action works on: the machine's owner, or a given one.</summary>
	public class FsmOwnerDefault
	{
		public OwnerDefaultOption OwnerOption { get; set; }
		public FsmGameObject GameObject { get; set; }
	}

	/// <summary>A reference to one of the machine's variables, written through SetValue.</summary>
	public class FsmVar
	{
		public NamedVariable NamedVar { get; }

		public FsmVar(NamedVariable variable) { NamedVar = variable; }

		public void SetValue(object value) { NamedVar.RawValue = value; }
	}

	public abstract class FsmStateAction
	{
		public Fsm Fsm { get; set; }
		public bool Finished { get; internal set; }

		public virtual void Reset() { }
		public virtual void OnEnter() { }
		public virtual void OnUpdate() { }
		public void Finish() { Finished = true; }
	}

	/// <summary>Base of the components that turn uGUI events into events of the state machines on their GameObject.</summary>
	public class PlayMakerUiEventBase : MonoBehaviour
	{
		protected bool initialized;

		protected void OnEnable() { Initialize(); }
		protected virtual void Initialize() { }

		protected void SendEvent(FsmEvent fsmEvent)
		{
			foreach (var fsm in GetComponents<PlayMakerFSM>())
				fsm.SendEvent(fsmEvent.Name);
		}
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

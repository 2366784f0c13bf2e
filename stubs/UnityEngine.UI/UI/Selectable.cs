// Stand-in for Unity's uGUI package (UnityEngine.UI): the controls (Selectable, Slider, Dropdown, InputField, ScrollRect).
// They hold their values; Slider clamps its value to its range and reports changes through onValueChanged.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		public bool interactable { get; set; } = true;
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		float m_MinValue, m_MaxValue = 1f, m_Value;

		public SliderEvent onValueChanged { get; set; } = new SliderEvent();

		public float minValue { get => m_MinValue; set { m_MinValue = value; this.value = m_Value; } }
		public float maxValue { get => m_MaxValue; set { m_MaxValue = value; this.value = m_Value; } }

		/// <summary>Clamped to [minValue, maxValue]; a change is reported through onValueChanged.</summary>
		public float value
		{
			get => m_Value;
			set
			{
				float clamped = Mathf.Clamp(value, m_MinValue, m_MaxValue);
				if (clamped == m_Value) return;
				m_Value = clamped;
				onValueChanged.Invoke(clamped);
			}
		}
	}

	public class Dropdown : Selectable
	{
		public class DropdownEvent : UnityEvent<int> { }

		public Text captionText { get; set; }
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
	}

	public class InputField : Selectable
	{
		public string text { get; set; } = "";
	}

	public class ScrollRect : UIBehaviour
	{
		public class ScrollRectEvent : UnityEvent<Vector2> { }

		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
	}
}

// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard the scripts read. No device here, so no key is pressed unless a test sets it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
	public abstract class InputControl
	{
		public string displayName { get; protected set; }
		public string shortDisplayName { get; protected set; }
	}

	public class InputDevice : InputControl { }

	public class Keyboard : InputDevice
	{
		/// <summary>One control per key from Space to OEM5, in Key order (Unity has no control for None or IMESelected).</summary>
		readonly KeyControl[] keys = new KeyControl[(int)Key.OEM5];

		public static Keyboard current { get; } = new Keyboard();

		public Keyboard()
		{
			displayName = "Keyboard";
			for (var i = 0; i < keys.Length; i++) keys[i] = new KeyControl((Key)(i + 1));
		}

		public string keyboardLayout { get; set; }
		public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
		public KeyControl this[Key key] => keys[(int)key - 1];
		public KeyControl leftAltKey => this[Key.LeftAlt];
		public KeyControl leftCtrlKey => this[Key.LeftCtrl];
	}
}

namespace UnityEngine.InputSystem.Controls
{
	public class ButtonControl : InputControl
	{
		public bool isPressed { get; set; }
		public bool wasPressedThisFrame { get; set; }
		public bool wasReleasedThisFrame { get; set; }
	}

	public class KeyControl : ButtonControl
	{
		public KeyControl(Key key)
		{
			keyCode = key;
			// The enum's name for the key (ToString may give an alias such as AltGr for the keys that have one).
			displayName = key == Key.RightAlt ? "RightAlt" : key == Key.LeftMeta ? "LeftMeta" : key == Key.RightMeta ? "RightMeta" : key.ToString();
		}

		public Key keyCode { get; }
	}
}

namespace UnityEngine.InputSystem.Utilities
{
	public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
	{
		readonly TValue[] array;

		public ReadOnlyArray(TValue[] array) { this.array = array; }

		public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)array).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace UnityEngine.InputSystem.UI
{
	internal static class NamespacePlaceholder { }
}

using UnityEngine;

/// <summary>
/// Applies an animated Color value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIColorAnimationDelegate(Color value);

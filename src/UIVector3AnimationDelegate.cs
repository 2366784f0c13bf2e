using UnityEngine;

/// <summary>
/// Applies an animated Vector3 value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIVector3AnimationDelegate(Vector3 value);

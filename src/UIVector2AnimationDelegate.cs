using UnityEngine;

/// <summary>
/// Applies an animated Vector2 value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIVector2AnimationDelegate(Vector2 value);

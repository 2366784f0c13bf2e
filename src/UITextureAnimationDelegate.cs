using UnityEngine;

/// <summary>
/// Applies an animated Texture value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UITextureAnimationDelegate(Texture value);

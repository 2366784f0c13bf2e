/// <summary>
/// Applies an animated float value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIFloatAnimationDelegate(float value);

/// <summary>
/// Applies an animated string value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIStringAnimationDelegate(string value);

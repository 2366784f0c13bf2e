/// <summary>
/// Applies an animated int value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIIntAnimationDelegate(int value);

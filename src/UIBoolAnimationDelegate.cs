/// <summary>
/// Applies an animated bool value to a UI element; fluent setters fit, so it returns the element.
/// </summary>
public delegate UIElementBaseBehavior UIBoolAnimationDelegate(bool value);

/// <summary>
/// Told the text of an input box when it changes or editing ends. Multicast.
/// </summary>
public delegate void UIInputBoxBehaviorHandler(string value);

/// <summary>
/// Called when a window closes.
/// </summary>
public delegate void WindowCallback();

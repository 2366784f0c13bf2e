/// <summary>
/// Called with a scriptable conversation instance, as when it is destroyed.
/// </summary>
public delegate void ScriptableConversationInstanceDelegate(ScriptableConversationInstance instance);

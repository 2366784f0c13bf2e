/// <summary>
/// Pairs a key binding setting with the action to run for it.
/// </summary>
public struct HotKey {

    public KeyBindingSettingDefinition key;
    public System.Action callback;

    public HotKey(KeyBindingSettingDefinition key, System.Action callback) {
        this.key = key;
        this.callback = callback;
    }

}

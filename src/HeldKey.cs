/// <summary>
/// Tracks one held key binding: its definition, a float length and a triggered flag.
/// </summary>
public struct HeldKey
{
	public KeyBindingSettingDefinition key;

	public float length;

	public bool triggered;
}

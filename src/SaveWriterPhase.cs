/// <summary>
/// The phases of writing a save, in order: object bodies, then creation records, then delegates.
/// </summary>
public enum SaveWriterPhase
{
	SerializeObjects,
	CreateObjects,
	CreateDelegates
}

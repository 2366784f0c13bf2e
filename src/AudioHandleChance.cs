/// <summary>
/// One audio of a group with its relative chance of being picked.
/// </summary>
public class AudioHandleChance
{
	public IAudioHandle audio;

	public float chance;
}

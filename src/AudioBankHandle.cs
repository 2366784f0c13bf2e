/// <summary>
/// One named entry of an audio bank.
/// </summary>
public class AudioBankHandle
{
	public string name;

	public IAudioHandle handle;
}

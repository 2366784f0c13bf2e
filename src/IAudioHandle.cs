/// <summary>
/// Audio handle contract: resolve to an AudioClipPath, check CanPlay, and report Played afterwards.
/// </summary>
public interface IAudioHandle
{
	AudioClipPath Resolve();

	void Played();

	bool CanPlay();
}

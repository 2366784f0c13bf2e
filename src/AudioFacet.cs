/*
 * Actor facet that forwards voice playback, voice checks and stops to the actor's behavior. While
 * there is no behavior it does nothing and reports voices as inactive.
 */
using UnityEngine;

public class AudioFacet : Facet
{
	public AudioFacet(OctSaveInitializer initializer)
		: base(initializer) { }

	public AudioFacet(Actor actor)
		: base(actor) { }

	public override void Destroyed()
	{
		// Every voice stops when the facet is destroyed.
		if (actor.behavior != null)
			actor.behavior.StopAllVoices();
		base.Destroyed();
	}

	public void PlayAudio(IAudioHandle audio, string voice, bool loop = false, float volume = 1.0f)
	{
		if (audio == null)
			return;
		if (actor.behavior == null)
			return;
		actor.behavior.PlayAudio(audio, voice, loop, volume);
	}

	public bool IsVoiceActive(string voice)
	{
		if (actor.behavior == null)
			return false;
		return actor.behavior.IsVoiceActive(voice);
	}

	public void StopVoice(string voice)
	{
		if (actor.behavior == null)
			return;
		actor.behavior.StopVoice(voice);
	}
}

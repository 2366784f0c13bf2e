using UnityEngine;

/// <summary>
/// An audio source an actor's behaviour keeps for one named voice.
/// </summary>
public class ActorVoice
{
	public AudioSource source;

	public string voice;
}

/*
 * A weighted random group of audio handles that is itself a handle, so groups can nest. Resolving
 * picks one playable member and adds the group to the front of that member's path. Playing that
 * path then updates the cooldowns of both the group and the clip.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioHandles : OctDatGlobal, IAudioHandle
{
	private List<AudioHandleChance> audioChances = new List<AudioHandleChance>();

	public float globalCooldown { get; private set; }
	public float lastPlayed { get; private set; }

	public AudioHandles(OctDatGlobalInitializer initializer)
		: base(initializer) { }

	public void AddAudio(IAudioHandle audio, float chance)
	{
		AudioHandleChance handle = new AudioHandleChance();
		handle.audio = audio;
		handle.chance = chance;
		audioChances.Add(handle);
	}

	public AudioClipPath Resolve()
	{
		if (!CanPlay())
			return null;

		float totalChance = 0.0f;
		AudioClipPath resolved = null;
		// A one-pass weighted choice: each playable entry replaces the current pick with
		// probability weight divided by running total. With weights 1 and 3, the second replaces
		// the first with probability 3/4.
		for (int i = 0; i < audioChances.Count; i++)
		{
			if (audioChances[i].audio != null && audioChances[i].audio.CanPlay())
			{
				totalChance += audioChances[i].chance;
				if (Random.value * totalChance <= audioChances[i].chance)
				{
					if (resolved != null)
					{
						// A path that is replaced is freed back to the pool.
						resolved.Free();
						resolved = null;
					}
					resolved = audioChances[i].audio.Resolve();
					if (resolved != null)
						resolved.InsertHandle(this);
				}
			}
		}
		return resolved;
	}

	public void Played()
	{
		lastPlayed = Time.realtimeSinceStartup;
	}

	public bool CanPlay()
	{
		// The group can play only if its own cooldown has passed and at least one member can play.
		if (Time.realtimeSinceStartup - lastPlayed < globalCooldown)
			return false;

		foreach (var chance in audioChances)
		{
			if (chance.audio != null && chance.audio.CanPlay())
				return true;
		}
		return false;
	}
}

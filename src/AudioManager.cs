/*
 * Caches clip handles by path and settings, plays one-shot sounds through a pool of reusable
 * AudioSources, and fades the looping ambient track each tick. Ambient picks the override first,
 * then the weather track, then the day or night track. A disable counter blocks every choice
 * except the override. Switching tracks fades the old one to zero before the new one starts silent
 * and fades in.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : Manager<AudioManager>
{
	[OctSaveIgnoreField]
	public List<AudioClipHandle> clips = new List<AudioClipHandle>();

	public AudioClipHandle LoadClip(string path,
		bool threeD = true, bool stream = false,
		float globalCooldown = 0.25f, float volume = 1.0f)
	{
		foreach (var clip in clips)
		{
			// Volume and cooldown are compared exactly, so values that differ slightly create
			// separate handles, each loading the file.
			if (clip.path == path && clip.threeD == threeD && clip.stream == stream && clip.globalCooldown == globalCooldown && clip.volume == volume)
				return clip;
		}

		var handle = new AudioClipHandle(path, threeD, stream, globalCooldown, volume);
		clips.Add(handle);
		return handle;
	}

	[field: OctSaveIgnoreField]
	public AudioBank global { get; private set; }

	[OctSaveIgnoreField]
	private List<AudioSource> oneShotSources = new List<AudioSource>();

	public float PlayOneShot(Vector3 position, IAudioHandle audio, float volume = 1.0f, float pitch = 1.0f)
	{
		if (audio == null)
			return 0.0f;
		// Resolving applies cooldowns and the random choice; a null path means nothing may play
		// now, so 0 is returned.
		var path = audio.Resolve();
		if (path == null)
			return 0.0f;

		AudioSource chosenSource = null;
		// The first stopped source is reused, and a new one is made only when all are busy, so the
		// pool grows to the peak number of overlapping sounds.
		for (int i = 0; i < oneShotSources.Count; ++i)
		{
			if (!oneShotSources[i].isPlaying)
			{
				chosenSource = oneShotSources[i];
				break;
			}
		}

		var clip = path.GetClip();
		// The clip's own volume scales the requested volume: 0.5 requested on a 0.8 clip plays at
		// 0.4.
		volume *= clip.volume;

		if (chosenSource == null)
		{
			GameObject go = new GameObject("OneShot");
			go.transform.parent = ManagerBehavior.Instance.AudioParent.transform;
			chosenSource = go.AddComponent<AudioSource>();
			chosenSource.outputAudioMixerGroup = ManagerBehavior.Instance.sfxMixerGroup;
			chosenSource.dopplerLevel = 0;
			// One-shots play as fully 3D sound with no doppler effect.
			chosenSource.spatialBlend = 1.0f;
			chosenSource.rolloffMode = AudioRolloffMode.Logarithmic;
			oneShotSources.Add(chosenSource);
		}

		chosenSource.transform.position = position;
		chosenSource.clip = clip.loadedClip;
		chosenSource.loop = false;
		chosenSource.volume = volume;
		chosenSource.pitch = pitch;
		chosenSource.Play();

		// Starts the cooldown of every handle in the path, then returns the path to the pool.
		path.Played();
		path.Free();

		// Returns the play length adjusted for pitch: a 2-second clip at pitch 2 lasts 1 second.
		return clip.loadedClip.length / pitch;
	}

	[OctSaveIgnoreField]
	private AudioSource ambient;
	[OctSaveIgnoreField]
	private int ambientDisabled = 0;

	/// <summary>
	/// Push and pop form a nesting counter, and ambient is chosen only while it is zero.
	/// </summary>
	public void PushAmbientDisabled()
	{
		++ambientDisabled;
	}

	public void PopAmbientDisabled()
	{
		--ambientDisabled;
	}

	public AudioClip ambientOverride { get; private set; }

	public void SetAmbientOverride(AudioClip ambientOverride)
	{
		this.ambientOverride = ambientOverride;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		AudioClip ambient = null;
		// The override wins even while ambient is disabled or the game is not in the playing
		// state.
		if (ambientOverride != null)
			ambient = ambientOverride;
		else if (ambientDisabled == 0 && ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing)
		{
			AudioClipHandle weatherAmbient;
			if ((weatherAmbient = WeatherManager.Instance.GetDesiredAmbient()) != null)
				ambient = weatherAmbient.loadedClip;
			else if (TimeManager.Instance.daylight > 0.5f)
			{
				if (TimeManager.Instance.DayAmbient != null)
					ambient = TimeManager.Instance.DayAmbient.loadedClip;
			}
			else if (TimeManager.Instance.daylight < 0.5f && TimeManager.Instance.NightAmbient != null)
				ambient = TimeManager.Instance.NightAmbient.loadedClip;
		}

		// With no track chosen, volume falls by 2 per unscaled second, so full volume reaches
		// silence in 0.5 s; the source then stops and its clip is cleared.
		if (null == ambient)
		{
			if (ManagerBehavior.Instance.ambientSource.clip != null)
			{
				ManagerBehavior.Instance.ambientSource.volume -= Time.unscaledDeltaTime * 2.0f;
				if (ManagerBehavior.Instance.ambientSource.volume <= 0.0f)
				{
					ManagerBehavior.Instance.ambientSource.Stop();
					ManagerBehavior.Instance.ambientSource.clip = null;
				}
			}
		}
		else if (ambient != ManagerBehavior.Instance.ambientSource.clip)
		{
			// When a different track is chosen, the current one fades out first; the new clip is
			// set on a later tick, once the source has stopped. While dilation is above zero the
			// fade follows game dt over 15 seconds, otherwise it falls by 2 per unscaled second.
			if (ManagerBehavior.Instance.ambientSource.isPlaying)
			{
				if (TimeManager.Instance.dilation > 0)
					ManagerBehavior.Instance.ambientSource.volume -= dt / 15.0f;
				else
					ManagerBehavior.Instance.ambientSource.volume -= Time.unscaledDeltaTime * 2.0f;
				if (ManagerBehavior.Instance.ambientSource.volume <= 0.0f)
					ManagerBehavior.Instance.ambientSource.Stop();
			}
			else
			{
				ManagerBehavior.Instance.ambientSource.clip = ambient;
				ManagerBehavior.Instance.ambientSource.loop = true;
				ManagerBehavior.Instance.ambientSource.volume = 0.0f;
				ManagerBehavior.Instance.ambientSource.Play();
			}
		}
		else
		{
			// When the same track is chosen, it starts silent if no clip is set. Otherwise volume
			// rises at the same rates and is clamped at 1.
			if (ManagerBehavior.Instance.ambientSource.clip == null)
			{
				ManagerBehavior.Instance.ambientSource.clip = ambient;
				ManagerBehavior.Instance.ambientSource.loop = true;
				ManagerBehavior.Instance.ambientSource.volume = 0.0f;
				ManagerBehavior.Instance.ambientSource.Play();
			}
			else if (ManagerBehavior.Instance.ambientSource.volume < 1.0f)
			{
				if (TimeManager.Instance.dilation > 0)
					ManagerBehavior.Instance.ambientSource.volume += dt / 15.0f;
				else
					ManagerBehavior.Instance.ambientSource.volume += Time.unscaledDeltaTime * 2.0f;
				if (ManagerBehavior.Instance.ambientSource.volume > 1.0f)
					ManagerBehavior.Instance.ambientSource.volume = 1.0f;
			}
		}
	}
}

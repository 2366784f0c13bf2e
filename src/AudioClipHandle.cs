/*
 * One audio file, loaded asynchronously by a coroutine on ManagerBehavior, with a cooldown shared
 * by every play of it. Callers can queue work with OnLoad until the clip arrives. Once the
 * cooldown has passed, Resolve hands out a pooled AudioClipPath that holds just this handle.
 */
using System;
using System.Collections;
using UnityEngine;

public class AudioClipHandle : IAudioHandle, IOctSaveIgnore
{
	public string path { get; private set; }
	public bool threeD { get; private set; }
	public bool stream { get; private set; }
	public float globalCooldown { get; private set; }
	public float volume { get; private set; }
	public float lastPlayed { get; private set; }

	public AudioClipHandle(string path, bool threeD, bool stream, float globalCooldown, float volume)
	{
		this.path = path;
		this.threeD = threeD;
		this.stream = stream;
		this.globalCooldown = globalCooldown;
		this.volume = volume;

		// Loading starts here, so loadedClip stays null until the coroutine resumes after the
		// request finishes.
		ManagerBehavior.Instance.StartCoroutine(LoadClip());
	}

	IEnumerator LoadClip()
	{
		WWW clipLoader = new WWW(path);
		yield return clipLoader;
		loadedClip = clipLoader.GetAudioClip(threeD, stream);
		clipLoader.Dispose();

		// Queued callbacks run once and are then cleared.
		if (onLoad != null)
		{
			onLoad();
			onLoad = null;
		}
	}

	Action onLoad;
	public AudioClip loadedClip;

	public void OnLoad(Action call)
	{
		if (loadedClip != null)
		{
			call();
			return;
		}

		// The multicast delegate collects every call made before loading finishes.
		onLoad += call;
	}

	public AudioClipPath Resolve()
	{
		if (CanPlay())
		{
			var path = AudioClipPath.Allocate();
			path.InsertHandle(this);
			return path;
		}
		return null;
	}

	public void Played()
	{
		lastPlayed = Time.realtimeSinceStartup;
	}

	public bool CanPlay()
	{
		// The comparison is strictly greater: with a 0.25 cooldown and a last play at 10.0, the
		// clip can play again only after 10.25.
		return Time.realtimeSinceStartup - lastPlayed > globalCooldown;
	}
}

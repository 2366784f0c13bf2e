/*
 * A pooled chain of audio handles, ending with the clip that will play. Allocate reuses a freed
 * path when one exists, and Free clears a path and returns it to the pool.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioClipPath : IOctSaveIgnore
{
	static List<AudioClipPath> paths = new List<AudioClipPath>();

	public static AudioClipPath Allocate()
	{
		if (paths.Count > 0)
		{
			var handle = paths[0];
			paths.RemoveAt(0);
			return handle;
		}

		return new AudioClipPath();
	}

	public void Free()
	{
		handles.Clear();
		paths.Add(this);
	}

	public List<IAudioHandle> handles { get; private set; }

	public void InsertHandle(IAudioHandle handle)
	{
		if (handles == null)
			handles = new List<IAudioHandle>();
		// Handles go in at the front, so the clip inserted first ends up last, which is where
		// GetClip reads it.
		handles.Insert(0, handle);
	}

	public void Played()
	{
		// Marks every handle in the chain as played so each one starts its own cooldown.
		foreach (var handle in handles)
			handle.Played();
	}

	public AudioClipHandle GetClip()
	{
		return handles[handles.Count - 1] as AudioClipHandle;
	}
}

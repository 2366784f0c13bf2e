// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): audio sources, clips, mixers and the DSP clock. Nothing is heard; settings are kept, a source plays from Play until Stop (or until its clip's length has run out: a clip of unknown length (0) ends at once), and dspTime follows Time.realtimeSinceStartup.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> values = new Dictionary<string, float>();

		/// <summary>Exposed parameters start at 0 (dB).</summary>
		public bool GetFloat(string name, out float value)
		{
			values.TryGetValue(name, out value);
			return true;
		}

		public bool SetFloat(string name, float value)
		{
			values[name] = value;
			return true;
		}
	}

	public class AudioMixerGroup : Object
	{
	}
}

namespace UnityEngine
{
	public enum AudioRolloffMode
	{
		Logarithmic = 0
	}

	public sealed class AudioSettings
	{
		/// <summary>Seconds on the audio clock.</summary>
		public static double dspTime => Time.realtimeSinceStartup;
	}

	/// <summary>A loaded sound; its length is 0 when unknown.</summary>
	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public class AudioBehaviour : Behaviour
	{
	}

	public sealed class AudioSource : AudioBehaviour
	{
		bool playing;
		double start, end;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public float dopplerLevel { get; set; } = 1f;
		public float spatialBlend { get; set; }
		public AudioRolloffMode rolloffMode { get; set; }
		public bool playOnAwake { get; set; } = true;
		public AudioMixerGroup outputAudioMixerGroup { get; set; }

		public bool isPlaying
		{
			get
			{
				if (!playing || clip == null)
					return false;
				double now = AudioSettings.dspTime;
				if (end > 0.0 && now >= end)
					return false;
				return loop || now < start + clip.length / Math.Abs(pitch);
			}
		}

		public void Play() => PlayScheduled(AudioSettings.dspTime);

		public void PlayScheduled(double time)
		{
			playing = true;
			start = time;
			end = 0.0;
		}

		public void SetScheduledEndTime(double time) => end = time;

		public void Stop() => playing = false;
	}
}

// Stand-in for the Unity engine (UnityEngine): the legacy Animation component, AnimationState and AnimationClip. Nothing is posed; states keep time, speed, weight and layer, and each frame playing states advance by Time.deltaTime * speed while weights fade.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum WrapMode
	{
		Default = 0,
		Once = 1,
		Clamp = 1,
		Loop = 2,
		PingPong = 4,
		ClampForever = 8
	}

	public enum PlayMode
	{
		StopSameLayer = 0,
		StopAll = 4
	}

	public class Motion : Object
	{
	}

	public sealed class AnimationClip : Motion
	{
		/// <summary>Settable here so a placeholder clip can be given a length (Unity derives it from the curves).</summary>
		public float length { get; set; }
		public WrapMode wrapMode { get; set; }
	}

	public sealed class AnimationState : TrackedReference
	{
		internal string name;
		internal bool playing;
		float targetWeight, fadeSpeed;

		public AnimationClip clip { get; internal set; }
		public float time { get; set; }
		public float speed { get; set; } = 1f;
		public float weight { get; set; }
		public int layer { get; set; }
		public WrapMode wrapMode { get; set; }
		public float length => clip != null ? clip.length : 0f;
		public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }

		public void AddMixingTransform(Transform mix, bool recursive = true) { }

		internal void Stop()
		{
			playing = false;
			time = 0f;
			weight = 0f;
			fadeSpeed = 0f;
		}

		/// <summary>Moves the weight to w over fadeLength seconds (at once when fadeLength is 0).</summary>
		internal void FadeTo(float w, float fadeLength)
		{
			playing = true;
			targetWeight = w;
			fadeSpeed = fadeLength > 0f ? Math.Abs(w - weight) / fadeLength : 0f;
			if (fadeSpeed == 0f)
			{
				weight = w;
				if (w <= 0f)
					Stop();
			}
		}

		/// <summary>One frame: fade, then advance time; a Once clip stops at its end, a faded-out state stops.</summary>
		internal void Advance(float dt)
		{
			if (fadeSpeed > 0f)
			{
				float step = fadeSpeed * dt;
				weight = Math.Abs(targetWeight - weight) <= step ? targetWeight : weight + Math.Sign(targetWeight - weight) * step;
				if (weight == targetWeight)
				{
					fadeSpeed = 0f;
					if (targetWeight <= 0f)
					{
						Stop();
						return;
					}
				}
			}
			time += dt * speed;
			if ((wrapMode == WrapMode.Default || wrapMode == WrapMode.Once) && speed > 0f && time >= length)
				Stop();
		}
	}

	/// <summary>States exist for the clips added (by name); the indexer gives null for other names, as in Unity.</summary>
	public sealed class Animation : Behaviour, IEnumerable
	{
		// The clips added, which a copy of the component shares, and this component's own states, made on first use.
		readonly List<string> names = new List<string>();
		readonly List<AnimationClip> clips = new List<AnimationClip>();
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		public AnimationState this[string name]
		{
			get
			{
				if (name == null)
					return null;
				if (!states.TryGetValue(name, out AnimationState state))
				{
					int i = names.IndexOf(name);
					if (i < 0)
						return null;
					states[name] = state = new AnimationState { name = name, clip = clips[i], wrapMode = clips[i].wrapMode };
				}
				return state;
			}
		}

		public void AddClip(AnimationClip clip, string newName)
		{
			int i = names.IndexOf(newName);
			if (i < 0)
			{
				names.Add(newName);
				clips.Add(clip);
			}
			else
				clips[i] = clip;
			states.Remove(newName);
		}

		public AnimationClip GetClip(string name) => this[name]?.clip;

		public bool IsPlaying(string name) => this[name]?.playing == true;

		/// <summary>Plays the first clip.</summary>
		public bool Play() => names.Count > 0 && Play(names[0]);

		/// <summary>Full weight at once; the others in the layer (or all) stop. A playing state keeps its time.</summary>
		public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
		{
			AnimationState state = this[animation];
			if (state == null)
				return false;
			foreach (AnimationState other in states.Values)
				if (other != state && (mode == PlayMode.StopAll || other.layer == state.layer))
					other.Stop();
			state.FadeTo(1f, 0f);
			return true;
		}

		/// <summary>Fades this state in and the others in its layer (or all) out over fadeLength.</summary>
		public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer)
		{
			AnimationState state = this[animation];
			if (state == null)
				return;
			foreach (AnimationState other in states.Values)
				if (other != state && other.playing && (mode == PlayMode.StopAll || other.layer == state.layer))
					other.FadeTo(0f, fadeLength);
			state.FadeTo(1f, fadeLength);
		}

		/// <summary>Fades this state to targetWeight over fadeLength, leaving the others alone.</summary>
		public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f) => this[animation]?.FadeTo(targetWeight, fadeLength);

		public void Stop()
		{
			foreach (AnimationState state in states.Values)
				state.Stop();
		}

		public void Stop(string name) => this[name]?.Stop();

		public void Sample() { }

		public IEnumerator GetEnumerator() => names.ConvertAll(n => this[n]).GetEnumerator();

		void Update()
		{
			float dt = Time.deltaTime;
			foreach (AnimationState state in states.Values)
				if (state.playing)
					state.Advance(dt);
		}
	}
}

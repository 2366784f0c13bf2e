// Stand-in for Unity's Post Processing package v2 (UnityEngine.Rendering.PostProcessing): profiles and settings only hold values; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
	public abstract class ParameterOverride { }

	/// <summary>
	/// Holds only the value in this stub. Unity's parameters also carry an overrideState flag,
	/// which decides whether the value takes effect when volumes blend.
	/// </summary>
	public class ParameterOverride<T> : ParameterOverride
	{
		public T value;
	}

	public sealed class FloatParameter : ParameterOverride<float> { }

	public class PostProcessEffectSettings : ScriptableObject
	{
		public bool active = true;
	}

	public sealed class DepthOfField : PostProcessEffectSettings
	{
		public FloatParameter focusDistance = new FloatParameter { value = 10f };
		public FloatParameter aperture = new FloatParameter { value = 5.6f };
		public FloatParameter focalLength = new FloatParameter { value = 50f };
	}

	public sealed class Vignette : PostProcessEffectSettings
	{
		public FloatParameter intensity = new FloatParameter();
	}

	public sealed class AmbientOcclusion : PostProcessEffectSettings { }

	public sealed class PostProcessProfile : ScriptableObject
	{
		public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

		/// <summary>The first setting of type T in the profile, or null.</summary>
		public T GetSetting<T>() where T : PostProcessEffectSettings
		{
			foreach (var setting in settings)
				if (setting is T found) return found;
			return null;
		}
	}

	public sealed class PostProcessVolume : MonoBehaviour
	{
		public PostProcessProfile sharedProfile;
	}

	public sealed class PostProcessLayer : MonoBehaviour
	{
		public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }

		public Antialiasing antialiasingMode;
	}
}

// Stand-in for the Unity engine (UnityEngine): lights, reflection probes, render settings, particles, terrain, canvas and text anchors. Nothing is lit or drawn; settings are kept.
namespace UnityEngine
{
	public enum LightShadows
	{
		None = 0,
		Hard = 1,
		Soft = 2
	}

	public enum TextAnchor
	{
		UpperLeft = 0,
		UpperCenter = 1,
		UpperRight = 2,
		MiddleLeft = 3,
		MiddleCenter = 4,
		MiddleRight = 5,
		LowerLeft = 6,
		LowerCenter = 7,
		LowerRight = 8
	}

	public sealed class Light : Behaviour
	{
		public float intensity { get; set; } = 1f;
		public Color color { get; set; } = Color.white;
		public float shadowStrength { get; set; } = 1f;
		public LightShadows shadows { get; set; }
	}

	public sealed class ReflectionProbe : Behaviour
	{
		static int lastRender;

		public Texture customBakedTexture { get; set; }
		public RenderTexture realtimeTexture { get; set; }

		/// <summary>Returns a render id; rendering is finished at once.</summary>
		public int RenderProbe() => ++lastRender;
		public bool IsFinishedRendering(int renderId) => true;
		public static bool BlendCubemap(Texture src, Texture dst, float blend, RenderTexture target) => true;
	}

	public sealed class RenderSettings
	{
		public static Material skybox { get; set; }
		public static Color ambientSkyColor { get; set; }
		public static Color ambientEquatorColor { get; set; }
		public static Color ambientGroundColor { get; set; }
		public static bool fog { get; set; }
		public static Color fogColor { get; set; }
		public static float fogDensity { get; set; } = 0.01f;
	}

	/// <summary>No particles exist headless, so a system is never alive.</summary>
	public sealed class ParticleSystem : Component
	{
		public void Emit(int count) { }
		public void Stop() { }
		public bool IsAlive() => false;
	}

	public sealed class Terrain : Behaviour
	{
		/// <summary>The scene has no Unity terrain.</summary>
		public static Terrain activeTerrain => null;

		public float SampleHeight(Vector3 worldPosition) => 0f;
	}

	public sealed class Canvas : Behaviour
	{
	}

	public sealed class RectTransformUtility
	{
		/// <summary>The screen point relative to the rect's position, undoing its rotation and scale (overlay canvas; the camera is not used).</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			Vector3 d = Quaternion.Inverse(rect.rotation) * ((Vector3)screenPoint - rect.position);
			Vector3 s = rect.lossyScale;
			localPoint = new Vector2(d.x / s.x, d.y / s.y);
			return true;
		}
	}
}

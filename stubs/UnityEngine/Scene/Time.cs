// Stand-in for the Unity engine (UnityEngine): the frame clock, advanced by EngineLoop.Step.
namespace UnityEngine
{
	public class Time
	{
		// Sum of the frames' unscaled deltas: the host decides how much real time a frame stands for.
		public static float realtimeSinceStartup { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
		public static float timeScale { get; set; } = 1f;

		// Scaled game time, for Destroy(obj, t).
		internal static float time;

		internal static void Advance(float unscaled)
		{
			frameCount++;
			unscaledDeltaTime = unscaled;
			deltaTime = unscaled * timeScale;
			realtimeSinceStartup += unscaled;
			time += deltaTime;
		}

		internal static void Reset()
		{
			realtimeSinceStartup = unscaledDeltaTime = deltaTime = time = 0f;
			frameCount = 0;
			timeScale = 1f;
		}
	}
}

// Stand-in for the Unity engine (Unity.Profiling, UnityEngine.Profiling): profiler markers and samples; they record nothing.
using System;

namespace Unity.Profiling
{
	public struct ProfilerMarker
	{
		public ProfilerMarker(string name) { }

		public AutoScope Auto() => default;

		public struct AutoScope : IDisposable
		{
			public void Dispose() { }
		}
	}
}

namespace UnityEngine.Profiling
{
	public sealed class Profiler
	{
		public static void BeginSample(string name) { }
		public static void EndSample() { }
	}
}

// Stand-in for the Unity engine (UnityEngine): coroutine handles and yield instructions, stepped by EngineLoop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal IEnumerator routine;
		internal MonoBehaviour owner;
		internal int resumeFrame; // first frame it may run again
		internal bool atEndOfFrame; // runs in the end-of-frame pass
		internal bool waiting; // waits for another coroutine, which resumes it when done
		internal bool done;
		internal List<Coroutine> waiters;
	}

	// Resumes the coroutine at the end of the current frame.
	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	// There is no physics step: resumes the coroutine next frame.
	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	// Run as a nested coroutine: waits while keepWaiting is true, checked once a frame.
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		readonly float until;

		public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }

		public override bool keepWaiting => Time.realtimeSinceStartup < until;
	}
}

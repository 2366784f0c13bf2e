// Stand-in for the Unity engine (UnityEngine): the player loop. The host calls Step once a frame; Reset is for tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6, OnApplicationQuit = 7;
		static readonly string[] messageNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy", "OnApplicationQuit" };
		static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

		// Every behaviour made by AddComponent or Instantiate, in creation order; destroyed ones leave at the end of the frame.
		internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<(Object obj, float time)> destroys = new List<(Object, float)>();
		static bool inEndOfFrame;
		static bool quitSent;

		/// <summary>One frame: advance Time, Start, Update, LateUpdate, coroutines, end-of-frame coroutines, due Destroys,
		/// and OnApplicationQuit once after Application.Quit().</summary>
		public static void Step(float deltaTime)
		{
			Time.Advance(deltaTime);
			// Start runs before a behaviour's first Update, also for behaviours made by another's Start.
			for (int i = 0; i < behaviours.Count; i++)
			{
				var b = behaviours[i];
				if (!b.m_Started && b.m_Notified) { b.m_Started = true; Send(b, Start); }
			}
			// Behaviours made during Update get their Start and first Update next frame.
			int n = behaviours.Count;
			for (int i = 0; i < n; i++)
				if (behaviours[i].m_Started && behaviours[i].m_Notified) Send(behaviours[i], Update);
			for (int i = 0; i < n; i++)
				if (behaviours[i].m_Started && behaviours[i].m_Notified) Send(behaviours[i], LateUpdate);
			StepCoroutines(false);
			StepCoroutines(true);
			for (int i = 0; i < destroys.Count;)
			{
				if (destroys[i].time > Time.time) { i++; continue; }
				var obj = destroys[i].obj;
				destroys.RemoveAt(i);
				Object.DestroyNow(obj);
			}
			behaviours.RemoveAll(b => b.m_Destroyed);
			if (Application.isQuitRequested && !quitSent)
			{
				quitSent = true;
				foreach (var b in behaviours.ToArray())
					if (b.m_Awoken && !b.m_Destroyed) Send(b, OnApplicationQuit);
			}
		}

		/// <summary>Forgets every object, coroutine and pending Destroy, and resets Time.</summary>
		public static void Reset()
		{
			behaviours.Clear();
			coroutines.Clear();
			destroys.Clear();
			ColliderGrid.Reset(); // the colliders of the play before (its terrain stood over the next map's ground)
			inEndOfFrame = quitSent = false;
			Time.Reset();
		}

		internal static void QueueDestroy(Object obj, float time) => destroys.Add((obj, time));

		// Calls a message method if the behaviour's class (or a base class) declares one; its exceptions are logged.
		internal static void Send(Behaviour b, int message)
		{
			var m = MessagesOf(b.GetType())[message];
			if (m is null) return;
			try
			{
				m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		static MethodInfo[] MessagesOf(Type type)
		{
			if (messages.TryGetValue(type, out var found)) return found;
			found = new MethodInfo[messageNames.Length];
			for (int i = 0; i < messageNames.Length; i++)
				for (var t = type; t != typeof(Behaviour) && found[i] is null; t = t.BaseType)
					found[i] = t.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			return messages[type] = found;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (!owner.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var c = new Coroutine { routine = routine, owner = owner };
			coroutines.Add(c);
			Advance(c);
			return c;
		}

		internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			foreach (var c in coroutines)
				if (c.owner == owner && c.routine == routine) c.done = true;
		}

		// Runs a coroutine to its next yield and decides when it goes on.
		static void Advance(Coroutine c)
		{
			bool more;
			try
			{
				more = c.routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				more = false;
			}
			if (c.done) return;
			if (!more)
			{
				c.done = true;
				if (c.waiters != null)
					foreach (var w in c.waiters) { w.waiting = false; if (!w.done) Advance(w); }
				return;
			}
			c.atEndOfFrame = false;
			c.resumeFrame = Time.frameCount + 1;
			switch (c.routine.Current)
			{
				case WaitForEndOfFrame _:
					c.atEndOfFrame = true;
					c.resumeFrame = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
					break;
				case Coroutine other when !other.done:
					Wait(c, other);
					break;
				case IEnumerator nested:
					var child = new Coroutine { routine = nested, owner = c.owner };
					coroutines.Add(child);
					Wait(c, child);
					Advance(child);
					break;
			}
		}

		static void Wait(Coroutine c, Coroutine on)
		{
			c.waiting = true;
			(on.waiters ??= new List<Coroutine>()).Add(c);
		}

		static void StepCoroutines(bool endOfFrame)
		{
			inEndOfFrame = endOfFrame;
			int n = coroutines.Count;
			for (int i = 0; i < n; i++)
			{
				var c = coroutines[i];
				if (c.done) continue;
				// Coroutines end with their behaviour, or when its GameObject goes inactive.
				if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
				if (c.waiting || c.atEndOfFrame != endOfFrame || c.resumeFrame > Time.frameCount) continue;
				Advance(c);
			}
			coroutines.RemoveAll(c => c.done);
			inEndOfFrame = false;
		}
	}
}

// Stand-in for the Unity engine (UnityEngine): Component, Behaviour and MonoBehaviour (lifecycle messages, coroutines).
using System.Collections;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject => m_GameObject;
		public Transform transform => m_GameObject.m_Transform;

		public T GetComponent<T>() => m_GameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
		public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
		public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
		public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
	}

	public class Behaviour : Component
	{
		internal bool m_Enabled = true;
		internal bool m_Awoken;
		internal bool m_Notified; // OnEnable was sent and OnDisable not yet
		internal bool m_Started;

		public bool enabled
		{
			get => m_Enabled;
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				Refresh();
			}
		}

		public bool isActiveAndEnabled => m_Notified;

		// Awake the first time the object is active in the hierarchy, then OnEnable/OnDisable as the state changes.
		internal void Refresh()
		{
			if (m_Destroyed) return;
			if (!m_Awoken && m_GameObject.activeInHierarchy)
			{
				m_Awoken = true;
				EngineLoop.Send(this, EngineLoop.Awake);
			}
			bool on = m_Awoken && !m_Destroyed && m_Enabled && m_GameObject.activeInHierarchy;
			if (on && !m_Notified)
			{
				m_Notified = true;
				EngineLoop.Send(this, EngineLoop.OnEnable);
			}
			else if (!on && m_Notified)
			{
				m_Notified = false;
				EngineLoop.Send(this, EngineLoop.OnDisable);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

		public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
	}
}

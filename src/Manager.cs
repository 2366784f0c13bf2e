/*
 * Building a manager stores it as the static Instance for T, and the most recently built one wins.
 */
using UnityEngine;

public class Manager<T> : BaseManager {
	private static T s_Instance;
	public static T Instance { get { return s_Instance; } }

	public Manager()
		: base() {
		s_Instance = (T)(object)this;
	}
}

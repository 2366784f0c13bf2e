// Stand-in for Unity's uGUI package (UnityEngine.EventSystems): the event system and its raycast results.
// There is no pointer and no raycaster here: nothing is ever under the pointer.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		/// <summary>The last enabled event system, or null.</summary>
		public static EventSystem current { get; private set; }

		public GameObject currentSelectedGameObject { get; private set; }

		protected void OnEnable() => current = this;

		protected void OnDisable()
		{
			if (current == this) current = null;
		}

		/// <summary>No pointer is over any UI object.</summary>
		public bool IsPointerOverGameObject() => false;

		/// <summary>No raycaster exists, so the results come back empty.</summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
	}

	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
	}
}

// Stand-in for Unity's uGUI package (UnityEngine.EventSystems): the data of a pointer event.
namespace UnityEngine.EventSystems
{
	public class PointerEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public PointerEventData(EventSystem eventSystem) { }

		public InputButton button { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 scrollDelta { get; set; }
		public GameObject pointerEnter { get; set; }
		public int pointerId { get; set; }
	}
}

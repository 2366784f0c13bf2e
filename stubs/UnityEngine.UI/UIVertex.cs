// Stand-in for the Unity engine (UnityEngine): the vertex of a UI mesh, as uGUI's mesh effects edit it.
namespace UnityEngine
{
	public struct UIVertex
	{
		public Vector3 position;
		public Color32 color;
	}
}

// Stand-in for the Knife deferred decals plug-in (Knife.DeferredDecals): decals hold their settings; nothing is rendered.
using UnityEngine;

namespace Knife.DeferredDecals
{
	public class Decal : MonoBehaviour
	{
		public Material DecalMaterial { get; set; }
		public float Fade { get; set; }
		public Color InstancedColor { get; set; }
	}

	public class DeferredDecalsSystem : MonoBehaviour
	{
		public void Render(Camera camera) { }
	}
}

// Stand-in for the Ara Trails plug-in (Ara): the trail component holds its settings; nothing is drawn.
using UnityEngine;

namespace Ara
{
	public class AraTrail : MonoBehaviour
	{
		public enum TrailAlignment { View, Velocity, Local }
		public enum TrailSorting { OlderOnTop, NewerOnTop }

		public TrailAlignment alignment;
		public TrailSorting sorting;
		public bool emit;
		public float thickness;
		public int smoothness;
		public int cornerRoundness;
		public Color initialColor;
		public float time;
		public float timeInterval;

		public void Clear() { }
	}
}

// Stand-in for the Unity engine (UnityEngine): random numbers (Random), backed by System.Random.
using System;

namespace UnityEngine
{
	public sealed class Random
	{
		static readonly System.Random rng = new System.Random();

		// In [0, 1], both ends included.
		public static float value => rng.Next(0, 16777217) / 16777216f;

		// Both ends included.
		public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

		// min included, max excluded; min when they are equal.
		public static int Range(int minInclusive, int maxExclusive)
		{
			if (minInclusive < maxExclusive) return rng.Next(minInclusive, maxExclusive);
			if (minInclusive > maxExclusive) return rng.Next(maxExclusive + 1, minInclusive + 1);
			return minInclusive;
		}

		public static Vector3 insideUnitSphere
		{
			get
			{
				while (true) {
					Vector3 v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
					if (v.sqrMagnitude <= 1f) return v;
				}
			}
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				while (true) {
					Vector3 v = insideUnitSphere;
					float m = v.magnitude;
					if (m > 1E-04f) return v / m;
				}
			}
		}

		public static Vector2 insideUnitCircle
		{
			get
			{
				while (true) {
					Vector2 v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
					if (v.x * v.x + v.y * v.y <= 1f) return v;
				}
			}
		}
	}
}

// Stand-in for the Unity engine (UnityEngine): physics queries (Physics, RaycastHit), answered with plain geometry against the enabled colliders on active objects that the grid of their world boxes (ColliderGrid) finds near the query. Sphere and capsule casts are rays against shapes grown by the radius; a capsule is a row of spheres along its segment.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct RaycastHit
	{
		internal Vector3 m_Point;
		internal Vector3 m_Normal;
		internal float m_Distance;
		internal Collider m_Collider;

		public Vector3 point => m_Point;
		public Vector3 normal => m_Normal;
		public float distance => m_Distance;
		public Collider collider => m_Collider;
		public Transform transform => m_Collider != null ? m_Collider.transform : null;
	}

	public class Physics
	{
		const int DefaultRaycastLayers = -5, AllLayers = -1;
		const float Infinity = float.PositiveInfinity;

		public static bool queriesHitBackfaces { get; set; }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo)
		{
			hitInfo = default;
			bool found = false;
			foreach (RaycastHit hit in Cast(ray.origin, ray.origin, 0f, ray.direction, Infinity, DefaultRaycastLayers))
				if (!found || hit.distance < hitInfo.distance)
					(hitInfo, found) = (hit, true);
			return found;
		}

		public static RaycastHit[] RaycastAll(Ray ray) => Cast(ray.origin, ray.origin, 0f, ray.direction, Infinity, DefaultRaycastLayers).ToArray();
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Cast(origin, origin, 0f, direction, maxDistance, layerMask).ToArray();
		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Infinity) => Fill(Cast(ray.origin, ray.origin, 0f, ray.direction, maxDistance, DefaultRaycastLayers), results);

		public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers) => Cast(origin, origin, radius, direction, maxDistance, layerMask).ToArray();
		public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Infinity) => Fill(Cast(ray.origin, ray.origin, radius, ray.direction, maxDistance, DefaultRaycastLayers), results);
		public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers) => Fill(Cast(origin, origin, radius, direction, maxDistance, layerMask), results);

		public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Infinity) => Cast(point1, point2, radius, direction, maxDistance, DefaultRaycastLayers).ToArray();
		public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers) => Fill(Cast(point1, point2, radius, direction, maxDistance, layerMask), results);

		public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) => Fill(Overlap(position, position, radius, AllLayers), results);
		public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results) => Fill(Overlap(point0, point1, radius, AllLayers), results);

		/// <summary>
		/// How far, and which way, colliderA (a capsule) placed at positionA/rotationA must move to leave
		/// colliderB placed at positionB/rotationB.
		/// </summary>
		public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
		{
			direction = Vector3.zero;
			distance = 0f;
			if (!(colliderA is CapsuleCollider capsule))
				return false;
			capsule.Segment(positionA, rotationA, out Vector3 a, out Vector3 b, out float R);
			foreach (Vector3 s in Samples(a, b, R))
			{
				float depth = R - colliderB.Distance(s, positionB, rotationB, out Vector3 n);
				if (depth > distance)
					(distance, direction) = (depth, n);
			}
			return distance > 0f;
		}

		static int Fill<T>(List<T> found, T[] results)
		{
			int n = Math.Min(found.Count, results.Length);
			found.CopyTo(0, results, 0, n);
			return n;
		}

		/// <summary>Sphere centres standing in for the capsule p0-p1 of radius r (one sphere when p0 == p1).</summary>
		static List<Vector3> Samples(Vector3 p0, Vector3 p1, float r)
		{
			float len = (p1 - p0).magnitude;
			int n = len <= 0f ? 0 : Math.Clamp((int)Math.Ceiling(len / Math.Max(r, 0.01f)), 1, 16);
			List<Vector3> points = new List<Vector3>();
			for (int i = 0; i <= n; i++)
				points.Add(n == 0 ? p0 : Vector3.Lerp(p0, p1, (float)i / n));
			return points;
		}

		/// <summary>The samples whose sphere of radius r, moved from it along d for up to max, meets the collider's world box: only they need the exact tests.</summary>
		static List<Vector3> Touching(Collider c, List<Vector3> samples, Vector3 d, float max, float r)
		{
			if (!c.WorldBounds(out Vector3 min, out Vector3 maxCorner))
				return samples;
			Vector3 grow = Vector3.one * r;
			return samples.FindAll(s => Collider.SegmentTouchesBox(s, d, max, min - grow, maxCorner + grow));
		}

		/// <summary>
		/// Sweeps the capsule p0-p1 of radius r (a ray when r is 0). Shapes the sweep starts inside are
		/// hit at distance 0 (point zero, normal against the sweep), except that rays skip them, as in Unity.
		/// </summary>
		static List<RaycastHit> Cast(Vector3 p0, Vector3 p1, float r, Vector3 direction, float maxDistance, int layerMask)
		{
			List<RaycastHit> hits = new List<RaycastHit>();
			float dlen = direction.magnitude;
			if (dlen <= 0f)
				return hits;
			Vector3 d = direction / dlen;
			List<Vector3> all = Samples(p0, p1, r);
			foreach (Collider c in ColliderGrid.Near(all, d, maxDistance, r, layerMask))
			{
				List<Vector3> samples = Touching(c, all, d, maxDistance, r);
				if (samples.Count == 0)
					continue;
				bool overlap = false, inside = false;
				foreach (Vector3 s in samples)
				{
					if (r > 0f ? c.Near(s, r) && c.Distance(s, c.transform.position, c.transform.rotation, out _) <= r
						: c.solid && c.Distance(s, c.transform.position, c.transform.rotation, out _) < 0f)
						(overlap, inside) = (r > 0f, r <= 0f);
				}
				if (inside)
					continue;
				if (overlap)
				{
					hits.Add(new RaycastHit { m_Collider = c, m_Normal = -d });
					continue;
				}
				RaycastHit best = new RaycastHit { m_Distance = Infinity };
				foreach (Vector3 s in samples)
					if (c.Sweep(s, d, r, maxDistance, out float t, out Vector3 n) && t < best.m_Distance)
						best = new RaycastHit { m_Collider = c, m_Distance = t, m_Normal = n, m_Point = s + d * t - n * r };
				if (best.m_Collider != null)
					hits.Add(best);
			}
			return hits;
		}

		static List<Collider> Overlap(Vector3 p0, Vector3 p1, float r, int layerMask)
		{
			List<Collider> found = new List<Collider>();
			List<Vector3> samples = Samples(p0, p1, r);
			foreach (Collider c in ColliderGrid.Near(samples, Vector3.up, 0f, r, layerMask))
				foreach (Vector3 s in Touching(c, samples, Vector3.up, 0f, r))
					if (c.Near(s, r) && c.Distance(s, c.transform.position, c.transform.rotation, out _) <= r)
					{
						found.Add(c);
						break;
					}
			return found;
		}
	}
}

// Stand-in for the Unity engine (UnityEngine): colliders, Rigidbody and Collision. Colliders give the physics queries their world-space shapes; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Collider : Component
	{
		/// <summary>Where the queries find the collider (ColliderGrid); a clone gets its own.</summary>
		internal readonly ColliderGrid.Entry entry;

		public Collider() { entry = ColliderGrid.Add(this); }

		public bool enabled { get; set; } = true;

		/// <summary>
		/// Distance from p to the surface when the collider is placed at pos/rot (negative inside a
		/// solid shape), and the outward direction from the surface towards p.
		/// </summary>
		internal virtual float Distance(Vector3 p, Vector3 pos, Quaternion rot, out Vector3 normal)
		{
			normal = Vector3.up;
			return float.PositiveInfinity;
		}

		/// <summary>
		/// First distance t in [0, max] at which a sphere of radius r moving from o along the unit
		/// direction d touches the collider, with the surface normal there. o is outside the shape.
		/// </summary>
		internal virtual bool Sweep(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
		{
			t = 0f;
			normal = -d;
			return false;
		}

		/// <summary>True for a solid shape (a ray starting inside it hits nothing); a concave mesh is only a surface.</summary>
		internal virtual bool solid => true;

		/// <summary>False when a sphere of radius r at p surely misses (a cheap test before the exact one).</summary>
		internal virtual bool Near(Vector3 p, float r) => true;

		/// <summary>The world box around the shape, or false when the collider has none to offer (every query then tests it).</summary>
		internal virtual bool WorldBounds(out Vector3 min, out Vector3 max)
		{
			min = max = Vector3.zero;
			return false;
		}

		/// <summary>True when the segment from o along the unit direction d for max units meets the box min..max (or starts in it).</summary>
		internal static bool SegmentTouchesBox(Vector3 o, Vector3 d, float max, Vector3 min, Vector3 maxCorner) => SegmentTouchesBox(o, d, max, min, maxCorner, out _, out _);

		/// <summary>The same, with the part of the segment in the box: from enter to leave along d.</summary>
		internal static bool SegmentTouchesBox(Vector3 o, Vector3 d, float max, Vector3 min, Vector3 maxCorner, out float enter, out float leave)
		{
			(enter, leave) = (0f, max);
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(Axis(d, i)) < 1e-9f)
				{
					if (Axis(o, i) < Axis(min, i) || Axis(o, i) > Axis(maxCorner, i))
						return false;
					continue;
				}
				float t1 = (Axis(min, i) - Axis(o, i)) / Axis(d, i), t2 = (Axis(maxCorner, i) - Axis(o, i)) / Axis(d, i);
				if (t1 > t2) (t1, t2) = (t2, t1);
				enter = Math.Max(enter, t1);
				leave = Math.Min(leave, t2);
				if (enter > leave)
					return false;
			}
			return true;
		}

		internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		internal static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

		internal static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

		internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
		{
			Vector3 ab = b - a;
			float len2 = Vector3.Dot(ab, ab);
			if (len2 <= 0f)
				return a;
			return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
		}

		/// <summary>Ray (o, unit d) against the capsule of radius R around segment a-b; t is the entry distance.</summary>
		internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
		{
			t = float.PositiveInfinity;
			Vector3 ba = b - a, oa = o - a;
			float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
			float k2 = baba - bard * bard;
			if (k2 > 1e-9f)
			{
				// Side of the cylinder between the end caps.
				float k1 = baba * Vector3.Dot(oa, d) - baoa * bard, k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - R * R * baba;
				float h = k1 * k1 - k2 * k0;
				if (h < 0f)
					return false;
				float tb = (-k1 - (float)Math.Sqrt(h)) / k2, y = baoa + tb * bard;
				if (y > 0f && y < baba && tb >= 0f)
					t = tb;
			}
			RaySphere(o, d, a, R, ref t);
			RaySphere(o, d, b, R, ref t);
			return t < float.PositiveInfinity;
		}

		static void RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, ref float t)
		{
			Vector3 oc = o - c;
			float b = Vector3.Dot(oc, d), h = b * b - (Vector3.Dot(oc, oc) - R * R);
			if (h < 0f)
				return;
			float ts = -b - (float)Math.Sqrt(h);
			if (ts >= 0f && ts < t)
				t = ts;
		}
	}

	public class CapsuleCollider : Collider
	{
		Vector3 m_Center;
		float m_Radius = 0.5f, m_Height = 2f;

		public Vector3 center { get => m_Center; set { m_Center = value; ColliderGrid.Changed(this); } }
		public float radius { get => m_Radius; set { m_Radius = value; ColliderGrid.Changed(this); } }
		public float height { get => m_Height; set { m_Height = value; ColliderGrid.Changed(this); } }

		/// <summary>The capsule's segment and radius in world space (along the local y axis).</summary>
		internal void Segment(Vector3 pos, Quaternion rot, out Vector3 a, out Vector3 b, out float R)
		{
			Vector3 s = transform.lossyScale;
			Vector3 c = pos + rot * Scale(center, s), up = rot * Vector3.up;
			R = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
			float half = Math.Max(0f, height * Math.Abs(s.y) * 0.5f - R);
			a = c - up * half;
			b = c + up * half;
		}

		internal override bool WorldBounds(out Vector3 min, out Vector3 max)
		{
			Segment(transform.position, transform.rotation, out Vector3 a, out Vector3 b, out float R);
			Vector3 grow = Vector3.one * R;
			min = Min(a, b) - grow;
			max = Vector3.Max(a, b) + grow;
			return true;
		}

		internal override float Distance(Vector3 p, Vector3 pos, Quaternion rot, out Vector3 normal)
		{
			Segment(pos, rot, out Vector3 a, out Vector3 b, out float R);
			Vector3 off = p - ClosestOnSegment(p, a, b);
			float len = off.magnitude;
			normal = len > 1e-6f ? off / len : rot * Vector3.up;
			return len - R;
		}

		internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
		{
			Segment(transform.position, transform.rotation, out Vector3 a, out Vector3 b, out float R);
			normal = -d;
			if (!RayCapsule(o, d, a, b, R + r, out t) || t > max)
				return false;
			Vector3 p = o + d * t;
			normal = (p - ClosestOnSegment(p, a, b)).normalized;
			return true;
		}
	}

	/// <summary>
	/// A convex MeshCollider is the box around its mesh; a concave one is the mesh's triangles
	/// (front faces only unless Physics.queriesHitBackfaces), under a tree of boxes so that a query
	/// tests only the triangles whose boxes it touches.
	/// </summary>
	public class MeshCollider : Collider
	{
		Mesh m_Mesh;
		bool m_Convex;

		public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; ColliderGrid.Changed(this); } }
		public bool convex { get => m_Convex; set { m_Convex = value; ColliderGrid.Changed(this); } }

		// World-space triangles, rebuilt when the mesh or the pose changes.
		Vector3[] world = new Vector3[0];
		int[] tris = new int[0];
		Bounds worldBox;
		Mesh cachedMesh;
		int cachedVersion = -1;
		Vector3 cachedPos, cachedScale;
		Quaternion cachedRot;

		// The box tree over the triangles, built on the first query that reaches them: node i spans
		// boxMin[i]..boxMax[i]; a leaf (count[i] > 0) holds the triangles order[first[i]..first[i]+count[i]),
		// an inner node's children are nodes first[i] and first[i] + 1.
		Vector3[] boxMin, boxMax;
		int[] first, count, order;
		bool treeBuilt;
		const int LeafSize = 4;

		void Refresh(Vector3 pos, Quaternion rot)
		{
			Vector3 s = transform.lossyScale;
			if ((object)cachedMesh == sharedMesh && sharedMesh != null && cachedVersion == sharedMesh.version
				&& cachedPos.Equals(pos) && cachedRot.Equals(rot) && cachedScale.Equals(s))
				return;
			(cachedMesh, cachedPos, cachedRot, cachedScale) = (sharedMesh, pos, rot, s);
			cachedVersion = sharedMesh != null ? sharedMesh.version : -1;
			Vector3[] local = sharedMesh != null ? sharedMesh.rawVertices : new Vector3[0];
			tris = sharedMesh != null ? sharedMesh.rawTriangles : new int[0];
			world = new Vector3[local.Length];
			Vector3 min = pos, max = pos;
			for (int i = 0; i < local.Length; i++)
			{
				Vector3 w = world[i] = pos + rot * Scale(local[i], s);
				if (i == 0) min = max = w;
				min = Min(min, w);
				max = Vector3.Max(max, w);
			}
			worldBox = new Bounds((min + max) * 0.5f, max - min);
			treeBuilt = false;
		}

		void BuildTree()
		{
			int n = tris.Length / 3;
			order = new int[n];
			for (int i = 0; i < n; i++)
				order[i] = i;
			int size = Math.Max(1, 2 * n);
			(boxMin, boxMax, first, count) = (new Vector3[size], new Vector3[size], new int[size], new int[size]);
			int nodes = 1;
			Build(0, 0, n, ref nodes);
			treeBuilt = true;
		}

		// Fills node with the triangles order[start..end), split in halves along the widest spread of their centres.
		void Build(int node, int start, int end, ref int nodes)
		{
			Vector3 min = Vector3.one * float.PositiveInfinity, max = -min, cmin = min, cmax = max;
			for (int i = start; i < end; i++)
			{
				int t = order[i] * 3;
				Vector3 a = world[tris[t]], b = world[tris[t + 1]], c = world[tris[t + 2]];
				min = Min(min, Min(a, Min(b, c)));
				max = Vector3.Max(max, Vector3.Max(a, Vector3.Max(b, c)));
				Vector3 centre = (a + b + c) / 3f;
				cmin = Min(cmin, centre);
				cmax = Vector3.Max(cmax, centre);
			}
			(boxMin[node], boxMax[node]) = (min, max);
			if (end - start <= LeafSize)
			{
				(first[node], count[node]) = (start, end - start);
				return;
			}
			Vector3 spread = cmax - cmin;
			int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
			float[] keys = new float[end - start];
			int[] range = new int[end - start];
			for (int i = start; i < end; i++)
			{
				int t = (range[i - start] = order[i]) * 3;
				keys[i - start] = Axis(world[tris[t]], axis) + Axis(world[tris[t + 1]], axis) + Axis(world[tris[t + 2]], axis);
			}
			Array.Sort(keys, range);
			range.CopyTo(order, start);
			int left = nodes;
			nodes += 2;
			(first[node], count[node]) = (left, 0);
			int mid = (start + end) / 2;
			Build(left, start, mid, ref nodes);
			Build(left + 1, mid, end, ref nodes);
		}

		// Visits the leaves' triangles (their index into tris) whose node boxes, grown by r, pass the test.
		void Visit(float r, Func<Vector3, Vector3, bool> touches, Action<int> triangle)
		{
			if (tris.Length < 3)
				return;
			if (!treeBuilt)
				BuildTree();
			Vector3 grow = Vector3.one * r;
			Stack<int> stack = new Stack<int>();
			stack.Push(0);
			while (stack.Count > 0)
			{
				int node = stack.Pop();
				if (!touches(boxMin[node] - grow, boxMax[node] + grow))
					continue;
				if (count[node] > 0)
					for (int i = first[node]; i < first[node] + count[node]; i++)
						triangle(order[i] * 3);
				else
				{
					stack.Push(first[node] + 1);
					stack.Push(first[node]);
				}
			}
		}

		// The mesh's local box, placed by pos/rot and the scale: centre, half sizes, rotation.
		void Box(Vector3 pos, Quaternion rot, out Vector3 c, out Vector3 e)
		{
			Vector3 s = transform.lossyScale;
			Bounds b = sharedMesh != null ? sharedMesh.localBounds : new Bounds(Vector3.zero, Vector3.zero);
			c = pos + rot * Scale(b.center, s);
			Vector3 ext = Scale(b.extents, s);
			e = new Vector3(Math.Abs(ext.x), Math.Abs(ext.y), Math.Abs(ext.z));
		}

		internal override bool solid => convex;

		internal override bool WorldBounds(out Vector3 min, out Vector3 max)
		{
			if (convex)
			{
				// The turned box's reach along each world axis: the sum of its turned half sizes' lengths on that axis.
				Quaternion rot = transform.rotation;
				Box(transform.position, rot, out Vector3 c, out Vector3 e);
				Vector3 x = rot * new Vector3(e.x, 0f, 0f), y = rot * new Vector3(0f, e.y, 0f), z = rot * new Vector3(0f, 0f, e.z);
				Vector3 half = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
				(min, max) = (c - half, c + half);
				return true;
			}
			Refresh(transform.position, transform.rotation);
			(min, max) = (worldBox.min, worldBox.center + worldBox.extents);
			return true;
		}

		internal override bool Near(Vector3 p, float r)
		{
			if (convex)
				return true;
			Refresh(transform.position, transform.rotation);
			return BoxDistanceSq(p, worldBox.min, worldBox.center + worldBox.extents) <= r * r;
		}

		static float BoxDistanceSq(Vector3 p, Vector3 min, Vector3 max) => Vector3.Max(Vector3.Max(min - p, p - max), Vector3.zero).sqrMagnitude;

		internal override float Distance(Vector3 p, Vector3 pos, Quaternion rot, out Vector3 normal)
		{
			if (convex)
			{
				Box(pos, rot, out Vector3 c, out Vector3 e);
				return BoxDistance(Quaternion.Inverse(rot) * (p - c), e, rot, out normal);
			}
			Refresh(pos, rot);
			float best = float.PositiveInfinity;
			Vector3 bestNormal = Vector3.up;
			// Boxes farther than the nearest triangle found so far can hold no nearer one.
			Visit(0f, (min, max) => BoxDistanceSq(p, min, max) < best * best, i =>
			{
				Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
				Vector3 off = p - ClosestOnTriangle(p, a, b, c);
				float len = off.magnitude;
				if (len < best)
				{
					best = len;
					bestNormal = len > 1e-6f ? off / len : Vector3.Cross(b - a, c - a).normalized;
				}
			});
			normal = bestNormal;
			return best;
		}

		internal override bool Sweep(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 normal)
		{
			t = float.PositiveInfinity;
			normal = -d;
			if (convex)
			{
				Box(transform.position, transform.rotation, out Vector3 c, out Vector3 e);
				return SweepBox(o, d, r, max, c, e, transform.rotation, out t, out normal);
			}
			Refresh(transform.position, transform.rotation);
			if (!Near(o, r) && !SweepBox(o, d, r, max, worldBox.center, worldBox.extents, Quaternion.identity, out _, out _))
				return false;
			float best = float.PositiveInfinity;
			Vector3 bestNormal = -d;
			// Boxes the sweep enters only beyond the nearest hit so far can hold no nearer one.
			Visit(r, (lo, hi) => SegmentTouchesBox(o, d, Math.Min(max, best), lo, hi), i =>
			{
				Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
				Vector3 n = Vector3.Cross(b - a, c - a);
				float len = n.magnitude;
				if (len < 1e-12f)
					return;
				n /= len;
				float side = Vector3.Dot(o - a, n);
				if (side < 0f && !Physics.queriesHitBackfaces)
					return;
				Vector3 sn = side >= 0f ? n : -n;
				float toward = -Vector3.Dot(d, sn), ti = float.PositiveInfinity;
				Vector3 ni = sn;
				if (toward > 0f)
				{
					float tf = (Math.Abs(side) - r) / toward;
					if (tf >= 0f && InTriangle(o + d * tf - sn * r, a, b, c))
						ti = tf;
				}
				if (r > 0f && ti == float.PositiveInfinity)
				{
					for (int k = 0; k < 3; k++)
					{
						Vector3 ea = k == 0 ? a : k == 1 ? b : c, eb = k == 0 ? b : k == 1 ? c : a;
						if (RayCapsule(o, d, ea, eb, r, out float te) && te < ti)
						{
							ti = te;
							Vector3 q = o + d * te;
							ni = (q - ClosestOnSegment(q, ea, eb)).normalized;
						}
					}
				}
				if (ti < best)
					(best, bestNormal) = (ti, ni);
			});
			(t, normal) = (best, bestNormal);
			return t <= max;
		}

		static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
		{
			Vector3 e1 = b - a, e2 = c - a, ap = p - a;
			float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2), d11 = Vector3.Dot(e2, e2);
			float d20 = Vector3.Dot(ap, e1), d21 = Vector3.Dot(ap, e2), den = d00 * d11 - d01 * d01;
			if (den == 0f)
				return false;
			float v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
			return v >= -1e-5f && w >= -1e-5f && v + w <= 1f + 1e-5f;
		}

		/// <summary>The textbook closest point on triangle abc to p (by Voronoi regions).</summary>
		static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
		{
			Vector3 ab = b - a, ac = c - a, ap = p - a;
			float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
			if (d1 <= 0f && d2 <= 0f) return a;
			Vector3 bp = p - b;
			float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
			if (d3 >= 0f && d4 <= d3) return b;
			float vc = d1 * d4 - d3 * d2;
			if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
			Vector3 cp = p - c;
			float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
			if (d6 >= 0f && d5 <= d6) return c;
			float vb = d5 * d2 - d1 * d6;
			if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
			float va = d3 * d6 - d5 * d4;
			if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
			float den = 1f / (va + vb + vc);
			return a + ab * (vb * den) + ac * (vc * den);
		}

		/// <summary>Signed distance from local point q to a box of half sizes e, with the outward normal in world space.</summary>
		static float BoxDistance(Vector3 q, Vector3 e, Quaternion rot, out Vector3 normal)
		{
			float[] qa = { q.x, q.y, q.z }, ea = { e.x, e.y, e.z }, o = new float[3];
			float outside = 0f, inside = float.NegativeInfinity;
			int axis = 0;
			for (int i = 0; i < 3; i++)
			{
				float di = Math.Abs(qa[i]) - ea[i];
				if (di > 0f) { o[i] = Math.Sign(qa[i]) * di; outside += di * di; }
				if (di > inside) { inside = di; axis = i; }
			}
			if (outside > 0f)
			{
				float len = (float)Math.Sqrt(outside);
				normal = rot * (new Vector3(o[0], o[1], o[2]) / len);
				return len;
			}
			o[axis] = qa[axis] >= 0f ? 1f : -1f;
			normal = rot * new Vector3(o[0], o[1], o[2]);
			return inside;
		}

		/// <summary>Ray (o, unit d) against the box (centre c, half sizes e, rotation rot) grown by r on every side.</summary>
		internal static bool SweepBox(Vector3 o, Vector3 d, float r, float max, Vector3 c, Vector3 e, Quaternion rot, out float t, out Vector3 normal)
		{
			Quaternion inv = Quaternion.Inverse(rot);
			Vector3 lo = inv * (o - c), ld = inv * d;
			float[] oa = { lo.x, lo.y, lo.z }, da = { ld.x, ld.y, ld.z }, ea = { e.x + r, e.y + r, e.z + r };
			float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
			int axis = 0;
			float sign = 1f;
			t = 0f;
			normal = -d;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(da[i]) < 1e-9f)
				{
					if (Math.Abs(oa[i]) > ea[i])
						return false;
					continue;
				}
				float t1 = (-ea[i] - oa[i]) / da[i], t2 = (ea[i] - oa[i]) / da[i];
				if (t1 > t2) (t1, t2) = (t2, t1);
				if (t1 > tmin) { tmin = t1; axis = i; sign = da[i] > 0f ? -1f : 1f; }
				tmax = Math.Min(tmax, t2);
				if (tmin > tmax)
					return false;
			}
			if (tmin < 0f || tmin > max)
				return false;
			float[] n = new float[3];
			n[axis] = sign;
			t = tmin;
			normal = rot * new Vector3(n[0], n[1], n[2]);
			return true;
		}
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }

		/// <summary>Nothing is simulated, so a body is always at rest.</summary>
		public bool IsSleeping() => true;
	}

	public class Collision
	{
	}
}

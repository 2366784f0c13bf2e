// Stand-in for the Unity engine (UnityEngine): the index the physics queries find colliders by, a grid over the ground (x/z) of the colliders' world boxes, so that a query tests only the colliders in the cells it passes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// The colliders' world boxes in square cells over x/z. A collider is put (back) in its cells by the next query after it
	/// was made, after its transform or a parent's changed (Moved), its shape (Changed) or its mesh's geometry; colliders with
	/// no box, very large ones and those under a RectTransform (whose rect moves them) are tested by every query. Whether a
	/// collider is enabled, active, destroyed or in the layer mask is looked at by each query.
	/// </summary>
	internal static class ColliderGrid
	{
		internal class Entry
		{
			internal int order, generation, queued, seen, x0, z0, x1, z1, version;
			internal bool inCells, inAlways, inMeshes;
			internal Mesh mesh;
		}

		const float Cell = 2f, Slack = 0.01f, Far = 1e5f;
		const int MaxCells = 64;
		static readonly Dictionary<(int, int), List<Collider>> cells = new Dictionary<(int, int), List<Collider>>();
		static readonly List<Collider> always = new List<Collider>(), meshes = new List<Collider>(), pending = new List<Collider>();
		static readonly List<Transform> moved = new List<Transform>();
		static int made, generation, epoch = 1, queries, meshChanges;
		// The cells in use (x0..x1, z0..z1) and the box around the boxes in them.
		static int cx0 = int.MaxValue, cz0 = int.MaxValue, cx1 = int.MinValue, cz1 = int.MinValue;
		static Vector3 lo = Vector3.one * float.PositiveInfinity, hi = Vector3.one * float.NegativeInfinity;

		/// <summary>A new collider (in the order made, the order the queries list their results in): placed by the next query.</summary>
		internal static Entry Add(Collider c)
		{
			pending.Add(c);
			return new Entry { order = ++made, generation = generation, queued = epoch };
		}

		/// <summary>The transform or a parent of its colliders moved, turned, scaled or was put under another; a RectTransform's are tested by every query.</summary>
		internal static void Moved(Transform t)
		{
			if (t.m_Moved != epoch && !(t is RectTransform))
			{
				t.m_Moved = epoch;
				moved.Add(t);
			}
		}

		/// <summary>The collider's shape changed.</summary>
		internal static void Changed(Collider c)
		{
			if (c.entry.queued != epoch && c.entry.generation == generation)
			{
				c.entry.queued = epoch;
				pending.Add(c);
			}
		}

		/// <summary>Forgets every collider made so far (the play before's).</summary>
		internal static void Reset()
		{
			generation++;
			epoch++;
			cells.Clear();
			always.Clear();
			meshes.Clear();
			pending.Clear();
			moved.Clear();
			(cx0, cz0, cx1, cz1) = (int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
			(lo, hi) = (Vector3.one * float.PositiveInfinity, Vector3.one * float.NegativeInfinity);
		}

		static int CellOf(float v) => (int)Math.Floor(v / Cell);

		// Puts the colliders queued since the last query back in their cells.
		static void Update()
		{
			if (moved.Count == 0 && pending.Count == 0 && Mesh.changes == meshChanges)
				return;
			foreach (Transform t in moved)
				Walk(t);
			moved.Clear();
			if (Mesh.changes != meshChanges)
			{
				meshChanges = Mesh.changes;
				foreach (MeshCollider m in meshes)
					if (m.m_Destroyed || (object)m.sharedMesh != m.entry.mesh || (m.sharedMesh is null ? -1 : m.sharedMesh.version) != m.entry.version)
						Changed(m);
			}
			epoch++;
			foreach (Collider c in pending)
				Place(c);
			pending.Clear();
		}

		static void Walk(Transform t)
		{
			foreach (Component c in t.gameObject.m_Components)
				if (c is Collider collider)
					Changed(collider);
			foreach (Transform child in t.m_Children)
				Walk(child);
		}

		static void Place(Collider c)
		{
			Entry e = c.entry;
			if (e.generation != generation)
				return;
			Remove(c);
			if (c.m_Destroyed)
				return;
			if (c is MeshCollider m)
			{
				(e.mesh, e.version) = (m.sharedMesh, m.sharedMesh is null ? -1 : m.sharedMesh.version);
				if (!e.inMeshes)
					meshes.Add(c);
				e.inMeshes = true;
			}
			bool rect = false;
			for (Transform t = c.transform; t is not null && !rect; t = t.m_Parent)
				rect = t is RectTransform;
			bool box = c.WorldBounds(out Vector3 min, out Vector3 max);
			(e.x0, e.z0, e.x1, e.z1) = box ? (CellOf(min.x), CellOf(min.z), CellOf(max.x), CellOf(max.z)) : (0, 0, -1, -1);
			// (Not within Far also takes in NaN.)
			if (!box || rect || !(Math.Max(Math.Abs(min.x), Math.Abs(min.z)) < Far && Math.Max(Math.Abs(max.x), Math.Abs(max.z)) < Far)
				|| (long)(e.x1 - e.x0 + 1) * (e.z1 - e.z0 + 1) > MaxCells)
			{
				always.Add(c);
				e.inAlways = true;
				return;
			}
			for (int x = e.x0; x <= e.x1; x++)
				for (int z = e.z0; z <= e.z1; z++)
				{
					if (!cells.TryGetValue((x, z), out List<Collider> list))
						cells[(x, z)] = list = new List<Collider>();
					list.Add(c);
				}
			e.inCells = true;
			(cx0, cz0, cx1, cz1) = (Math.Min(cx0, e.x0), Math.Min(cz0, e.z0), Math.Max(cx1, e.x1), Math.Max(cz1, e.z1));
			(lo, hi) = (Collider.Min(lo, min), Vector3.Max(hi, max));
		}

		static void Remove(Collider c)
		{
			Entry e = c.entry;
			if (e.inAlways)
				always.Remove(c);
			if (e.inCells)
				for (int x = e.x0; x <= e.x1; x++)
					for (int z = e.z0; z <= e.z1; z++)
						cells[(x, z)].Remove(c);
			if (e.inMeshes && c.m_Destroyed)
				meshes.Remove(c);
			e.inAlways = e.inCells = false;
			e.inMeshes &= !c.m_Destroyed;
		}

		/// <summary>
		/// The enabled colliders on active objects in the layer mask whose world boxes, grown by r, the spheres of radius r
		/// at the samples, moved along the unit direction d for up to max, may touch (every one that does), in the order made.
		/// </summary>
		internal static List<Collider> Near(List<Vector3> samples, Vector3 d, float max, float r, int layerMask)
		{
			Update();
			int query = ++queries;
			List<Collider> found = new List<Collider>(always);
			float grow = r + Slack;
			Vector3 g = Vector3.one * grow;
			// Pieces of the sweep that pass at most about a cell along x and along z.
			float step = Cell / Math.Max(Math.Max(Math.Abs(d.x), Math.Abs(d.z)), 1e-6f);
			void Take(List<Collider> list)
			{
				foreach (Collider c in list)
					if (c.entry.seen != query)
					{
						c.entry.seen = query;
						found.Add(c);
					}
			}
			foreach (Vector3 s in samples)
			{
				if (cx0 > cx1 || !Collider.SegmentTouchesBox(s, d, max, lo - g, hi + g, out float enter, out float leave))
					continue;
				if (!float.IsFinite(s.x + s.y + s.z + d.x + d.y + d.z + grow + enter + leave))
				{
					// A NaN or infinite query: each collider's own box test may pass it, so every one is tested.
					foreach (List<Collider> list in cells.Values)
						Take(list);
					continue;
				}
				int pieces = (int)Math.Clamp(Math.Ceiling((leave - enter) / step), 1, 4096);
				for (int i = 0; i < pieces; i++)
				{
					Vector3 a = s + d * (enter + (leave - enter) * i / pieces), b = s + d * (i == pieces - 1 ? leave : enter + (leave - enter) * (i + 1) / pieces);
					int x1 = Math.Min(cx1, CellOf(Math.Max(a.x, b.x) + grow)), z1 = Math.Min(cz1, CellOf(Math.Max(a.z, b.z) + grow));
					for (int x = Math.Max(cx0, CellOf(Math.Min(a.x, b.x) - grow)); x <= x1; x++)
						for (int z = Math.Max(cz0, CellOf(Math.Min(a.z, b.z) - grow)); z <= z1; z++)
							if (cells.TryGetValue((x, z), out List<Collider> list))
								Take(list);
				}
			}
			// Destroyed ones leave the grid.
			foreach (Collider c in found)
				if (c.m_Destroyed)
					Remove(c);
			found.RemoveAll(c => c.m_Destroyed || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0);
			found.Sort((a, b) => a.entry.order.CompareTo(b.entry.order));
			return found;
		}
	}
}

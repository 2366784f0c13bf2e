using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class WaterBehavior : MonoBehaviour
{
	public Mesh mesh { get; private set; }
	public MeshFilter meshFilter { get; private set; }
	public MeshCollider meshCollider { get; private set; }

	public void SetupMesh()
	{
		mesh = new Mesh();
		meshFilter = GetComponent<MeshFilter>();
		meshCollider = GetComponent<MeshCollider>();
		meshFilter.mesh = mesh;
		if(meshCollider != null)
		{
			meshCollider.sharedMesh = mesh;
		}
	}

	public void UpdateMesh()
	{
		// Reassigning the mesh ensures the bounds are updated to encompass the new data.
		meshFilter.mesh = mesh;
		if(meshCollider != null)
		{
			meshCollider.sharedMesh = mesh;
		}
	}

	public void Update()
	{
        Renderer renderer = GetComponent<Renderer>();
        Color color = Color.Lerp(new Color(0f, 0.07f, 0.14f), new Color(0f, 0.13f, 0.33f), Manager<TimeManager>.Instance.daylight);
        float brightness = Mathf.Lerp(0.125f, 0.5f, Manager<TimeManager>.Instance.daylight);
        renderer.material.SetFloat("_FoamBrightness", brightness);
        renderer.material.SetColor("_Color", color);
    }
}

public class WaterManager : Manager<WaterManager>
{
	public bool waterDirty;

	public WaterManager()
	{
		// Flat per-tile water flags indexed by TileIndex; 1 means water, 0 means none.
		tileWater = new byte[2179617];

		GameObject go = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[25]);
		go.transform.parent = ManagerBehavior.Instance.transform;
		behavior = go.GetComponent<WaterBehavior>();
		behavior.SetupMesh();
	}

	public override void ClearMap()
	{
		for(int i = 0; i < tileWater.Length; i++)
		{
			tileWater[i] = 0;
		}

		water.Clear();
		waterAccessPositions.Clear();

		base.ClearMap();
	}

	/// <summary>
	/// Straight-line nearest access point; returns TilePos.Invalid when no access positions are
	/// registered.
	/// </summary>
	public TilePos GetClosestAccessibleWater(TilePos pos)
    {
		TilePos closestWaterPos = TilePos.Invalid;
		float closestDist = float.MaxValue;
		foreach(TilePos waterPos in waterAccessPositions)
        {
			TilePos delta = waterPos - pos;
			float mag = delta.magnitude;
			if(mag < closestDist)
            {
				closestDist = mag;
				closestWaterPos = waterPos;
            }
        }
		return closestWaterPos;
    }

	public override void PostLoad()
	{
		base.PostLoad();

		// Rebuilds the unsaved tileWater flags from the saved water dictionary; out-of-bounds keys
		// stay in the dictionary but get no flag.
		foreach(KeyValuePair<TilePos, WaterTile> kvp in water)
		{
			if(kvp.Key.IsInBounds())
			{
				TileIndex index = kvp.Key;
				tileWater[index] = 1;
			}
		}

		RefreshVisible();
	}

	public override void LevelChanged()
	{
		base.LevelChanged();

		RefreshVisible();
	}

	/// <summary>
	/// Stores the tile with a default WaterTile, which resets any shore value, and marks water
	/// dirty so the next Tick recomputes shores and the mesh.
	/// </summary>
	public void SetWater(TilePos tile)
	{
		if(tile.IsInBounds())
		{
			TileIndex index = tile;
			tileWater[index] = 1;
		}

		water[tile] = default;
		waterDirty = true;
	}

	public bool WaterAt(TileIndex index)
	{
		return index.IsInBounds() && tileWater[index] == 1;
	}

	public void AddWaterAccesPosition(TilePos pos)
    {
		waterAccessPositions.Add(pos);
    }
	public void RemoveWaterAccesPosition(TilePos pos)
	{
		waterAccessPositions.Remove(pos);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Batches any number of SetWater calls into one recompute per tick.
		if(waterDirty == true)
		{
			UpdateParameters();
			RefreshVisible();

			waterDirty = false;
		}
	}

	public void UpdateParameters()
	{
		// We use an algorithm similar to A* to find the distance from each water tile to the shore.
		// At the end, we'll have our final distances in the 'shore' member of each tile.
		if(water.Count > 0)
		{
			HashSet<TilePos> open = new HashSet<TilePos>(water.Keys);
			HashSet<TilePos> pending = new HashSet<TilePos>();
			HashSet<TilePos> closed = new HashSet<TilePos>();

			// Returns 1 next to non-water in bounds, a closed neighbour's shore plus one, or
			// int.MaxValue when nothing is known yet, including beyond the map edge.
			int GetShoreDist(TilePos from, TilePos delta)
			{
				TilePos to = from + delta;

				if(to.IsInBounds())
				{
					if(!water.ContainsKey(to))
					{
						// We've found the shore.
						return 1;
					}
					else if(closed.Contains(to))
					{
						return water[to].shore + 1;
					}
				}

				return int.MaxValue;
            }

			// Sometimes, a tile initially thinks that it lies very far from shore 
			// because the closest shore is in a direction that it hasn't looked.
			// 'MaybeOpenNeighbor' takes care of propagating from a given tile
			// to re-open a closed neighbor tile when it realizes it should visit it again.		
			void MaybeOpenNeighbor(TilePos from, TilePos delta, int newShore)
			{
				TilePos to = from + delta;

				if(water.ContainsKey(to))
				{
					if(pending.Contains(to))
					{
						pending.Remove(to);
						open.Add(to);
					}
					else if(closed.Contains(to))
					{
						if(newShore < water[to].shore)
						{
							closed.Remove(to);
							open.Add(to);
						}
					}
				}
            }

			// Tiles with no known shore wait in pending until a neighbour closes and reopens them;
			// a tile surrounded only by out-of-bounds or unresolved water stays pending.
			while(open.Count > 0)
			{
				TilePos tile = open.First();
				open.Remove(tile);

				int newShore = int.MaxValue;
				
				int xPosDist = GetShoreDist(tile, TilePos.StepXPos);
				if(xPosDist < newShore)
                {
					newShore = xPosDist;
                }

				int xNegDist = GetShoreDist(tile, TilePos.StepXNeg);
				if(xNegDist < newShore)
				{
					newShore = xNegDist;
				}

				int zPosDist = GetShoreDist(tile, TilePos.StepZPos);
				if(zPosDist < newShore)
				{
					newShore = zPosDist;
				}

				int zNegDist = GetShoreDist(tile, TilePos.StepZNeg);
				if(zNegDist < newShore)
				{
					newShore = zNegDist;
				}

				if(newShore < int.MaxValue)
				{
					// We found some valid shore.
					WaterTile stateCpy = water[tile];
					// Stored as a byte, so distances above 255 wrap; a tile three steps from shore
					// through water gets 3.
					stateCpy.shore = (byte)newShore;
					water[tile] = stateCpy;

					// Close this tile off.
					closed.Add(tile);

					// Reopen any pending tiles that can be explored from here.
					MaybeOpenNeighbor(tile, TilePos.StepXPos, newShore + 1);
					MaybeOpenNeighbor(tile, TilePos.StepXNeg, newShore + 1);
					MaybeOpenNeighbor(tile, TilePos.StepZPos, newShore + 1);
					MaybeOpenNeighbor(tile, TilePos.StepZNeg, newShore + 1);
				}
				else
				{
					// We didn't find any valid shore... yet.
					pending.Add(tile);
				}
			}
		}
	}

	// Gets the shore distance of a water tile, or 0 if the tile has no water.
	private float GetShore(TilePos tile)
	{
		if(water.TryGetValue(tile, out WaterTile waterTile))
		{
			return waterTile.shore;
		}

		return 0.0f;
	}

	public void RefreshVisible()
	{
		behavior.mesh.Clear();
		// 32-bit indices are needed because each tile adds four vertices and large water areas can
		// pass the 65535 limit of 16-bit indices.
		behavior.mesh.indexFormat = IndexFormat.UInt32;

		List<Vector3> verts = new List<Vector3>(water.Count * 4);
		List<Vector2> coords = new List<Vector2>(water.Count * 4);
		List<int> tris = new List<int>(water.Count * 6);

		foreach(TilePos tile in water.Keys)
		{
			// Hides water above the currently viewed layer.
			if(tile.y > Manager<PropManager>.Instance.layer)
			{
				continue;
			}

			if(tile.y < Manager<PropManager>.Instance.layer && water.ContainsKey(tile + TilePos.StepYPos))
			{
				// We don't need to visibly render surfaces buried beneath surfaces.
				continue;
			}

			Vector3[] corners = new Vector3[4];
			corners[0] = Manager<TerrainManager>.Instance.NegXNegZCorner(tile, false);
			corners[1] = Manager<TerrainManager>.Instance.PosXNegZCorner(tile, false);
			corners[2] = Manager<TerrainManager>.Instance.NegXPosZCorner(tile, false);
			corners[3] = Manager<TerrainManager>.Instance.PosXPosZCorner(tile, false);

			// Round the y of each corner to the nearest unit.
			corners[0].y = Mathf.Round(corners[0].y);
			corners[1].y = Mathf.Round(corners[1].y);
			corners[2].y = Mathf.Round(corners[2].y);
			corners[3].y = Mathf.Round(corners[3].y);

			verts.Add(corners[0]);
			verts.Add(corners[2]);
			verts.Add(corners[3]);
			verts.Add(corners[1]);

			// Each corner's shore value is the sum of the shore distances of the tiles that share it.
			float shore = GetShore(tile);
			float xNeg = GetShore(tile + TilePos.StepXNeg);
			float xPos = GetShore(tile + TilePos.StepXPos);
			float zNeg = GetShore(tile + TilePos.StepZNeg);
			float zPos = GetShore(tile + TilePos.StepZPos);
			float xNegzNeg = GetShore(tile + TilePos.StepXNegZNeg);
			float xNegzPos = GetShore(tile + TilePos.StepXNegZPos);
			float xPoszNeg = GetShore(tile + TilePos.StepXPosZNeg);
			float xPoszPos = GetShore(tile + TilePos.StepXPosZPos);

			// UV x carries the summed shore of up to four tiles scaled down by 1024; for example
			// shores 1, 2, 2, 3 give 8/1024 = 0.0078.
			coords.Add(new Vector2((xNeg + xNegzNeg + zNeg + shore) / 1024.0f, 0));
			coords.Add(new Vector2((xNeg + xNegzPos + zPos + shore) / 1024.0f, 0));
			coords.Add(new Vector2((xPos + xPoszPos + zPos + shore) / 1024.0f, 0));
			coords.Add(new Vector2((xPos + xPoszNeg + zNeg + shore) / 1024.0f, 0));
			
			// Two triangles per quad over the four vertices just added, in the order negX-negZ,
			// negX-posZ, posX-posZ, posX-negZ.
			tris.Add(verts.Count - 4);
			tris.Add(verts.Count - 3);
			tris.Add(verts.Count - 2);

			tris.Add(verts.Count - 4);
			tris.Add(verts.Count - 2);
			tris.Add(verts.Count - 1);
		}
		
		behavior.mesh.vertices = verts.ToArray();
		behavior.mesh.uv = coords.ToArray();
		behavior.mesh.triangles = tris.ToArray();

		behavior.UpdateMesh();
	}

	private Dictionary<TilePos, WaterTile> water = new Dictionary<TilePos, WaterTile>();
	private List<TilePos> waterAccessPositions = new List<TilePos>();
	// Don't need to save tileWater because it is redundant, we can always recompute it.
	[OctSaveIgnoreField]
	private byte[] tileWater;
	private WaterBehavior behavior;
}

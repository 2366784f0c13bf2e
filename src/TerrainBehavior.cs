/*
 * Owns a generated terrain mesh and hands it to the object's MeshFilter and, if there is one, its
 * MeshCollider. SetupMesh must run before UpdateMesh, which reassigns the same mesh so the filter
 * and collider pick up edits made to it.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainBehavior : MonoBehaviour
{
	public Mesh mesh { get; private set; }

	public MeshFilter meshFilter { get; private set; }

	public MeshCollider meshCollider { get; private set; }

	public bool isCap { get; private set; }

	public void SetIsCap(bool isCap)
	{
		this.isCap = isCap;
	}

	public void SetupMesh()
	{
		mesh = new Mesh();
		meshFilter = GetComponent<MeshFilter>();
		meshCollider = GetComponent<MeshCollider>();
		meshFilter.mesh = mesh;
		if (meshCollider != null)
		{
			meshCollider.sharedMesh = mesh;
		}
	}

	public void UpdateMesh()
	{
		meshFilter.mesh = mesh;
		if (meshCollider != null)
		{
			meshCollider.sharedMesh = mesh;
		}
	}
}

using UnityEngine;

/// <summary>
/// A light a prop instantiates from a prefab once built, parented to the named caster bone at an
/// offset.
/// </summary>
public class PropLight
{
	public string caster;

	public ManagerBehavior.Prefab unityPrefab;

	public Vector3 offset;
}

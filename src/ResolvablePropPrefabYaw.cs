/*
 * Pairs an index into resolvablePrefabs with a yaw and a priority; None sets all three to -1.
 */
using UnityEngine;

public struct ResolvablePropPrefabYaw
{
    public int prefab;
    public int yaw;
    public float priority;

	public ResolvablePropPrefabYaw(int prefab, int yaw, float priority)
	{
        this.prefab = prefab;
        this.yaw = yaw;
        this.priority = priority;
	}

	public static ResolvablePropPrefabYaw None = new ResolvablePropPrefabYaw(-1, -1, -1);
}

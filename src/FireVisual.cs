/*
 * Per-fire GPU record of five floats, 20 bytes, matching Size.
 */
using UnityEngine;

public struct FireVisual
{
    public Vector3 pos;
    public float scale;
    public float id;

    public static int Size()
    {
        return 20;
    }
}

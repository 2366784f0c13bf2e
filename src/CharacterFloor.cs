/*
 * Floor sample under a character: a height, a surface normal and a derived walkable flag.
 */
using UnityEngine;

public struct CharacterFloor
{
    public float height { get; private set; }
    public Vector3 normal { get; private set; }
    public bool walkable { get; private set; }

    public CharacterFloor (float height, Vector3 normal)
    {
        this.height = height;
        this.normal = normal;
        // Walkable when the normal's upward part is at least 0.5, which for a unit normal means a
        // slope of at most 60 degrees.
        walkable = this.normal.y >= 0.5f;
    }

    /// <summary>
    /// Default struct value: height 0, zero normal, not walkable.
    /// </summary>
    public static CharacterFloor None;
}

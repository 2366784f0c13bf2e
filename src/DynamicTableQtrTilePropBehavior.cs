/*
 * Gives every instanced material of this prop the dynamic-table shader, after the base material
 * setup.
 */
using UnityEngine;

public class DynamicTableQtrTilePropBehavior : PropBehavior
{
    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        mat.shader = ManagerBehavior.Instance.DynamicTableShader;
    }
}

/*
 * Gives each instanced material the fire shader with emission switched on.
 */
using UnityEngine;

public class FireBehavior : ActorBehavior
{
    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        mat.shader = ManagerBehavior.Instance.FireShader;
        mat.EnableKeyword("_EMISSION");
    }
}

/*
 * Makes item bit renderers use the shared item shader with instance coloring off, and forwards
 * selection to the parent actor.
 */
using UnityEngine;

public class InstancedItemBitBehavior : OctBehavior
{
    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        mat.shader = ManagerBehavior.Instance.ItemShader;
        mat.SetInt("_InstanceColor", 0);
    }

    public override ActorBehavior Select()
    {
        return GetComponentInParent<ActorBehavior>();
    }
}

/*
 * Stamps the crated prop's icon onto a crate's renderers by swapping its Icons material for a new
 * one built from the icon stamp shader.
 */
using UnityEngine;

public class PropCrateItemBehavior : InstancedItemBehavior
{
    protected override void UpdateRendererMats(Renderer renderer)
    {
        base.UpdateRendererMats(renderer);
        if (actor is ItemActor itemActor)
        {
            if (itemActor.item is PropCrateInstancedItem crateItem)
            {
                // The sharedMaterials getter returns a copy of the array, so the changed array is
                // assigned back below.
                var mats = renderer.sharedMaterials;
                for (int j = 0; j < mats.Length; ++j)
                {
                    if (mats[j].name == "Icons")
                    {
                        mats[j] = new Material(ManagerBehavior.Instance.IconStampShader);
                        mats[j].SetTexture("_AlbedoMap", crateItem.prop.type.iconTexture);
                        // Only the first Icons material is replaced.
                        break;
                    }
                }
                renderer.sharedMaterials = mats;
            }
        }
    }
}

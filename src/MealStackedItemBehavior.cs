/*
 * Rendering for meal stacks: known food materials are tagged with a colour slot number when
 * instanced. When an actor is set, the four ingredient tints of a generated meal type are written
 * into each renderer's property block.
 */
using UnityEngine;

public class MealStackedItemBehavior : StackedItemBehavior
{
    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        // Materials are matched by name, and each recognised one gets a slot number from 0 to 3
        // and the CLIP_CLEAR keyword. Any other material is left as the base class set it up.
        switch (mat.name)
        {
            case "soupBase":
                mat.SetInt("_InstanceColor", 0);
                mat.EnableKeyword("CLIP_CLEAR");
                break;

            case "foodItem_01":
                mat.SetInt("_InstanceColor", 1);
                mat.EnableKeyword("CLIP_CLEAR");
                break;

            case "foodItem_2":
                mat.SetInt("_InstanceColor", 2);
                mat.EnableKeyword("CLIP_CLEAR");
                break;

            case "foodItem_04":
                mat.SetInt("_InstanceColor", 3);
                mat.EnableKeyword("CLIP_CLEAR");
                break;
        }
    }

    public override void SetActor(Actor actor)
    {
        base.SetActor(actor);
        if (itemActor.item != null)
        {
            // Only generated meal types carry tints, so an item of any other type keeps its
            // renderers unchanged.
            if (itemActor.item.type is MealGeneratedItemType generatedType)
            {
                foreach (var renderer in renderers)
                {
                    var mat = OctBehavior.GetMatProps(renderer);
                    // Slot 0 is present because the meal constructor builds four colours; the
                    // count checks below fall back to Color.clear.
                    mat.SetColor("_InstanceColor0", generatedType.ingredientColors[0]);
                    if (generatedType.ingredientColors.Count > 1)
                    {
                        mat.SetColor("_InstanceColor1", generatedType.ingredientColors[1]);
                    }
                    else
                    {
                        mat.SetColor("_InstanceColor1", Color.clear);
                    }
                    if (generatedType.ingredientColors.Count > 2)
                    {
                        mat.SetColor("_InstanceColor2", generatedType.ingredientColors[2]);
                    }
                    else
                    {
                        mat.SetColor("_InstanceColor2", Color.clear);
                    }
                    if (generatedType.ingredientColors.Count > 3)
                    {
                        mat.SetColor("_InstanceColor3", generatedType.ingredientColors[3]);
                    }
                    else
                    {
                        mat.SetColor("_InstanceColor3", Color.clear);
                    }
                    // A per-renderer property block lets meals that share a material show
                    // different tints.
                    renderer.SetPropertyBlock(mat);
                }
            }
        }
    }
}

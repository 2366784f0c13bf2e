/*
 * Hair cosmetic that can swap in a separate cap-compatible prefab. After initialization it tags
 * each of that prefab's materials with the index of the instance color listing the material by
 * name.
 */
using UnityEngine;

public class HairCharacterCosmetic : StaticCharacterCosmetic
{
    public CharacterCosmeticBehavior capPrefab;

    public HairCharacterCosmetic (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override void PostInit ()
    {
        base.PostInit();
        // Writes into shared materials, so every user of these material assets sees the index.
        // Only the first matching instance color is applied to each material.
        if (capPrefab != null)
            foreach (var ren in capPrefab.renderers)
                foreach (var mat in ren.sharedMaterials)
                    for (int i = 0; i < instanceColors.Count; ++i)
                        if (instanceColors[i].materials.Contains(mat.name))
                        {
                            mat.SetInt("_InstanceColor", i);
                            break;
                        }
    }

    protected override CharacterCosmeticBehavior GetPrefab (CharacterCosmeticInstance instance, CharacterBehavior charBeh)
    {
        // The cap prefab is used only when one is set and the character has something equipped in
        // the Cap slot; otherwise the normal prefab is used.
        if (capPrefab != null && charBeh != null
         && charBeh.character != null && charBeh.character.inventory.GetEquipped("Cap") != null)
            return capPrefab;
        return prefab;
    }
}

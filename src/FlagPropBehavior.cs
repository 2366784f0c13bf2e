/*
 * Gives flag props a waving-flag material that carries the flag's emblem.
 * SetInstancedMatProperties copies the prop's "Secondary" color slot into _PrimaryColor and
 * replaces each "WavingFlag" shared material with the result of GetFlagMaterial. GetFlagMaterial
 * builds at most one material per FlagPropMaterialSettings and keeps it in a static dictionary, so
 * flags with equal settings share it. InitInstancedMaterial switches materials whose names are in
 * the prop manager's flag material list to the flag shader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlagPropBehavior : PropBehavior
{
    /// <summary>
    /// Shared by every flag behavior and keyed by the base material and emblem pair; nothing in
    /// this class removes entries.
    /// </summary>
    private static Dictionary<FlagPropMaterialSettings, Material> flagMaterials = new Dictionary<FlagPropMaterialSettings, Material>();

    public IFlagActor flag
    {
        get
        {
            return actor as IFlagActor;
        }
    }

    private Material GetFlagMaterial()
    {
        Material wavingFlagMaterial = GetInstancedMaterial("WavingFlag");
        // Without a flag actor there is no emblem, so the plain instanced material is returned and
        // nothing is cached.
        if (flag != null)
        {
            FlagPropMaterialSettings settings = new FlagPropMaterialSettings(wavingFlagMaterial, flag.emblem);
            Material material;
            if (flagMaterials.TryGetValue(settings, out material))
            {
                return material;
            }
            material = new Material(wavingFlagMaterial);
            // A null emblem falls back to the black texture, so the shader always gets an _Emblem
            // texture.
            material.SetTexture("_Emblem", flag.emblem != null ? flag.emblem.texture : ManagerBehavior.Instance.BlackTexture);
            flagMaterials[settings] = material;
            return material;
        }
        else
        {
            return wavingFlagMaterial;
        }
    }

    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        if (Manager<PropManager>.Instance.flagMaterials.Contains(mat.name))
        {
            mat.shader = ManagerBehavior.Instance.FlagShader;
        }
    }

    public override void SetInstancedMatProperties(Component comp, MaterialPropertyBlock properties, PropType type = null)
    {
        base.SetInstancedMatProperties(comp, properties, type);
        PropActor prop = actor as PropActor;
        if (prop != null)
        {
            int secondaryColorSlot = prop.type.GetColorSlot("Secondary");
            // GetColorSlot gives -1 when the type has no "Secondary" slot; the color is then left
            // as the base set it.
            if (secondaryColorSlot != -1)
            {
                properties.SetColor("_PrimaryColor", prop.materialColors[secondaryColorSlot]);
            }
        }
        Renderer renderer = comp as Renderer;
        if (renderer != null)
        {
            // The array is edited in place and then written back, since changes only reach the
            // renderer through the assignment below.
            Material[] materials = renderer.sharedMaterials;
            for (int ii = 0; ii < materials.Length; ii++)
            {
                if (materials[ii].name == "WavingFlag")
                {
                    materials[ii] = GetFlagMaterial();
                }
            }
            renderer.sharedMaterials = materials;
        }
    }
}

/*
 * Data-defined decal kind. Non-default instances register with DecalManager, and PostInit builds
 * two materials per type from the shared templates: one with diffuse and normal maps, one with
 * diffuse only.
 */
using UnityEngine;

public class DecalType : OctDatGlobal
{
    public Material material;

    public Material noNormalsMaterial;

    public Texture diffuse;

    public Texture normal;

    public float scale;

    public DecalType(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<DecalManager>.Instance.AddType(this);
        }
    }

    public override void PostInit()
    {
        base.PostInit();

        // A new Material per type, so setting textures leaves the shared template unchanged.
        this.material = new Material(ManagerBehavior.Instance.decalMaterial.shader);
        this.material.CopyPropertiesFromMaterial(ManagerBehavior.Instance.decalMaterial);
        this.material.mainTexture = this.diffuse;
        this.material.SetTexture("_BumpMap", this.normal);

        this.noNormalsMaterial = new Material(ManagerBehavior.Instance.noNormalsDecalMaterial.shader);
        this.noNormalsMaterial.CopyPropertiesFromMaterial(ManagerBehavior.Instance.noNormalsDecalMaterial);
        this.noNormalsMaterial.mainTexture = this.diffuse;
    }
}

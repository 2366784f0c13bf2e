using UnityEngine;

public class EmblemPropBehavior : PropBehavior
{
    /// <summary>
    /// A placed prop uses its actor's chosen emblem colour; a preview with only a type falls back
    /// to the palette default, skipped when the default index is out of range.
    /// </summary>
    public override void SetInstancedMatProperties(Component comp, MaterialPropertyBlock properties, PropType type = null)
    {
        base.SetInstancedMatProperties(comp, properties, type);

        PropActor myActor;
        if ((myActor = this.actor as PropActor) != null)
        {
            int emblemSlot = myActor.type.GetColorSlot("Emblem");
            // -1 means the type has no Emblem colour slot.
            if (emblemSlot != -1)
            {
                properties.SetColor("_EmblemColor", myActor.materialColors[emblemSlot]);
            }
        }
        else if (type != null)
        {
            int emblemSlot = type.GetColorSlot("Emblem");
            if (emblemSlot != -1)
            {
                PropColorSlot theSlot = type.colorSlots[emblemSlot];
                if (theSlot.palette != null && theSlot.palette.colors.Count > theSlot.defaultEntry)
                {
                    properties.SetColor("_EmblemColor", theSlot.palette.colors[theSlot.defaultEntry]);
                }
            }
        }
    }

    public override void InitInstancedMaterial(Renderer renderer, Material mat)
    {
        base.InitInstancedMaterial(renderer, mat);
        mat.shader = ManagerBehavior.Instance.EmblemShader;

        // It seems like unity can only pick up that this is a texture that needs to
        // be uploaded for a material if the same property is used for some part of 
        // the definition of the material itself.
        mat.SetTexture("_Emblem", ManagerBehavior.Instance.SampleEmblem);
    }
}

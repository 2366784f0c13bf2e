/*
 * Gives carpets the carpet shader, an emblem texture and an emblem tint. A placed carpet takes the
 * tint from its own material colours in the "Emblem" colour slot. Without an actor but with a type
 * given, it uses that slot's default palette entry. If the type has no such slot, no emblem tint
 * is set.
 */
using UnityEngine;

public class CarpetPropBehavior : PropBehavior {
    public override void SetInstancedMatProperties(Component comp, MaterialPropertyBlock properties, PropType type = null) {
        base.SetInstancedMatProperties(comp, properties, type);

        if (actor is PropActor prActor) {
            int emblemSlot = prActor.type.GetColorSlot("Emblem");

            // GetColorSlot returns -1 when the type has no "Emblem" slot; nothing is set then.
            if (emblemSlot != -1) {
                properties.SetColor("_EmblemColor", prActor.materialColors[emblemSlot]);
            }
        } else if (type != null) {
            int emblemSlot = type.GetColorSlot("Emblem");

            if (emblemSlot != -1) {
                PropColorSlot colorSlot = type.colorSlots[emblemSlot];

                // Guards against a missing palette or a default entry past the end of it; in
                // either case the tint is left unset.
                if (colorSlot.palette != null && colorSlot.palette.colors.Count > colorSlot.defaultEntry) {
                    properties.SetColor("_EmblemColor", colorSlot.palette.colors[colorSlot.defaultEntry]);
                }
            }
        }
    }

    public override void InitInstancedMaterial(Renderer renderer, Material mat) {
        base.InitInstancedMaterial(renderer, mat);

        // Runs after the base setup so that the carpet shader and emblem texture are set last.
        mat.shader = ManagerBehavior.Instance.CarpetShader;
        mat.SetTexture("_Emblem", ManagerBehavior.Instance.SampleEmblem);
    }
}

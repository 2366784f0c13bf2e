/*
 * Colours leather items from their creature's hide colour. Skin and Edge materials are mapped to
 * instance colour slots 0 and 1, and SetActor fills slot 0 with the colour as is and slot 1 with a
 * darker shade.
 */
using UnityEngine;


public class LeatherStackedItemBehavior : StackedItemBehavior {
	public override void InitInstancedMaterial(Renderer renderer, Material mat) {
		base.InitInstancedMaterial(renderer, mat);
		switch(mat.name) {
		case "Skin":
			mat.SetInt("_InstanceColor", 0);
			break;
		case "Edge":
			mat.SetInt("_InstanceColor", 1);
			break;
		}
	}

	public override void SetActor(Actor actor) {
		base.SetActor(actor);

		LeatherGeneratedItemType type = itemActor.item.type as LeatherGeneratedItemType;
		if(type != null) {
			foreach(Renderer renderer in renderers) {
				MaterialPropertyBlock matProps = OctBehavior.GetMatProps(renderer);

				//We have corpse type, with hide color, pull that
				float h, s, v;
				Color.RGBToHSV(type.corpseType.characterType.hideColor, out h, out s, out v);

				// Slot 0 round-trips through HSV unchanged, while slot 1 keeps hue and saturation
				// at 75% value. For example, v 0.8 becomes 0.6.
				matProps.SetColor("_InstanceColor0", Color.HSVToRGB(h, s, v));
				matProps.SetColor("_InstanceColor1", Color.HSVToRGB(h, s, v * 0.75f));

				renderer.SetPropertyBlock(matProps);
			}
		}
	}
}

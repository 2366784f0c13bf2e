/*
 * Colours hide items from their creature's hide colour. Materials named Skin and Edge are mapped
 * to instance colour slots 0 and 1, and SetActor fills those slots on each renderer with darker,
 * less saturated versions of that colour.
 */
using UnityEngine;


public class HideStackedItemBehavior : StackedItemBehavior {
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

		HideGeneratedItemType type = itemActor.item.type as HideGeneratedItemType;
		if(type != null) {
			foreach(Renderer renderer in renderers) {
				MaterialPropertyBlock matProps = OctBehavior.GetMatProps(renderer);

				//We have corpse type, with hide color, pull that
				float h, s, v;
				// Scaling in HSV keeps the hue. For example, s 0.8 and v 1.0 give slot 0 s 0.6, v
				// 0.75 and slot 1 s 0.4, v 0.5.
				Color.RGBToHSV(type.corpseType.characterType.hideColor, out h, out s, out v);

				matProps.SetColor("_InstanceColor0", Color.HSVToRGB(h, s * 0.75f, v * 0.75f));
				matProps.SetColor("_InstanceColor1", Color.HSVToRGB(h, s * 0.5f, v * 0.5f));

				renderer.SetPropertyBlock(matProps);
			}
		}
	}
}

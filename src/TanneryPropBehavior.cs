/*
 * Draws a tannery's hides. It tints the Skin and Edge materials through the item shader, finds the
 * hide renderers by name, and shows or hides each one to match the actor's slot state.
 */
using System.Globalization;
using UnityEngine;

public class TanneryPropBehavior : WorkbenchPropBehavior
{
	public TanneryPropActor tannery { get { return prop as TanneryPropActor; } }

	private Renderer[] slots = new Renderer[5];

	public override void InitInstancedMaterial(Renderer renderer, Material mat)
	{
		base.InitInstancedMaterial(renderer, mat);

		// Only materials named Skin or Edge are changed, and each picks its own instance color
		// channel.
		switch (mat.name)
		{
			case "Skin":
			{
				mat.shader = ManagerBehavior.Instance.ItemShader;
				mat.SetInt("_InstanceColor", (int)ManagerBehavior.InstanceColor.Skin);
				break;
			}
			case "Edge":
			{
				mat.shader = ManagerBehavior.Instance.ItemShader;
				mat.SetInt("_InstanceColor", (int)ManagerBehavior.InstanceColor.Edge);
				break;
			}
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		foreach (Renderer renderer in renderers)
		{
			// Renderers named Hide followed by a digit fill the slot of that digit minus one, so
			// Hide3 goes to index 2.
			if (renderer.gameObject.name.Substring(0, 4) == "Hide")
			{
				slots[int.Parse(renderer.gameObject.name.Substring(4, 1), NumberFormatInfo.InvariantInfo) - 1] = renderer;
			}
		}

		RefreshSlots();
	}

	public override void ApplyBuildProgress()
	{
		base.ApplyBuildProgress();

		RefreshSlots();
	}

	public void RefreshSlots()
	{
		for (int slot = 0; slot < 5; slot++)
		{
			if (tannery != null && tannery.slots[slot].item != null)
			{
				HideGeneratedItemType hideType = tannery.slots[slot].item.type as HideGeneratedItemType;
				if (hideType != null)
				{
					MaterialPropertyBlock props = GetMatProps(slots[slot]);

					float hue, sat, val;
					Color.RGBToHSV(hideType.corpseType.characterType.hideColor, out hue, out sat, out val);

					// An unfinished hide is drawn darker, with the main color at 75% saturation
					// and value and the edge at 50%. When complete, the main color is the
					// creature's hide color and the edge keeps full saturation at 75% value.
					bool completed = tannery.slots[slot].progress >= 1f;
					props.SetColor("_InstanceColor0", Color.HSVToRGB(hue, sat * (completed ? 1f : 0.75f), val * (completed ? 1f : 0.75f)));
					props.SetColor("_InstanceColor1", Color.HSVToRGB(hue, sat * (completed ? 1f : 0.50f), val * (completed ? 0.75f : 0.50f)));
					slots[slot].SetPropertyBlock(matProps);

					slots[slot].gameObject.SetActive(true);
				}
				else
				{
					// Slots that are empty or hold an item that is not a hide type have their
					// renderer turned off.
					slots[slot].gameObject.SetActive(false);
				}
			}
			else
			{
				slots[slot].gameObject.SetActive(false);
			}
		}
	}
}

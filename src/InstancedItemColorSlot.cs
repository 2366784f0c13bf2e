/*
 * Color slots decide the tint for a group of materials: Default gives the icon color from the
 * type, and Roll picks a color for a specific item. The base slot picks from its explicit colors,
 * the substance slot defers to the item's substance, the accent slot shifts the brightness of
 * another named slot's color, and the skin slot uses the wearer's skin color. The index is
 * assigned by InstancedItemType.PostInit and written to matching materials as _InstanceColor.
 */
using System.Collections.Generic;
using UnityEngine;

public class InstancedItemColorSlot : OctDatGlobal
{
	public InstancedItemColorSlot(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	public string name;
	public int index;
	public List<string> materials = new List<string>();
	public List<InstancedItemColor> explicitColors = new List<InstancedItemColor>();

	public float explicitColorChance = 1f;

	public virtual Color Default(InstancedItemType type) {
		if (explicitColors.Count > 0) {
			return explicitColors[0].DefaultColor();
		}
		return Color.white;
	}
	/// <summary>
	/// Weighted pick in one pass: each color allowed at the item's quality gets a chance between
	/// chanceFrom and chanceTo, and replaces the current choice with probability chance over the
	/// running total. With chances 1 and 3, the second wins 3 times in 4. White is returned when no
	/// color fits.
	/// </summary>
	public virtual Color Roll(InstancedItem item) {
		InstancedItemColor selected = null;
		float chanceTotal = 0;
		foreach(InstancedItemColor color in explicitColors) {
			float quality = item.GetQuality();
			if (quality >= color.minQuality && quality < color.maxQuality) {
				// The interpolation range ends at 1 when maxQuality is unbounded, so with
				// minQuality 0.2 a quality of 0.6 sits halfway between the two chances.
				float chance = Mathf.Lerp(color.chanceFrom, color.chanceTo, (quality - color.minQuality) / (Mathf.Min(color.maxQuality, 1) - color.minQuality));
				chanceTotal += chance;
				
				if (UnityEngine.Random.value * chanceTotal < chance) {
					selected = color;
				}
			}
		}
		if (selected != null)
			return selected.RollColor();
		return Color.white;
	}
}

public class SubstanceInstancedItemColorSlot : InstancedItemColorSlot
{
	public SubstanceInstancedItemColorSlot(OctDatGlobalInitializer initializer) : base(initializer)
	{
		// Zero means Roll uses the substance's colors unless a higher chance is set.
		explicitColorChance = 0f;
	}

	public override Color Default(InstancedItemType type) {
		if (type.substances.Count > 0 && type.substances[0].colors.Count > 0) {
			return type.substances[0].colors[0].DefaultColor();
		}
		return Color.white;
	}
	public override Color Roll(InstancedItem item) {
		if (explicitColors.Count > 0f && UnityEngine.Random.value < explicitColorChance) {
			return base.Roll(item);
		}else if (item.substance != null) {
			return item.substance.RollColor(item);
		}else{
			return Color.white;
		}
	}
}

public class AccentInstancedItemColorSlot : InstancedItemColorSlot
{
	public AccentInstancedItemColorSlot(OctDatGlobalInitializer initializer) : base(initializer)
	{
		explicitColorChance = 0f;
	}
	
	public string reference;

	public override Color Default(InstancedItemType type) {
		return Color.white;
	}
	public override Color Roll(InstancedItem item) {
		if (explicitColors.Count > 0f && UnityEngine.Random.value < explicitColorChance) {
			return base.Roll(item);
		}else{
			float h;
			float s;
			float v;
			Color.RGBToHSV(item.GetColor(reference), out h, out s, out v);
			
			// Brightness shift of at least 0.1, widened by the rarity's accent range; about one in
			// twenty common rolls gets no shift at all.
			float vd = 0.1f + OctoberMath.DistributedRandom(0f, 1f, 2f) * item.rarity.accentRange;
			if (item.rarity.name == "Common" && UnityEngine.Random.value < 0.05f)
				vd = 0f;
			
			// Darkens when brightening would pass 1, so value 0.95 with shift 0.1 becomes 0.85.
			// Otherwise it darkens on a coin flip when darkening stays above 0, and brightens in
			// the remaining cases.
			if (v + vd > 1)
			{
				vd = -vd;
			}else if (v - vd > 0 && UnityEngine.Random.value > 0.5f)
			{
				vd = -vd;
			}
			
			return Color.HSVToRGB(h, s, v + vd);
		}
	}
}

public class SkinInstancedItemColorSlot : InstancedItemColorSlot
{
	public SkinInstancedItemColorSlot(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	
	public string fallback;

	public override Color Default(InstancedItemType type) {
		return Color.white;
	}
	public override Color Roll(InstancedItem item) {
		// Only an equipped item held in a character's inventory takes the skin color; in every
		// other case the color of the slot named by fallback is used.
		if (item.inInventory != null && item.inInventory.actor as Character != null && item.equippedInSlot != -1) {
			return (item.inInventory.actor as Character).skinColor;
		}else {
			return item.GetColor(fallback);
		}
	}
}

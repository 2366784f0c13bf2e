/*
 * Definition of one item piece that belongs to a bit slot, with quality, chance, substance and
 * inlay data, plus lookups keyed by material name.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class InstancedItemBit : OctDatGlobal
{
	public InstancedItemBit(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	public InstancedItemBitSlot slot;
	public InstancedItemBitBehavior prefab;
	public CharacterCosmetic equipmentCosmetic;
    public float minQuality;
	public List<InstancedItemSubstance> substances = new List<InstancedItemSubstance>();
    public List<InstancedItemBitInlay> inlays = new List<InstancedItemBitInlay>();
    public float chanceFrom = 1f;
	public float chanceTo = 1f;
	public float maxQuality = float.MaxValue;
	
	public List<InstancedItemBitMaterialVariant> materialVariants = new List<InstancedItemBitMaterialVariant>();
	/// <summary>
	/// Returns the variant name of the first entry whose materials list contains the name, or null
	/// when none does; entries with a null list are skipped.
	/// </summary>
	public string GetSubstanceVariant(string material) {
		foreach(InstancedItemBitMaterialVariant variant in materialVariants) {
			if (variant.materials != null && variant.materials.Contains(material))
				return variant.variant;
		}
		return null;
	}
	
	public List<InstancedItemBitSecondarySubstance> secondarySubstances = new List<InstancedItemBitSecondarySubstance>();
	/// <summary>
	/// Same first-match lookup as GetSubstanceVariant, but it returns a substance instead of a
	/// variant name.
	/// </summary>
	public InstancedItemSubstance GetSecondarySubstance(string material) {
		foreach(InstancedItemBitSecondarySubstance s in secondarySubstances) {
			if (s.materials != null && s.materials.Contains(material))
				return s.substance;
		}
		return null;
	}
	
	/// <summary>
	/// Registers the bit with its slot, so the slot's bits list holds every bit that names it; a
	/// bit without a slot is not registered anywhere.
	/// </summary>
	public override void PostInit() {
		if (slot != null) {
			slot.bits.Add(this);
		}
	}
}

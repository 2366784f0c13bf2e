/*
 * Substance definition: a base material plus color options and named variants. GetMaterialInstance
 * builds and caches copies of that material adjusted to a renderer's reference material, shader
 * and optional inlay. RollColor picks a color for an item by quality-weighted chance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public class InstancedItemSubstance : OctDatGlobal
{
	public InstancedItemSubstance(OctDatGlobalInitializer initializer) : base(initializer)
	{
	}
	public Material material;
    public float minQuality;
	public float chanceFrom = 1f;
	public float chanceTo = 1f;
	public float maxQuality = float.MaxValue;
	
	public List<InstancedItemColor> colors = new List<InstancedItemColor>();
	public List<InstancedItemSubstanceVariant> variants = new List<InstancedItemSubstanceVariant>();
	
	/// <summary>
	/// Falls back to this substance itself when no variant has the given name, so callers always
	/// get a substance.
	/// </summary>
	public InstancedItemSubstance GetVariant(string name) {
		foreach(InstancedItemSubstanceVariant v in variants) {
			if (v.name == name)
				return v.substance;
		}
		return this;
	}
	
	/// <summary>
	/// Cache keyed by reference material; each entry lists the instances already built for a shader
	/// and inlay pair, and entries are only ever added.
	/// </summary>
	private Dictionary<Material, List<InstancedItemSubstanceMaterialInstance>> materialInstances = new Dictionary<Material, List<InstancedItemSubstanceMaterialInstance>>();
	/// <summary>
	/// Returns the cached material when both shader and inlay match; otherwise it builds a copy of
	/// this substance's material, adjusts it to the reference and caches it, so repeated calls with
	/// the same arguments share one material.
	/// </summary>
	public Material GetMaterialInstance(Renderer renderer, Shader shader, Material reference, InstancedItemBitInlay inlay = null) {
		List<InstancedItemSubstanceMaterialInstance> existing;
		if (!materialInstances.TryGetValue(reference, out existing)) {
			existing = new List<InstancedItemSubstanceMaterialInstance>();
			materialInstances[reference] = existing;
		}
		foreach(InstancedItemSubstanceMaterialInstance instance in existing) {
			if (instance.shader == shader && instance.inlay == inlay) {
				return instance.instance;
			}
		}
		InstancedItemSubstanceMaterialInstance newInstance = new InstancedItemSubstanceMaterialInstance();
		newInstance.shader = shader;
		newInstance.inlay = inlay;
		newInstance.instance = new Material(material);
		newInstance.instance.shader = shader;
        newInstance.instance.name = reference.name;
        newInstance.instance.color = reference.color;
		newInstance.instance.enableInstancing = true;
		// The fixed render queue and the emission keyword are set on every built instance,
		// whatever the reference uses.
		newInstance.instance.renderQueue = 2001;
		newInstance.instance.EnableKeyword("_EMISSION");
		
		// These extra properties are copied only when the reference uses the manager's cosmetic or
		// item shader.
		if (reference.shader == ManagerBehavior.Instance.CharacterCosmeticShader) {
			// copy some properties not normally exposed via the substance
			newInstance.instance.SetFloat("_Tactical", reference.GetFloat("_Tactical"));
		}else if (reference.shader == ManagerBehavior.Instance.ItemShader) {
			// copy some properties not normally exposed via the substance
			newInstance.instance.SetVector("_ClipExtent", reference.GetVector("_ClipExtent"));
			newInstance.instance.SetFloat("_ClipOffset", reference.GetFloat("_ClipOffset"));
		}
		
		// _InstanceColor, which SetupPrefabColorization sets on prefab materials, is carried over
		// from the reference here.
		newInstance.instance.SetInt("_InstanceColor", reference.GetInt("_InstanceColor"));
		newInstance.instance.SetFloat("_AOGradientOffset", reference.GetFloat("_AOGradientOffset"));
		newInstance.instance.SetFloat("_AOGradientHeight", reference.GetFloat("_AOGradientHeight"));
		// Without an inlay the mask is the manager's black texture.
		newInstance.instance.SetTexture("_MagicMask", inlay != null ? inlay.inlay : ManagerBehavior.Instance.BlackTexture);
		existing.Add(newInstance);
        return newInstance.instance;
    }
    
    
    
    /// <summary>
    /// Same one-pass weighted pick as InstancedItemColorSlot.Roll, over this substance's colors;
    /// white when none is allowed at the item's quality.
    /// </summary>
    public Color RollColor(InstancedItem item) {
		InstancedItemColor selected = null;
		float chanceTotal = 0;
		foreach(InstancedItemColor color in colors) {
            float quality = item.GetQuality();
            if (quality >= color.minQuality && quality < color.maxQuality) {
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

/*
 * Definition of an item type whose items vary per instance. It rolls substance and variant by
 * quality, maps quality to rarity, computes stats from quality and durability, and can invert the
 * Value stat back into quality and durability. PostInit numbers the color slots, then tags every
 * matching prefab material with its slot index, which GetMaterialInstance later copies into built
 * materials. NewItem creates items by reflection on itemClass.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
public class InstancedItemType : ItemType, IPluralTextSubstitution
{
    public InstancedItemType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
	
	public string pluralName;
	
	public string quantityStat;
	public bool hasRarity;
	public bool canAutoJunk;
	public string exclusive;
	public List<InstancedItemStat> stats = new List<InstancedItemStat>();
	
	
	public float rainDropDurabilityLoss;
	public List<InstancedItemSubObject> prefabSubObjects = new List<InstancedItemSubObject>();
	public float buffScale = 1;
	public string parentTypeName;
	public List<InstancedConsumableStatModifier> consumableModifiers;
	public List<InstancedItemBuffDefinition> potentialBuffs;
	public List<InstancedItemColorSlot> colorSlots;
	public ItemBehavior partialPrefab;
	public Vector3 offset;
	public List<InstancedItemStaticBuff> staticBuffs = new List<InstancedItemStaticBuff>();
	
	public List<InstancedItemTypeVariant> variants = new List<InstancedItemTypeVariant>();
	/// <summary>
	/// Writes to the renderers' shared materials, so the tag applies to every user of those
	/// material assets. The first slot listing a material's name wins; accent slots also get
	/// _Tactical set to 1.
	/// </summary>
	protected void SetupPrefabColorization(OctBehavior prefab) {
		if (prefab != null) {
			foreach(Renderer renderer in prefab.renderers) {
				foreach(Material material in renderer.sharedMaterials) {
					foreach(InstancedItemColorSlot slot in this.colorSlots) {
						if (slot.materials.Contains(material.name)) {
							material.SetInt("_InstanceColor", slot.index);
							if (slot is AccentInstancedItemColorSlot) {
								material.SetFloat("_Tactical", 1f);
							}
							break;
						}
					}
				}
			}
		}
	}
	
	public override void PostInit() {
		base.PostInit();
		
		if (this.colorSlots != null) {
			// Indices follow list order and must be set before colorization, which reads them.
			for(int i = 0; i < colorSlots.Count; i++) {
				colorSlots[i].index = i;
			}
			
			SetupPrefabColorization(prefab);
			if (equipmentCosmetic != null)
				SetupPrefabColorization(equipmentCosmetic.prefab);
			
			foreach(InstancedItemTypeVariant variant in variants) {
				SetupPrefabColorization(variant.prefab);
				if (variant.equipmentCosmetic != null)
					SetupPrefabColorization(variant.equipmentCosmetic.prefab);
			}
		}
	}
    
	public List<InstancedItemSubstance> substances = new List<InstancedItemSubstance>();
	public List<string> nonSubstanceMaterials = new List<string>();

	/// <summary>
	/// Same one-pass weighted pick as the color slots, but over the substances of the item's own
	/// instanced type rather than this type's list; null when none is allowed at the item's
	/// quality.
	/// </summary>
	public InstancedItemSubstance RollSubstance(InstancedItem item) {
		InstancedItemSubstance selected = null;
		float chanceTotal = 0;
		foreach(InstancedItemSubstance substance in item.instancedType.substances) {
			float quality = item.GetQuality();
			if (quality >= substance.minQuality && quality < substance.maxQuality) {
				float chance = Mathf.Lerp(substance.chanceFrom, substance.chanceTo, (quality - substance.minQuality) / (Mathf.Min(substance.maxQuality, 1) - substance.minQuality));
				chanceTotal += chance;
				
				if (UnityEngine.Random.value * chanceTotal < chance) {
					selected = substance;
				}
			}
        }
        return selected;
	}
	
	/// <summary>
	/// Variant pick by the same rule; null means no variant fits the item's quality.
	/// </summary>
	public InstancedItemTypeVariant RollVariant(InstancedItem item) {
		InstancedItemTypeVariant selected = null;
		float chanceTotal = 0;
		foreach(InstancedItemTypeVariant variant in item.instancedType.variants) {
			float quality = item.GetQuality();
			if (quality >= variant.minQuality && quality < variant.maxQuality) {
				float chance = Mathf.Lerp(variant.chanceFrom, variant.chanceTo, (quality - variant.minQuality) / (Mathf.Min(variant.maxQuality, 1) - variant.minQuality));
				chanceTotal += chance;
				
				if (UnityEngine.Random.value * chanceTotal < chance) {
					selected = variant;
				}
			}
		}
		return selected;
	}
	
	/// <summary>
	/// Quality of 0.95 and above is Epic, 0.85 is Rare and 0.6 is Uncommon, so 0.9 gives Rare.
	/// Types without rarity are always Common.
	/// </summary>
	public ItemRarity RarityFromQuality(float quality) {
		if (hasRarity) {
			if (quality >= 0.95f) {
				return Manager<ItemManager>.Instance.GetRarity("Epic");
			}
			else if (quality >= 0.85f) {
				return Manager<ItemManager>.Instance.GetRarity("Rare");
			}
			else if (quality >= 0.6f) {
				return Manager<ItemManager>.Instance.GetRarity("Uncommon");
			}
			return Manager<ItemManager>.Instance.GetRarity("Common");
		}else{
			return Manager<ItemManager>.Instance.GetRarity("Common");
		}
    }
    
    /// <summary>
    /// With maxDurability 200, durability of 30 or more keeps the default color, 10 up to 30 gives
    /// the warning color, and below 10 gives the critical color.
    /// </summary>
    public Color GetDurabilityColor(float durability, Color defaultColor) {
        if (durability >= maxDurability * 0.15f) {
            return defaultColor;
        }else if (durability >= maxDurability * 0.05f) {
            return ManagerBehavior.Instance.itemDurabilityColorWarning;
        }else{
            return ManagerBehavior.Instance.itemDurabilityColorCritical;
        }
    }
	
	/// <summary>
	/// The icon color comes from the first color slot's default.
	/// </summary>
	public override Color GetIconColor() {
		if (colorSlots != null)
			return colorSlots[0].Default(this);
		return base.GetIconColor();
	}
	
	/// <summary>
	/// Calls the itemClass constructor that takes an item type and an InstancedItemInitializer.
	/// </summary>
	public virtual InstancedItem NewItem(IItemType type, InstancedItemInitializer initializer)
	{
		return (InstancedItem)Activator.CreateInstance(itemClass, new object[] {type, initializer});
	}
	
	public override Item NewItem(IItemType type)
	{
		return NewItem(type, new InstancedItemInitializer(0, 0));
	}
	
	public List<InstancedItemBitSlot> bitSlots = new List<InstancedItemBitSlot>();
	
	
	public int GetStatCount() {
		return stats.Count;
	}
	/// <summary>
	/// Returns the first stat with the name, or null when there is none.
	/// </summary>
	public InstancedItemStat? GetStat(string name) {
		foreach(InstancedItemStat stat in stats) {
			if (stat.name == name) {
				return stat;
			}
		}
		return null;
	}
	public float GetStat(string name, float quality, float durability) {
		if (stats != null) {
			for (int j = 0; j < stats.Count; j++) {
				if (stats[j].name == name) {
					return this.GetStat(j, quality, durability);
				}
			}
		}
        return 0f;
	}
	/// <summary>
	/// The value is the min-to-max interpolation at quality, or at quality squared for the second
	/// formula, scaled down by durability below half of maxDurability, then rounded. Min 10, max
	/// 50, quality 0.5 and a quarter of max durability give 30 times 0.5, which is 15. Other
	/// formulas and out-of-range indices give 0.
	/// </summary>
	public float GetStat(int index, float quality, float durability) {
		if (stats != null && index < stats.Count) {
			switch(stats[index].formula) {
				case InstancedItemStatFormula.QualityHalfDurability: return Mathf.Round(Mathf.Lerp(stats[index].min, stats[index].max, quality) * Mathf.Min((durability / maxDurability) * 2, 1));
				case InstancedItemStatFormula.QualityQualityHalfDurability: return Mathf.Round(Mathf.Lerp(stats[index].min, stats[index].max, quality * quality) * Mathf.Min((durability / maxDurability) * 2, 1));
			}
		}
        return 0f;
	}

    public string ToPluralString()
    {
        if (pluralName != null)
        {
            return pluralName;
        }

        return name;
    }

    /// <summary>
    /// Inverse of GetStat for the Value stat: it draws a durability that fits the value, then
    /// solves the stat formula for quality. Both outputs are 0 when the type has no Value stat.
    /// </summary>
    public void ValueToQuality(float value, out float quality, out float durabilityNorm) {
        var maybeStat = GetStat("Value");

        if (maybeStat.HasValue)
        {
			var stat = maybeStat.GetValueOrDefault();
			
            // The item prestige can be between 0 and stat.max. We remove 1% to make sure we dont hit the limit
            value = Mathf.Min(Mathf.Floor(value) + UnityEngine.Random.value * 0.99f, stat.max);

            // Higher values raise both bounds of the durability draw. For min 10, max 100 and
            // value 40.3, the bounds start at about 0.2 and 1, the lower bound is raised to 0.25,
            // and durability is drawn between 0.25 and 1.
            float startDecayValue;
            startDecayValue = Mathf.Min(value / stat.max *.5f, .5f);
            durabilityNorm = Mathf.Min(value / stat.min * .5f, 1);
            if (durabilityNorm > 0.25f)
            {
                startDecayValue = Mathf.Max(startDecayValue, 0.25f);
                if (durabilityNorm > 0.5f)
                {
                    durabilityNorm = 1;
                }
            }

            durabilityNorm = OctoberMath.DistributedRandom(startDecayValue, durabilityNorm, 3);

			float normalValue = 0f;
			
			// Undoes the durability scaling: durability 0.4 gives a factor of 0.8, so value 40.3
			// becomes 50.375, and the linear formula gives a quality of about 0.45.
			float prestigeBetweenZeroAndMax = value / Mathf.Min(durabilityNorm * 2f, 1f);
			
			if (stat.formula == InstancedItemStatFormula.QualityQualityHalfDurability) {
                quality = Mathf.Sqrt((prestigeBetweenZeroAndMax - stat.min) / (stat.max - stat.min));
				normalValue = Mathf.Round(Mathf.Lerp(stat.min, stat.max, quality * quality) * Mathf.Min(durabilityNorm * 2, 1));
			}else{
				quality = (prestigeBetweenZeroAndMax - stat.min) / (stat.max - stat.min);
				normalValue = Mathf.Round(Mathf.Lerp(stat.min, stat.max, quality) * Mathf.Min(durabilityNorm * 2, 1));
			}

            // Only logs a mismatch between the requested value and the one recomputed from the
            // results; the outputs are kept as they are.
            if (Mathf.Round(normalValue) != Mathf.Round(value))
            {
                Debug.Log("PrestigeToQuality: Prestige exception wanted:" + OctoberMath.FloorToInt(value) + " got:" + OctoberMath.FloorToInt(normalValue));
            }
        }
        else
        {
            quality = 0;
            durabilityNorm = 0;
            return;
        }
    }
}

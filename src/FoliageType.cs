/*
 * Data definition for a kind of foliage, covering its stages, prefab, scale range, spawn weight,
 * lifespans, placement rules, audio, harvest and fruit data, and seasons. Unless it is built for
 * defaults, constructing one registers it with the foliage manager, whose list drives map
 * placement and lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FoliageType : OctDatGlobal, IResearchTooltipProvider
{
	public string name;
	public List<FoliageStage> stages;
	public FoliageBehavior prefab;
	public float farmingSpacing;
	/// <summary>
	/// Scales at maturity 0 and 1; RefreshFoliageBehavior interpolates between them.
	/// </summary>
	public float minScale;
	public float maxScale;
	/// <summary>
	/// Relative chance of this type in GenerateMap's weighted draw.
	/// </summary>
	public float weight;
	public float maturationYears;
	public float lifetimeYears;
	public bool noCollision;
	public bool healthBasedMaturity;
	public bool basicRendering;
	public float noGrassRadius;
	public bool noPropegation;
	public bool grazeable;
	public bool noMask;
	public Vector3 scaleMask = Vector3.one;
	public TerrainSubstance requireSubstance;
	public bool deadStage;
	public string cutAudio;
	public string fallAudio;
	public string leavesFallAudio;
	public string leavesGrowAudio;
	public string farmName;
	public ResearchEntry plantResearchEntry;
	public IItemFilter plantItemFilter;
	public StackedItemType cutItemType;
	public float healthPerCutItem;
	public float healthPerCutMultiplier = 1f;
	public float burnRate = 1f;
	public bool fallOnDestroy = true;
	public bool leavesFall;
	public string leavesObject;
	public string category;
	public FruitType fruitType;
	public List<string> seasonalMaterials;
	public List<FoliageSeason> seasons = new List<FoliageSeason>();

	/// <summary>
	/// Additional behaviors to attach to each instance of this type.
	/// </summary>
	public List<Type> additionalBehaviors = new List<Type>();

	public FoliageType(OctDatGlobalInitializer initializer) : base(initializer)
	{
		if (!initializer.forDefaults)
		{
			Manager<FoliageManager>.Instance.AddType(this);
		}
	}

	/// <summary>
	/// Returns the first season record that lists the given season name, or null.
	/// </summary>
	public FoliageSeason GetSeason(string season)
	{
		foreach (FoliageSeason current in this.seasons)
		{
			if (current.seasons.Contains(season))
			{
				return current;
			}
		}
		return null;
	}

	public void PopulateResearchTooltip(UIWindowBehavior window, Pawn researcher)
	{
		UIFoliageTypeWindowContents.InstanceTooltip(window, this, researcher, true);
	}
}

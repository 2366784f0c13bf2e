/*
 * Holds the world state for one foliage type: the active season entry, a pool of seasonal color
 * materials, and a target population. Tick blends each material's instance colors across the year
 * and adds at most one plant per call while the population is below equilibrium. NewSeason and
 * PostLoad select the season entry that matches TimeManager's current season.
 */
using System.Collections.Generic;
using UnityEngine;

public class FoliageSeasonalMaterial {
  /// <summary>
  /// Not saved; filled elsewhere with material instances that share this entry's colors.
  /// </summary>
  [OctSaveIgnoreField]
  public Dictionary<string, Material> instances = new Dictionary<string, Material>();

  public Color seasonalFrom = Color.clear;
  public Color seasonalTo = Color.clear;
  public float seasonalTransitionFrom;
  public float seasonalTransitionTo;

  public FoliageSeasonalMaterial() {}
  public FoliageSeasonalMaterial(OctSaveInitializer initializer) {}
}

/// <summary>
/// The instances list, nonSeasonalMaterials and season are not saved, so season is rebuilt in
/// PostLoad.
/// </summary>
public class FoliageTypeData : IOctSavePostLoad {
  public FoliageType type { get; private set; }
  public int equilibrium { get; private set; }
  public void SetEquilibrium(int equilibrium) {
    this.equilibrium = equilibrium;
  }

  public float seed { get; private set; }

  [field: OctSaveIgnoreField]
  public List<Foliage> instances { get; private set; } = new List<Foliage>();
  [field: OctSaveIgnoreField]
  public Dictionary<string, Material> nonSeasonalMaterials { get; private set; } = new Dictionary<string, Material>();
  [OctSaveIgnoreField]
  public FoliageSeason season;
  private List<FoliageSeasonalMaterial> materials = new List<FoliageSeasonalMaterial>();

  public FoliageTypeData(FoliageType type) {
    this.type = type;
    // Random.Range on ints with a float target; the result lies in 4096 to 5119.
    seed = UnityEngine.Random.Range(4096, 5120);
    season = null;
    foreach (var season in type.seasons) {
      if (season.seasons.Contains(Manager<TimeManager>.Instance.season)) {
        this.season = season;
        break;
      }
    }
    // The pool of five materials is filled only when the type lists seasonal materials. Otherwise
    // it stays empty.
    if (type.seasonalMaterials != null) {
      for (int i = 0; i < 5; ++i) {
        FoliageSeasonalMaterial seasonalMat = new FoliageSeasonalMaterial();
        seasonalMat.seasonalFrom = seasonalMat.seasonalTo = (season != null && season.colors != null) ? season.colors.GetRandomColor() : Color.clear;
        seasonalMat.seasonalTransitionFrom = Random.value * 0.5f;
        // Each transition window starts before 0.5 and ends before 1.0 of the year.
        seasonalMat.seasonalTransitionTo = seasonalMat.seasonalTransitionFrom + Random.value * 0.5f;
        materials.Add(seasonalMat);
      }
    }
  }

  public FoliageTypeData(OctSaveInitializer initializer) {}

  public FoliageSeasonalMaterial RandomMaterial() {
    return materials[Random.Range(0, materials.Count)];
  }

  public void NewSeason() {
    string curSeason = Manager<TimeManager>.Instance.season;
    // Colors are reseeded only when the active season entry no longer covers the new season.
    if (season == null || !season.seasons.Contains(curSeason)) {
      season = null;
      foreach (var season in type.seasons) {
        if (season.seasons.Contains(curSeason)) {
          this.season = season;
          break;
        }
      }

      if (type.seasonalMaterials != null && season != null && season.colors != null) {
        foreach (var seasonalMat in materials) {
          seasonalMat.seasonalFrom = seasonalMat.seasonalTo;
          seasonalMat.seasonalTo = this.season.colors.GetRandomColor();
          // Instant palettes set every instance's color and the from color to the new target at
          // once.
          if (this.season.colors.instant) {
            foreach (var inst in seasonalMat.instances) {
              inst.Value.color =
              seasonalMat.seasonalFrom = seasonalMat.seasonalTo;
            }
          }
        }
      }
    }
  }

  public void Tick(float dt) {
    if (season != null) {
      foreach (var material in materials) {
        foreach (var inst in material.instances) {
          if (Manager<TimeManager>.Instance.cycleYear == 1) {
            if (Manager<TimeManager>.Instance.yearLerp > material.seasonalTransitionFrom) {
              if (Manager<TimeManager>.Instance.yearLerp < material.seasonalTransitionTo) {
                // With window 0.2 to 0.6 and yearLerp 0.4, the blend factor is 0.5.
                inst.Value.color = Color.Lerp(material.seasonalFrom, material.seasonalTo, (Manager<TimeManager>.Instance.yearLerp - material.seasonalTransitionFrom) / (material.seasonalTransitionTo - material.seasonalTransitionFrom));
              } else {
                inst.Value.color = material.seasonalFrom = material.seasonalTo;
              }
            }
          } else {
            // Outside the first cycle year, colors snap straight to the target.
            inst.Value.color = material.seasonalFrom = material.seasonalTo;
          }
        }
      }
    }

    // The loop body runs once per call.
    for (int i = 0; i < 1f; ++i) {
      if (season != null && season.growRate <= 0) break;

      int target = equilibrium;
      int cur = instances.Count;

      // cur < target implies target ≥ 1, so the division below never divides by zero.
      if (cur < target) {
        bool firstChance = !type.noPropegation;
        // Chance of random placement is 0.33 + 0.66*(1 - cur/target). With 5 of 10 plants this is
        // 0.66, and with none it is 0.99. noPropegation types always use random placement.
        if (Random.value <= 0.33f + 0.66f * (1f - cur / (float)target)) {
          firstChance = false;
        }
        if (firstChance) {
          Foliage foliage = Manager<FoliageManager>.Instance.PropegateFoliage(type, 0);
          if (foliage != null) {
            Manager<FoliageManager>.Instance.RefreshFoliageBehavior(foliage);
          }
        } else {
          Foliage foliage = Manager<FoliageManager>.Instance.AddRandomFoliage(type, 0);
          if (foliage != null) {
            Manager<FoliageManager>.Instance.RefreshFoliageBehavior(foliage);
          }
        }
      }
    }
  }

  /// <summary>
  /// Restores the unsaved season entry from the current season after loading.
  /// </summary>
  public void PostLoad() {
    season = null;
    foreach (var season in type.seasons) {
      if (season.seasons.Contains(Manager<TimeManager>.Instance.season)) {
        this.season = season;
        return;
      }
    }
  }
}

/*
 * Keeps the world's plants in one master list, in a 16 by 16 grid of spatial bins and in per-type
 * data records, and adding or removing a plant updates all of these together with the leaf-change
 * lists. Map generation picks types by weighted random draw, first placing them at random tiles
 * and then spreading them from existing plants of the same type, while loading rebuilds the bins
 * and type records from the master list. Each tick advances the per-type records, steps seasonal
 * leaf fall and regrowth through a queue, and ticks up to 100 plants round-robin. Behaviour
 * objects, seasonal materials and decorations are created or swapped on demand to match each
 * plant's data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Assorted trees, crops, bushes, various foliage types
/// Plant random types around the world
/// Can scale, rotate
/// Can die
/// Can be harvested (growing crops)
/// </summary>
public class FoliageManager : Manager<FoliageManager>
{
	/// <summary>
	/// Bins are 16 tiles wide and the grid is 16 bins per side, so tile index components from 0 to
	/// 255 map inside it by integer division: tile (37, 200) lands in bin 37/16 + (200/16)*16 = 2 +
	/// 192 = 194.
	/// </summary>
	public const int BinSize = 16;
	public const int BinDiameter = BinSize;

	/// <summary>
	/// Not saved; PostLoad refills it from the foliage list.
	/// </summary>
	[OctSaveIgnoreField]
	private FoliageManager.FoliageBin[] bins;
	/// <summary>
	/// Global growth multiplier, set to 1 or 10 by the debug tool entries registered in
	/// BeginInitialization.
	/// </summary>
	public static float FoliageRate = 1f;
	/// <summary>
	/// Sum of the registered types' weights, accumulated in BeginInitialization and used as the
	/// upper bound of GenerateMap's weighted type draw.
	/// </summary>
	[OctSaveIgnoreField]
	public float totalTypeWeight;

	/// <summary>
	/// Round-robin cursor into foliage for Tick; RemoveFoliage adjusts it so it keeps pointing at
	/// the same next plant.
	/// </summary>
	private int tickIter;

	/// <summary>
	/// Per-type runtime records created lazily on first request; they hold each type's instance
	/// list, its season, its seasonal materials and the seed for its placement noise mask.
	/// </summary>
	private Dictionary<FoliageType, FoliageTypeData> foliageTypeDatas = new Dictionary<FoliageType, FoliageTypeData>();

	/// <summary>
	/// Master list of live plants, in the order the Tick cursor walks.
	/// </summary>
	private List<Foliage> foliage = new List<Foliage>();
	[OctSaveIgnoreField]
	public List<FoliageType> foliageTypes = new List<FoliageType>();
	/// <summary>
	/// Plants whose leaves are mid-transition; TickLeaves runs on each of them while time dilation
	/// is positive.
	/// </summary>
	private List<Foliage> leafsChanging = new List<Foliage>();
	/// <summary>
	/// Every registered plant whose type has leavesFall set; copied into the queue at each winter
	/// and each spring.
	/// </summary>
	private List<Foliage> leafChangers = new List<Foliage>();
	/// <summary>
	/// Leaf changers not yet switched this season; Tick pops them from the front as the year
	/// advances.
	/// </summary>
	private List<Foliage> leafChangeQueue = new List<Foliage>();

	/// <summary>
	/// Allocates all 256 bins up front, so every in-range bin index finds a list.
	/// </summary>
	public FoliageManager()
	{
		bins = new FoliageManager.FoliageBin[BinDiameter * BinDiameter];
		for (int i = 0; i < 16; i++)
		{
			for (int i2 = 0; i2 < 16; i2++)
			{
				bins[i + i2 * 16] = new FoliageBin();
			}
		}
	}

	/// <summary>
	/// Returns the type's runtime record, creating and storing one on first use, so callers can add
	/// straight to its instance list.
	/// </summary>
	public FoliageTypeData GetOrCreateFoliageTypeData(FoliageType type)
	{
		FoliageTypeData foliageTypeData;
		if (!this.foliageTypeDatas.TryGetValue(type, out foliageTypeData))
		{
			foliageTypeData = new FoliageTypeData(type);
			this.foliageTypeDatas[foliageTypeData.type] = foliageTypeData;
		}
		return foliageTypeData;
	}

	/// <summary>
	/// Gives a plant's renderer a material tinted for its season, or returns the reference
	/// unchanged when the type has no seasons. A seasonal material is drawn at random from the type
	/// data, and one copy per reference material name is cached inside it, so plants that draw the
	/// same seasonal material from the same source share one instanced material.
	/// </summary>
	public Material AssignSeasonalMaterial(FoliageBehavior folBeh, Material reference)
	{
		Foliage foliage = folBeh.actor as Foliage;
		if (foliage.type.seasons.Count == 0)
		{
			return reference;
		}
		FoliageTypeData foliageTypeData;
		if (!this.foliageTypeDatas.TryGetValue(foliage.type, out foliageTypeData))
		{
			foliageTypeData = new FoliageTypeData(foliage.type);
			this.foliageTypeDatas.Add(foliage.type, foliageTypeData);
		}
		FoliageSeasonalMaterial foliageSeasonalMaterial = foliageTypeData.RandomMaterial();
		Material material;
		if (!foliageSeasonalMaterial.instances.TryGetValue(reference.name, out material))
		{
			material = new Material(ManagerBehavior.Instance.FoliageShader);
			material.name = reference.name;
			material.CopyPropertiesFromMaterial(reference);
			material.enableInstancing = true;
			material.EnableKeyword("_EMISSION");
			// When cycleYear is 1 the colour is interpolated by yearLerp rescaled to the
			// transition window, e.g. a window of 0.2 to 0.6 with yearLerp 0.4 gives a factor of
			// 0.5; Color.Lerp clamps the factor, so times outside the window get an endpoint
			// colour.
			if (Manager<TimeManager>.Instance.cycleYear == 1)
			{
				material.color = Color.Lerp(foliageSeasonalMaterial.seasonalFrom, foliageSeasonalMaterial.seasonalTo, (Manager<TimeManager>.Instance.yearLerp - foliageSeasonalMaterial.seasonalTransitionFrom) / (foliageSeasonalMaterial.seasonalTransitionTo - foliageSeasonalMaterial.seasonalTransitionFrom));
			}
			else
			{
				material.color = foliageSeasonalMaterial.seasonalTo;
			}
			foliageSeasonalMaterial.instances[reference.name] = material;
		}
		return material;
	}

	/// <summary>
	/// Creates the type data if needed and returns its season, which can be null; StartPlaying
	/// checks for that.
	/// </summary>
	public FoliageSeason GetFoliageSeason(FoliageType type)
	{
		FoliageTypeData foliageTypeData;
		if (!this.foliageTypeDatas.TryGetValue(type, out foliageTypeData))
		{
			foliageTypeData = new FoliageTypeData(type);
			this.foliageTypeDatas.Add(type, foliageTypeData);
		}
		return foliageTypeData.season;
	}

	/// <summary>
	/// Registers a plant in the master list, its spatial bin and its type's instance list; types
	/// with falling leaves also join the leaf changers.
	/// </summary>
	public void AddFoliage(Foliage fol)
	{
		this.foliage.Add(fol);
		TileIndex t = (TileIndex)fol.tilePos;
		int num = t.ix / BinSize;
		int num2 = t.iz / BinSize;
		FoliageManager.FoliageBin foliageBin = this.bins[num + num2 * 16];
		foliageBin.foliage.Add(fol);
		this.GetOrCreateFoliageTypeData(fol.type).instances.Add(fol);
		if (fol.type.leavesFall)
		{
			this.leafChangers.Add(fol);
			// A plant added during winter goes straight into the queue, so it still drops its
			// leaves this season.
			if (Manager<TimeManager>.Instance.season == "Winter")
			{
				this.leafChangeQueue.Add(fol);
			}
		}
	}

	/// <summary>
	/// Undoes AddFoliage; a plant that is not in the master list is ignored.
	/// </summary>
	public void RemoveFoliage(Foliage fol)
	{
		int num = this.foliage.IndexOf(fol);
		if (num != -1)
		{
			TileIndex t = (TileIndex)fol.tilePos;
			int num2 = t.ix / BinSize;
			int num3 = t.iz / BinSize;
			FoliageManager.FoliageBin foliageBin = this.bins[num2 + num3 * 16];
			int num4 = foliageBin.foliage.IndexOf(fol);
			if (num4 != -1)
			{
				foliageBin.foliage.RemoveAt(num4);
			}
			// Keeps the Tick cursor on the same next plant, because removing an earlier entry
			// shifts the later ones down by one. Removing the cursor's own entry needs no change
			// unless it is the last one: with count 5 and cursor 4, removing index 4 resets the
			// cursor to 0 so it does not point past the end.
			if (num < this.tickIter)
			{
				this.tickIter--;
			}
			else if (num == this.tickIter && this.tickIter == this.foliage.Count - 1)
			{
				this.tickIter = 0;
			}
			this.foliage.RemoveAt(num);
			this.GetOrCreateFoliageTypeData(fol.type).instances.Remove(fol);
			this.leafChangers.Remove(fol);
			this.leafChangeQueue.Remove(fol);
			this.leafsChanging.Remove(fol);
		}
	}

	public void AddType(FoliageType type)
	{
		this.foliageTypes.Add(type);
	}

	/// <summary>
	/// Linear search by id; returns null when no registered type matches.
	/// </summary>
	public FoliageType GetType(string id)
	{
		foreach (FoliageType current in this.foliageTypes)
		{
			if (current.id == id)
			{
				return current;
			}
		}
		return null;
	}

	public void AddToLeafsChanging(Foliage fol)
	{
		this.leafsChanging.Add(fol);
	}

	public void RemoveFromLeafsChanging(Foliage fol)
	{
		this.leafsChanging.Remove(fol);
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();
		// Registers a Canopy visibility toggle whose callback refreshes the canopy of every plant
		// that has a behaviour.
		Manager<PropManager>.Instance.AddVisibileCategory("Canopy", true, delegate
		{
			this.CanopyVisibilityChanged();
		}, null, null, false);
		// Debug menu entries that set the global growth multiplier.
		TabToolEntry parent = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Foliage", null);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, parent, null, "Normal Growth", null).SetModal(false).AddActivatedCallback(delegate
		{
			FoliageManager.FoliageRate = 1f;
		});
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, parent, null, "10x Growth", null).SetModal(false).AddActivatedCallback(delegate
		{
			FoliageManager.FoliageRate = 10f;
		});
		// Adds each type's extra behaviour components to its prefab, so objects instantiated from
		// that prefab carry them, and totals the weights that GenerateMap draws against.
		foreach (FoliageType foliageType in this.foliageTypes)
		{
			using (List<Type>.Enumerator enumerator2 = foliageType.additionalBehaviors.GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					Type current = enumerator2.Current;
					foliageType.prefab.gameObject.AddComponent(current);
				}
			}
			this.totalTypeWeight += foliageType.weight;
		}
	}

	/// <summary>
	/// Plants one evergreen tree, looked up by id, at the origin tile on the floor found below it,
	/// with a random yaw and maturity 1.
	/// </summary>
	public void PlantBlocker()
	{
		FoliageType type = this.GetType("Oct.Foliage.EvergreenTree");
		Vector3 vector = (Vector3)TilePos.Zero;
		BlockingResult blockingResult;
		vector.y = (float)Manager<PathingManager>.Instance.GetFloorBelow(null, vector, BlockingQuery.Movement, out blockingResult);
		new Foliage(type, vector, UnityEngine.Random.Range(-180, 180), 1f);
	}

	/// <summary>
	/// Fills a new map from a budget of 8192 picks. The first third (2730) places types at random
	/// tiles, and the other two thirds (5461) spread a type from an existing plant of that type
	/// unless the type has noPropegation. Each pick gets up to three placement tries.
	/// </summary>
	public override void GenerateMap()
	{
		int num = 8192;
		for (int i = 0; i < num / 3; i++)
		{
			// Weighted draw: take a value in [0, total) and subtract weights until it falls below
			// one. With weights 3 and 1, a draw of 3.5 passes the first (3.5 - 3 = 0.5) and picks
			// the second. The last type is the fallback when no weight catches the value.
			FoliageType foliageType = this.foliageTypes[this.foliageTypes.Count - 1];
			float num2 = UnityEngine.Random.Range(0f, this.totalTypeWeight);
			for (int j = 0; j < this.foliageTypes.Count; j++)
			{
				if (num2 < this.foliageTypes[j].weight)
				{
					foliageType = this.foliageTypes[j];
					break;
				}
				num2 -= this.foliageTypes[j].weight;
			}
			for (int k = 0; k < 3; k++)
			{
				if (this.AddRandomFoliage(foliageType, -1f) != null)
				{
					break;
				}
			}
		}
		for (int l = 0; l < num * 2 / 3; l++)
		{
			FoliageType foliageType2 = this.foliageTypes[this.foliageTypes.Count - 1];
			float num3 = UnityEngine.Random.Range(0f, this.totalTypeWeight);
			for (int m = 0; m < this.foliageTypes.Count; m++)
			{
				if (num3 < this.foliageTypes[m].weight)
				{
					foliageType2 = this.foliageTypes[m];
					break;
				}
				num3 -= this.foliageTypes[m].weight;
			}
			for (int n = 0; n < 3; n++)
			{
				// A type that got no instances in the first pass has nothing to spread from, so
				// all three tries fail for it.
				if (!foliageType2.noPropegation)
				{
					if (this.PropegateFoliage(foliageType2, -1f) != null)
					{
						break;
					}
				}
				else if (this.AddRandomFoliage(foliageType2, -1f) != null)
				{
					break;
				}
			}
		}
		// Records each type's instance count after generation through SetEquilibrium, then builds
		// behaviours for everything placed.
		foreach (KeyValuePair<FoliageType, FoliageTypeData> current in this.foliageTypeDatas)
		{
			current.Value.SetEquilibrium(current.Value.instances.Count);
		}
		this.RefreshVisible();
		base.GenerateMap();
	}

	/// <summary>
	/// Gives fruit-bearing plants a head start: each fruit grows by its season's growRate times a
	/// random factor from 0.75 to 1.75. Plants whose type has no season, or a rate of zero or less,
	/// are left alone.
	/// </summary>
	public override void StartPlaying()
	{
		base.StartPlaying();
		foreach (Foliage current in this.foliage)
		{
			if (current.fruit != null)
			{
				float growRate = 0f;
				FoliageSeason foliageSeason = FoliageManager.Instance.GetFoliageSeason(current.type);
				if (foliageSeason != null)
				{
					growRate = foliageSeason.growRate;
				}
				if (growRate > 0f)
				{
					current.fruit.Grow((0.75f + UnityEngine.Random.value) * growRate);
				}
			}
		}
	}

	/// <summary>
	/// Walks backwards, so entries that leave the list during Destroy do not cause others to be
	/// skipped.
	/// </summary>
	public override void ClearMap()
	{
		for (int i = this.foliage.Count - 1; i >= 0; i--)
		{
			this.foliage[i].Destroy();
		}
		base.ClearMap();
	}

	/// <summary>
	/// Rebuilds the bins and the type instance lists from the foliage list after loading, then
	/// recreates the behaviours.
	/// </summary>
	public override void PostLoad()
	{
		base.PostLoad();
		foreach (Foliage current in this.foliage)
		{
			TileIndex t = (TileIndex)current.tilePos;
			int num = t.ix / BinSize;
			int num2 = t.iz / BinSize;
			FoliageManager.FoliageBin foliageBin = this.bins[num + num2 * 16];
			foliageBin.foliage.Add(current);
			this.GetOrCreateFoliageTypeData(current.type).instances.Add(current);
		}
		this.RefreshVisible();
	}

	public void CanopyVisibilityChanged()
	{
		foreach (Foliage current in this.foliage)
		{
			if (current.folBeh != null)
			{
				current.folBeh.UpdateCanopy();
			}
		}
	}

	/// <summary>
	/// Resyncs every behaviour so layer hiding matches the new level.
	/// </summary>
	public override void LevelChanged()
	{
		base.LevelChanged();
		RefreshVisible();
	}

	/// <summary>
	/// Forwards the season change to each type that already has runtime data. At winter and at
	/// spring, every leaf changer is queued again so Tick can work through them over the season.
	/// </summary>
	public override void NewSeason()
	{
		base.NewSeason();
		foreach (FoliageType current in this.foliageTypes)
		{
			FoliageTypeData foliageTypeData;
			if (this.foliageTypeDatas.TryGetValue(current, out foliageTypeData))
			{
				foliageTypeData.NewSeason();
			}
		}
		if (Manager<TimeManager>.Instance.season == "Winter")
		{
			this.leafChangeQueue.Clear();
			this.leafChangeQueue.AddRange(this.leafChangers);
		}
		else if (Manager<TimeManager>.Instance.season == "Spring")
		{
			this.leafChangeQueue.Clear();
			this.leafChangeQueue.AddRange(this.leafChangers);
		}
	}

	/// <summary>
	/// Calls visitor on every plant in the bins overlapped by a square of half-width ceil(maxDist)
	/// tiles around the point, clamped to the grid. Plants are not filtered by distance, so some
	/// may lie beyond maxDist. Example: tile x 40 with maxDist 10 covers bin columns 30/16 = 1 to
	/// 50/16 = 3.
	/// </summary>
	public void VisitFoliage(Vector3 to, FoliageVisitor visitor, float maxDist)
	{
		TileIndex t = (TileIndex)((TilePos)to);
		int num = Mathf.Clamp((t.ix - OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num2 = Mathf.Clamp((t.iz - OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num3 = Mathf.Clamp((t.ix + OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num4 = Mathf.Clamp((t.iz + OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		for (int i = num; i <= num3; i++)
		{
			for (int j = num2; j <= num4; j++)
			{
				FoliageManager.FoliageBin foliageBin = this.bins[i + j * 16];
				List<Foliage>.Enumerator enumerator = foliageBin.foliage.GetEnumerator();
				while (enumerator.MoveNext())
				{
					Foliage current = enumerator.Current;
					visitor(current);
				}
			}
		}
	}

	public Foliage ClosestFoliageByPred(Vector3 to, FoliagePred pred, float maxDist)
	{
		TileIndex t = (TileIndex)((TilePos)to);
		int num = Mathf.Clamp((t.ix - OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num2 = Mathf.Clamp((t.iz - OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num3 = Mathf.Clamp((t.ix + OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		int num4 = Mathf.Clamp((t.iz + OctoberMath.CeilToInt(maxDist)) / 16, 0, 15);
		Foliage result = null;
		float num5 = maxDist;
		for (int i = num; i <= num3; i++)
		{
			for (int j = num2; j <= num4; j++)
			{
				FoliageManager.FoliageBin foliageBin = this.bins[i + j * 16];
				foreach (Foliage current in foliageBin.foliage)
				{
					Vector3 a = to - current.pos;
					float magnitude = a.magnitude;
					if (magnitude < num5 && pred(current))
					{
						result = current;
						num5 = magnitude;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Visits plants standing exactly on the tile. Both ranges collapse to the tile's single bin,
	/// which is walked backwards so a visitor that removes the current plant does not make the loop
	/// skip another.
	/// </summary>
	public void VisitFoliageAt(TilePos tile, FoliageVisitor visitor)
	{
		TileIndex t = (TileIndex)tile;
		int num = Mathf.Clamp(t.ix / BinSize, 0, BinSize - 1);
		int num2 = Mathf.Clamp(t.iz / BinSize, 0, BinSize - 1);
		int num3 = Mathf.Clamp(t.ix / BinSize, 0, BinSize - 1);
		int num4 = Mathf.Clamp(t.iz / BinSize, 0, BinSize - 1);
		for (int i = num; i <= num3; i++)
		{
			for (int j = num2; j <= num4; j++)
			{
				FoliageManager.FoliageBin foliageBin = this.bins[i + j * 16];
				for (int k = foliageBin.foliage.Count - 1; k >= 0; k--)
				{
					Foliage foliage = foliageBin.foliage[k];
					if (foliage.tilePos == tile)
					{
						visitor(foliage);
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the first plant in the tile's bin whose tile position matches, or null; unlike
	/// VisitFoliageAt, the bin coordinates are not clamped.
	/// </summary>
	public Foliage FoliageAt(TilePos to)
	{
		TileIndex t = (TileIndex)to;
		int num = t.ix / 16;
		int num2 = t.iz / 16;
		FoliageManager.FoliageBin foliageBin = this.bins[num + num2 * 16];
		foreach (Foliage current in foliageBin.foliage)
		{
			if (current.tilePos == to)
			{
				return current;
			}
		}
		return null;
	}

	/// <summary>
	/// Deals 1000 damage to plants when terrain shifts: those on a tile that has become full, and
	/// those whose tile below is in bounds and now empty.
	/// </summary>
	public override void FloorShifted(TilePos tilePos)
	{
		base.FloorShifted(tilePos);
		if (Manager<TerrainManager>.Instance.TileType(tilePos) == TerrainTileType.Full)
		{
			this.VisitFoliageAt(tilePos, delegate(Foliage fol)
			{
				fol.Damage(null, 1000f);
			});
		}
		TilePos tilePos2 = tilePos + TilePos.StepYNeg;
		if (tilePos2.IsInBounds())
		{
			if (Manager<TerrainManager>.Instance.TileType(tilePos2) == TerrainTileType.Empty)
			{
				this.VisitFoliageAt(tilePos, delegate(Foliage fol)
				{
					fol.Damage(null, 1000f);
				});
			}
		}
	}

	/// <summary>
	/// Brings a plant's scene objects in line with its data. The prefab is the type's prefab or, if
	/// that is null, the current stage's prefab, so stage changes swap models only for types
	/// without their own prefab.
	/// </summary>
	public void RefreshFoliageBehavior(Foliage fol)
	{
		FoliageBehavior folBeh = fol.type.prefab;
		if (folBeh == null && fol.stage != null)
		{
			folBeh = fol.stage.prefab;
		}
		bool flag = false;
		FoliageBehavior folBeh2 = fol.folBeh;
		// A behaviour built from a different prefab is destroyed and rebuilt, and the method
		// remembers whether it was selected so the replacement can be reselected.
		if (folBeh2 != null && folBeh2.prefab != folBeh)
		{
			flag = SelectionManager.Instance.selected.Contains(folBeh2);
			UnityEngine.Object.Destroy(fol.behavior.gameObject);
			folBeh2 = null;
		}
		if (folBeh2 == null)
		{
			if (folBeh != null)
			{
				folBeh2 = OctBehavior.InstantiatePrefab<FoliageBehavior>(folBeh);
			}
			else
			{
				folBeh2 = new GameObject().AddComponent<FoliageBehavior>();
			}
			fol.SetBehavior(folBeh2);
			folBeh2.transform.position = new Vector3(fol.pos.x, fol.pos.y, fol.pos.z);
			folBeh2.SetRot(fol.rot);
			// Scale grows linearly with maturity, then each axis blends from 1 toward it by its
			// scaleMask component. For example, min 0.5, max 1.5 and maturity 0.5 give 1.0, and a
			// mask component of 0 leaves that axis unscaled.
			float num = fol.type.minScale + (fol.type.maxScale - fol.type.minScale) * fol.maturity;
			folBeh2.transform.localScale = new Vector3(Mathf.Lerp(1f, num, fol.type.scaleMask.x), Mathf.Lerp(1f, num, fol.type.scaleMask.y), Mathf.Lerp(1f, num, fol.type.scaleMask.z));
			folBeh2.transform.parent = ManagerBehavior.Instance.transform;
			folBeh2.UpdateCanopy();
			if (flag)
			{
				SelectionManager.Instance.Select(folBeh2, true, true, false);
			}
		}
		// Hides or shows the behaviour to match whether the tile's layer is hidden, and acts only
		// when the state changes.
		if (folBeh2 != null)
		{
			if (Manager<PropManager>.Instance.LayerHidden(fol.tilePos))
			{
				if (folBeh2.layerVisible)
				{
					folBeh2.LayerHidden();
				}
			}
			else if (!folBeh2.layerVisible)
			{
				folBeh2.LayerShown();
			}
		}
		// Decorations follow the same replace-on-prefab-change rule and are placed at the plant's
		// position and yaw with the decoration's uniform scale. A plant with no decoration loses
		// any leftover decoration object.
		if (fol.decoration != null)
		{
			bool decorationReplaced = false;
			if (fol.decorationBeh != null && fol.decorationBeh.prefab != fol.decoration.prefab)
			{
				UnityEngine.Object.Destroy(fol.decorationBeh.gameObject);
				decorationReplaced = true;
			}
			if ((fol.decorationBeh == null || decorationReplaced) && fol.decoration.prefab != null)
			{
				FoliageDecorationBehavior foliageDecorationBehavior = OctBehavior.InstantiatePrefab<FoliageDecorationBehavior>(fol.decoration.prefab);
				foliageDecorationBehavior.transform.position = new Vector3(fol.pos.x, fol.pos.y, fol.pos.z);
				foliageDecorationBehavior.transform.rotation = Quaternion.Euler(0f, (float)fol.rot.iyaw, 0f);
				foliageDecorationBehavior.transform.localScale = Vector3.one * fol.decoration.scale;
				foliageDecorationBehavior.transform.parent = ManagerBehavior.Instance.transform;
				foliageDecorationBehavior.SetFoliage(fol);
			}
			if (fol.decorationBeh != null)
			{
				if (Manager<PropManager>.Instance.LayerHidden(fol.tilePos))
				{
					if (fol.decorationBeh.layerVisible)
					{
						fol.decorationBeh.LayerHidden();
						return;
					}
				}
				else if (!fol.decorationBeh.layerVisible)
				{
					fol.decorationBeh.LayerShown();
				}
			}
		}
		else if (fol.decorationBeh != null)
		{
			UnityEngine.Object.Destroy(fol.decorationBeh.gameObject);
		}
	}

	public override void Tick(float dt)
	{
		// Per-type records tick first, whatever the dilation.
		foreach (KeyValuePair<FoliageType, FoliageTypeData> current in this.foliageTypeDatas)
		{
			current.Value.Tick(dt);
		}
		// Leaf changes run only while dilation is positive. The count already handled is changers
		// minus queued, and the target is the elapsed share of the year when cycleYear is 1, or
		// all changers otherwise. For example, 40 changers with 40 queued and yearLerp 0.25 pop 10
		// from the queue.
		if (Manager<TimeManager>.Instance.dilation > 0f)
		{
			string season = Manager<TimeManager>.Instance.season;
			int num = this.leafChangers.Count - this.leafChangeQueue.Count;
			int num2 = (Manager<TimeManager>.Instance.cycleYear != 1) ? this.leafChangers.Count : OctoberMath.CeilToInt(Manager<TimeManager>.Instance.yearLerp * (float)this.leafChangers.Count);
			while (num < num2)
			{
				Foliage foliage = this.leafChangeQueue[0];
				this.leafChangeQueue.RemoveAt(0);
				// In winter a plant starts shedding unless it is already bare or shedding; in
				// spring only bare plants with burned below 1 regrow.
				if (season == "Winter")
				{
					if (foliage.leafState != LeafState.Empty && foliage.leafState != LeafState.Falling)
					{
						foliage.SetLeafState(LeafState.Falling);
					}
				}
				else if (season == "Spring" && (double)foliage.burned < 1.0 && foliage.leafState == LeafState.Empty)
				{
					foliage.SetLeafState(LeafState.Growing);
				}
				num++;
			}
			// Walks backwards, so a plant leaving this list during TickLeaves does not cause
			// another to be skipped.
			for (int i = this.leafsChanging.Count - 1; i >= 0; i--)
			{
				this.leafsChanging[i].TickLeaves(dt);
			}
		}
		// Ticks at most 100 plants round-robin, each by the seconds elapsed since its own last
		// tick. The loop stops early at a plant already ticked at the current time, which means it
		// has cycled through the whole list.
		if (this.foliage.Count > 0)
		{
			for (int j = 0; j < 100; j++)
			{
				Foliage foliage = this.foliage[this.tickIter];
				if (foliage.lastTick >= Manager<TimeManager>.Instance.seconds)
				{
					break;
				}
				foliage.Tick((float)(Manager<TimeManager>.Instance.seconds - foliage.lastTick));
				foliage.SetLastTick(Manager<TimeManager>.Instance.seconds);
				// A destroyed plant does not advance the cursor; if it has left the list, the next
				// plant already sits in that slot.
				if (!foliage.destroyed)
				{
					this.tickIter++;
					if (this.tickIter >= this.foliage.Count)
					{
						this.tickIter = 0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Tries one random tile with x and z from -127 to 127 and returns the new plant, or null when
	/// a check rejects the spot: below sea level, a mineral, uneven ground, a low noise mask, the
	/// wrong substance, burned ground, or a character on the tile above.
	/// </summary>
	public Foliage AddRandomFoliage(FoliageType type, float maturity = -1f)
	{
		TilePos zero = TilePos.Zero;
		zero.x = UnityEngine.Random.Range(-127, 128);
		zero.z = UnityEngine.Random.Range(-127, 128);
		zero.y = Manager<TerrainManager>.Instance.GetHeight(zero.x, zero.z);
		if (zero.y < Manager<TerrainManager>.Instance.SeaLevel)
		{
			return null;
		}
		if (Manager<TerrainManager>.Instance.MineralPresent(zero))
		{
			return null;
		}
		if (!Manager<TerrainManager>.Instance.GroundFlat(zero))
		{
			return null;
		}
		if (!type.noMask)
		{
			FoliageTypeData foliageTypeData = this.GetOrCreateFoliageTypeData(type);
			// Per-type noise mask at scale 0.02, offset by the type's seed, so each noise unit
			// spans 50 tiles and a type grows in patches; values under 0.4 reject the tile.
			float t = (float)zero.x * 0.02f + foliageTypeData.seed;
			float t2 = (float)zero.z * 0.02f + foliageTypeData.seed;
			float num = Mathf.PerlinNoise(t, t2);
			if (num < 0.4f)
			{
				return null;
			}
		}
		if (type.requireSubstance != null && Manager<TerrainManager>.Instance.TileSubstance(zero) != type.requireSubstance)
		{
			return null;
		}
		if (Manager<TerrainManager>.Instance.TileBurned(zero) > 0f)
		{
			return null;
		}
		zero.y++;
		if (Manager<CharacterManager>.Instance.CharacterAt(zero) != null)
		{
			return null;
		}
		// The footprint is the 3 by 3 tiles around the spot, or just the spot for noCollision
		// types. Each in-bounds footprint tile is checked at ground height plus one for props,
		// home zone tiles, stockpiles and other foliage.
		int num2 = (!type.noCollision) ? 1 : 0;
		for (int i = -num2; i <= num2; i++)
		{
			for (int j = -num2; j <= num2; j++)
			{
				TilePos pos = zero;
				pos.x += i;
				pos.z += j;
				if (pos.IsInBounds())
				{
					pos.y = Manager<TerrainManager>.Instance.GetHeight(pos.x, pos.z) + 1;
					if (Manager<PropManager>.Instance.PropPresent(pos))
					{
						return null;
					}
					if (Manager<ZoneManager>.Instance.home != null && Manager<ZoneManager>.Instance.home.tiles.Contains(pos))
					{
						return null;
					}
					if (Manager<StockpileManager>.Instance.GetStockpileAt(pos) != null)
					{
						return null;
					}
					if (this.FoliageAt(pos) != null)
					{
						return null;
					}
				}
			}
		}
		// Placed 0.1 above the tile with a random yaw. A negative maturity means a random
		// maturity, which also scales the cleared grass radius.
		Vector3 vector = (Vector3)zero;
		vector.y += 0.1f;
		Foliage foliage = new Foliage(type, vector, UnityEngine.Random.Range(-180, 180), (maturity >= 0f) ? maturity : UnityEngine.Random.value);
		if (type.noGrassRadius > 0f)
		{
			Manager<TerrainManager>.Instance.ClearGrass(zero, type.noGrassRadius * foliage.maturity);
		}
		return foliage;
	}

	/// <summary>
	/// Works like AddRandomFoliage, but the spot lies 2 to 4 whole tiles from a random existing
	/// plant of the type, in a random horizontal direction, and each footprint tile must also pass
	/// the movement blocking test. Returns null when there is no plant of the type to spread from.
	/// </summary>
	public Foliage PropegateFoliage(FoliageType type, float maturity = -1f)
	{
		if (this.foliage.Count == 0)
		{
			return null;
		}
		FoliageTypeData orCreateFoliageTypeData = this.GetOrCreateFoliageTypeData(type);
		if (orCreateFoliageTypeData.instances.Count == 0)
		{
			return null;
		}
		Foliage foliage = orCreateFoliageTypeData.instances[UnityEngine.Random.Range(0, orCreateFoliageTypeData.instances.Count)];
		TilePos zero = TilePos.Zero;
		zero = (TilePos)(foliage.pos + Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f) * ((float)UnityEngine.Random.Range(2, 5) * Vector3.forward));
		if (!zero.IsInBounds())
		{
			return null;
		}
		zero.y = Manager<TerrainManager>.Instance.GetHeight(zero.x, zero.z);
		if (zero.y < Manager<TerrainManager>.Instance.SeaLevel)
		{
			return null;
		}
		if (Manager<TerrainManager>.Instance.MineralPresent(zero))
		{
			return null;
		}
		if (!Manager<TerrainManager>.Instance.GroundFlat(zero))
		{
			return null;
		}
		if (!type.noMask)
		{
			FoliageTypeData foliageTypeData = this.GetOrCreateFoliageTypeData(type);
			float t = (float)zero.x * 0.02f + foliageTypeData.seed;
			float t2 = (float)zero.z * 0.02f + foliageTypeData.seed;
			float num = Mathf.PerlinNoise(t, t2);
			if (num < 0.4f)
			{
				return null;
			}
		}
		if (type.requireSubstance != null && Manager<TerrainManager>.Instance.TileSubstance(zero) != type.requireSubstance)
		{
			return null;
		}
		if (Manager<TerrainManager>.Instance.TileBurned(zero) > 0f)
		{
			return null;
		}
		zero.y++;
		if (Manager<CharacterManager>.Instance.CharacterAt(zero) != null)
		{
			return null;
		}
		// The footprint size comes from the parent plant's type, which equals type because the
		// parent is drawn from that type's instances.
		int num2 = (!foliage.type.noCollision) ? 1 : 0;
		for (int i = -num2; i <= num2; i++)
		{
			for (int j = -num2; j <= num2; j++)
			{
				TilePos rhs = new TilePos(i, 0, j);
				TilePos pos = zero + rhs;
				if (pos.IsInBounds())
				{
					// The blocking test runs at the spot's height, before pos.y is reset to ground
					// height plus one.
					BlockingResult blockingResult = Manager<PathingManager>.Instance.IsBlocked(null, BlockingQuery.Movement, pos, StepDirection.None, false, false, true);
					if (blockingResult.blocked)
					{
						return null;
					}
					pos.y = Manager<TerrainManager>.Instance.GetHeight(pos.x, pos.z) + 1;
					if (Manager<PropManager>.Instance.PropPresent(pos))
					{
						return null;
					}
					if (Manager<ZoneManager>.Instance.home != null && Manager<ZoneManager>.Instance.home.tiles.Contains(pos))
					{
						return null;
					}
					if (Manager<StockpileManager>.Instance.GetStockpileAt(pos) != null)
					{
						return null;
					}
					if (this.FoliageAt(pos) != null)
					{
						return null;
					}
				}
			}
		}
		Vector3 vector = (Vector3)zero;
		vector.y += 0.1f;
		Foliage foliage2 = new Foliage(foliage.type, vector, UnityEngine.Random.Range(-180, 180), (maturity >= 0f) ? maturity : UnityEngine.Random.value);
		if (type.noGrassRadius > 0f)
		{
			Manager<TerrainManager>.Instance.ClearGrass(zero, type.noGrassRadius * foliage2.maturity);
		}
		return foliage2;
	}

	/// <summary>
	/// Starts a crop at maturity 0 in a farm slot, links it to the farm, gives it the farming
	/// decoration and builds its behaviour at once.
	/// </summary>
	public Foliage PlantFoliage(FarmZone farm, FarmSlotPos slotPos)
	{
		Foliage foliage = new Foliage(farm.foliageType, farm.GetSlotPosition(slotPos), UnityEngine.Random.Range(-180, 180), 0f);
		farm.SetFoliage(slotPos, foliage);
		foliage.SetDecoration(FarmingManager.Instance.farmingDecoration);
		this.RefreshFoliageBehavior(foliage);
		return foliage;
	}

	/// <summary>
	/// Matches on name, whereas GetType matches on id.
	/// </summary>
	public FoliageType FoliageTypeByName(string name)
	{
		foreach (FoliageType current in this.foliageTypes)
		{
			if (current.name == name)
			{
				return current;
			}
		}
		return null;
	}

	/// <summary>
	/// Rebuilds or resyncs the behaviour of every plant; used after generation, after loading and
	/// on level change.
	/// </summary>
	private void RefreshVisible()
	{
		foreach (Foliage current in this.foliage)
		{
			this.RefreshFoliageBehavior(current);
		}
	}

	/// <summary>
	/// One grid cell's list of plants.
	/// </summary>
	private class FoliageBin
	{
		public List<Foliage> foliage
		{
			get;
			private set;
		}

		public FoliageBin()
		{
			this.foliage = new List<Foliage>();
		}
	}
}

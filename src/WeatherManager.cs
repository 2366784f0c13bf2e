/*
 * Keeps the world's temperature and precipitation, starts, extends and ends rain or snow events,
 * and keeps a 257 by 257 wetness grid mirrored into a global shader texture. Each Tick reloads
 * temperature and precipitation from TimeManager and lets every active event apply its changes. It
 * then compares precipitation with a daily random threshold to manage precipitation events, ticks
 * the events and moves the snow level. Saturate and Dry change the saturation and saturationHeight
 * arrays and queue dry tiles that border wet ones. The end of Tick fills those border pixels and
 * uploads the texture, and PostLoad rebuilds the texture from the arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UObject = UnityEngine.Object;

public class WeatherManager : Manager<WeatherManager>
{
	/// <summary>
	/// Overwritten from TimeManager at the start of every Tick, so a change made through
	/// ModifyTemperature lasts only until the next Tick; values above 5 pick rain over snow and let
	/// old snow dry out.
	/// </summary>
	public float temperature { get; private set; }

	public void ModifyTemperature(float delta) => temperature += delta;

	/// <summary>
	/// Also reloaded every Tick; while it exceeds precipitationThreshold and the rain gate is open,
	/// a rain or snow event is started or extended.
	/// </summary>
	public float precipitation { get; private set; }

	public void ModifyPrecipitation(float delta) => precipitation += delta;

	/// <summary>
	/// Re-rolled to a random value in [0, 1] by ResetGame and on every NewDay.
	/// </summary>
	public float precipitationThreshold { get; private set; }

	public void ModifyPrecipitationThreshold(float delta) => precipitationThreshold += delta;

	public WeatherEventType rainEventType { get; private set; }

	public WeatherEventType snowEventType { get; private set; }

	/// <summary>
	/// Event types that the Weather debug tools spawn at strength 1.
	/// </summary>
	public ModifyTemperatureWeatherEventType debugHotEventType { get; private set; }
	public ModifyTemperatureWeatherEventType debugColdEventType { get; private set; }
	public ModifyPrecipitationWeatherEventType debugWetEventType { get; private set; }
	public ModifyPrecipitationWeatherEventType debugDryEventType { get; private set; }

	/// <summary>
	/// Searched linearly by GetType; AddType does not check for duplicates, so with a repeated id
	/// the first type added wins.
	/// </summary>
	[OctSaveIgnoreField] List<WeatherEventType> types = new List<WeatherEventType>();
	public List<WeatherEvent> events = new List<WeatherEvent>();

	/// <summary>
	/// Dry tiles (saturation 0) next to a wet tile whose pixel must be recomputed at the end of the
	/// next Tick; being a set, each tile is handled once per tick.
	/// </summary>
	[OctSaveIgnoreField] HashSet<TopDownTileIndex> saturationDirtyNeighbors = new HashSet<TopDownTileIndex>();

	/// <summary>
	/// Snow cover from 0 to 1, passed to shaders as _Snow.
	/// </summary>
	float snow = 0.0f;

	/// <summary>
	/// Reused hit buffer for RaycastNonAlloc; a ray with more than 20 hits reports only 20 of them.
	/// </summary>
	[OctSaveIgnoreField] RaycastHit[] hits = new RaycastHit[20];

	/// <summary>
	/// Per-tile wetness height 0 to 255, scaled from tile iy so that 0..33 spans the byte range;
	/// indexed by TopDownTileIndex.
	/// </summary>
	byte[] saturationHeight;
	/// <summary>
	/// Per-tile wetness 0 to 255 where 0 means dry; unlike the texture and the dirty set these
	/// arrays carry no OctSaveIgnoreField, and PostLoad rebuilds the texture from them.
	/// </summary>
	byte[] saturation;
	/// <summary>
	/// Red holds saturationHeight/255 and green saturation/255; pixels of dry border tiles carry
	/// only a height in red.
	/// </summary>
	[OctSaveIgnoreField] Texture2D saturationMap;
	[OctSaveIgnoreField] bool saturationMapDirty = false;

	public WeatherManager()
	{
		// One pixel per grid cell; the last argument makes the texture linear, so byte values
		// reach the shader without sRGB conversion.
		this.saturationMap = new Texture2D(257, 257, TextureFormat.RGB24, false, true);
		// Need bilerp for smooth wetness
		this.saturationMap.filterMode = FilterMode.Bilinear;
		// Wetness may exist outside of sand area
		this.saturationMap.wrapMode = TextureWrapMode.Clamp;
		// Bound once here; later SetPixel and Apply calls change this same texture object, so
		// shaders see updates without rebinding.
		Shader.SetGlobalTexture("_Saturation", this.saturationMap);
	}

	public void AddType(WeatherEventType type) => this.types.Add(type);
	/// <summary>
	/// Returns the first registered type whose id matches, or null when none does.
	/// </summary>
	public WeatherEventType GetType(string id) {
		foreach(var t in this.types) {
			if(t.id == id) { return t; }
		}
		return null;
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();

		// Tick starts or ends precipitation events only while this gate is open.
		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Rain");

		// Parent "Weather" entry in the debug tab; each child is non-modal and runs one of the
		// Debug methods when activated.
		var debugTool = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Weather");
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Normal").SetModal(false).AddActivatedCallback(this.DebugNormal);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Hot").SetModal(false).AddActivatedCallback(this.DebugHot);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Cold").SetModal(false).AddActivatedCallback(this.DebugCold);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Wet").SetModal(false).AddActivatedCallback(this.DebugWet);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTool, null, "Dry").SetModal(false).AddActivatedCallback(this.DebugDry);
	}

	/// <summary>
	/// The bounds check comes before the array read, so off-grid neighbors of edge tiles are
	/// skipped without indexing outside the arrays.
	/// </summary>
	void DirtySaturationNeighbor(TopDownTileIndex index)
	{
		// Adjust only if 0, so we don't propagate into opposite corner of an existing tile causing inf loop
		 if(!this.saturationDirtyNeighbors.Contains(index) && index.IsInBounds() && this.saturation[index] == 0) {
			// We take all neighbors into account so it has smooth gradients with eachother too
			this.saturationDirtyNeighbors.Add(index);
		 }
	}

	/// <summary>
	/// Casts a 48-unit ray down from 48 units above from, so it ends at from's height, and returns
	/// the y of the highest accepted hit, or -16 when none is accepted. Example: a built roof at y
	/// 6 over ground at y 0 gives 6 and the roof's actor. Colliders without an ActorBehavior still
	/// count and leave hitActor null.
	/// </summary>
	public float PrecipitationRaycast(Vector3 from, out Actor hitActor)
	{
		float maxPointY = -16.0f;
		hitActor = null;

		int hitCount = Physics.RaycastNonAlloc(new Ray(from + Vector3.up * 16.0f * 3, Vector3.down), this.hits, 48.0f);
		if(hitCount > 0) {
			for(int i = 0; i < hitCount; i++) {
				var hit = this.hits[i];
				// RaycastNonAlloc results are unordered, so every hit is compared to keep the
				// highest.
				if(hit.point.y > maxPointY && hit.collider != null) {
					var actorBeh = hit.collider.GetComponentInParent<ActorBehavior>();
					if(actorBeh != null) {
						// Don't count behaviors that don't represent solid things.
						switch(actorBeh) {
							case OutlineBehavior _:
							case CommandBehavior _:
							case ProjectileBehavior _:
								// continue leaves the switch and moves to the next hit, so skipped
								// behaviors never raise maxPointY.
								continue;
							case PropBaseBehavior propBase:
								// A prop that is missing or whose construction hasn't started
								// doesn't block precipitation.
								if(propBase.prop == null || !propBase.prop.buildStarted) { continue; }
								break;
						}
						hitActor = actorBeh.actor;
					}
					else {
						hitActor = null;
					}
					maxPointY = hit.point.y;
				}
			}
		}
		return maxPointY;
	}

	public override void ResetGame()
	{
		// Walks from the end so the loop stays valid if Destroy removes the event from the list.
		for(int i = this.events.Count - 1; i >= 0; i--) {
			this.events[i].Destroy();
		}

		// Fresh zeroed arrays make every tile dry; the texture is cleared to match and uploaded at
		// once.
		int num = 257 * 257;
		this.saturation = new byte[num];
		this.saturationHeight = new byte[num];
		for(int x = 0; x < 257; x++) {
			for(int z = 0; z < 257; z++) {
				this.saturationMap.SetPixel(x, z, Color.clear);
			}
		}
		this.saturationMap.Apply();

		this.precipitation = 0.0f;
		this.precipitationThreshold = UnityEngine.Random.value;
		this.temperature = 0.0f;
		base.ResetGame();
	}

	public override void PostLoad()
	{
		base.PostLoad();

		// Each wet tile gets its own pixel and queues its dry neighbors; these pixels reach the
		// GPU only when a later Tick calls Apply.
		for (int ix = 0; ix < 257; ix++)	{
			for (int iz = 0; iz < 257; iz++) {
				var index = new TopDownTileIndex(ix, iz);
				if(this.saturation[index] > 0) {
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPos);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNeg);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepZPos);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepZNeg);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPosZPos);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPosZNeg);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNegZPos);
					this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNegZNeg);

					this.saturationDirtyNeighbors.Remove(index);
					this.saturationMap.SetPixel(index.ix, index.iz, new Color(this.saturationHeight[index] / 255.0f, this.saturation[index] / 255.0f, 0));
				}
			}
		}
	}

	public override void NewDay()
	{
		base.NewDay();
		this.precipitationThreshold = UnityEngine.Random.value;
	}

	/// <summary>
	/// Returns the ambient of the first event in list order that has one, or null when none does.
	/// </summary>
	public AudioClipHandle GetDesiredAmbient()
	{
		for(int i = 0, c = this.events.Count; i < c; i++) {
			var evt = this.events[i];
			if(evt.type.ambient != null) {
				return evt.type.ambient;
			}
		}
		return null;
	}

	#region Ticking, Logic

	/// <summary>
	/// Adds wetness to the tile's column, scaled by 255; amounts of zero or less are ignored.
	/// </summary>
	public void Saturate(TileIndex index, float amount)
	{
		if(amount <= 0.0f) { return; }

		// We don't affect the height of the tile, just smudge wetness on wetness.

		var index2d = (TopDownTileIndex)index;
		// The tile is becoming wet, so it no longer needs a border pixel.
		this.saturationDirtyNeighbors.Remove(index2d);
		// Maps iy 0..33 onto 0..255; iy 10 gives round(77.27) = 77.
		var height = Mathf.RoundToInt(index.iy * 255.0f / 33.0f);
		var sat = Mathf.RoundToInt(amount * 255.0f);
		if(this.saturation[index2d] > 0) {
			var totalSat = this.saturation[index2d] + sat;
			// Blends the stored height toward the new one by the added share of wetness. Example:
			// stored wetness 100 at height 50 plus amount 0.4 (102) at height 77 gives total 202,
			// weight 102/202 ≈ 0.505, height 64, and wetness 202, capped at 255.
			height = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(this.saturationHeight[index2d], height, sat * 1.0f / totalSat)), 0, 255);
			sat = Mathf.Clamp(totalSat, 0, 255);
		}
		else {
			// A tile turning from dry to wet queues its eight neighbors so the dry ones get border
			// pixels.
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXPos));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXNeg));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepZPos));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXPosZPos));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXNegZNeg));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXNegZPos));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepZNeg));
			this.DirtySaturationNeighbor((TopDownTileIndex)(index + TileIndex.StepXPosZNeg));
		}
		this.saturation[index2d] = (byte)sat;
		this.saturationHeight[index2d] = (byte)height;
		this.saturationMap.SetPixel(index.ix, index.iz, new Color(this.saturationHeight[index2d] / 255.0f, this.saturation[index2d] / 255.0f, 0));
		// Only flags the change; the upload happens at the end of Tick.
		this.saturationMapDirty = true;
	}

	/// <summary>
	/// Removes round(amount*255) wetness; wetness 200 with amount 0.25 (64) goes to 136, 72, 8,
	/// then 0 on the fourth call.
	/// </summary>
	public void Dry(TopDownTileIndex index, float amount)
	{
		if(this.saturation[index] > 0) {
			var sat = this.saturation[index] - Mathf.RoundToInt(amount*255.0f);
			if(sat > 0) {
				this.saturation[index] = (byte)sat;
				this.saturationMap.SetPixel(index.ix, index.iz, new Color(this.saturationHeight[index] / 255.0f, this.saturation[index] / 255.0f, 0));
				this.saturationMapDirty = true;
			}
			else {
				// Queuing the tile itself and its neighbors makes Tick recompute their border
				// pixels from whatever wet neighbors remain, and that processing flags the upload.
				this.saturation[index] = 0;
				// Snap saturation to 0 when 0, in which case it should no longer be a saturation source
				// We do not change height downwards since we don't want wetness to change the ground height because of how terrain works
				this.DirtySaturationNeighbor(index);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPos);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepZPos);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPosZPos);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNeg);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNegZPos);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepZNeg);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXPosZNeg);
				this.DirtySaturationNeighbor(index + (TopDownTileIndex)TileIndex.StepXNegZNeg);
			}
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Reset to the time-of-day values before the events' Apply calls, so nothing added through
		// the Modify methods in an earlier tick carries over.
		this.temperature = Manager<TimeManager>.Instance.todTemperature;
		this.precipitation = Manager<TimeManager>.Instance.todPrecipitation;

		foreach(var w in this.events) {
			w.Apply();
		}

		// Precipitation events are neither started nor ended during the intro or while the rain
		// gate is closed.
		if(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Rain") && !ManagerBehavior.Instance.isIntro) {
			// If precipitation exceeds threshold, extend the matching event or create a new one.
			if(this.precipitation > this.precipitationThreshold) {
				WeatherEventType type = null;
				// 5 Degrees because it needs to bid its time as temperature changes so there's not suddenly a storm of snow when rain and temperature changes.
				if(this.temperature > 5.0f) {
					type = this.rainEventType;
				}
				else {
					type = this.snowEventType;
				}

				if(type != null) {
					var haveType = false;
					// Each event of the chosen type is extended and each other
					// PrecipitationWeatherEvent is ended, so temperature crossing 5 swaps rain for
					// snow or back.
					foreach(var e in this.events) {
						if(e.type == type) {
							e.Extend();
							haveType = true;
						}
						else if(e is PrecipitationWeatherEvent) {
							// Transition from rain to snow, etcs
							e.End();
						}
					}
					if(!haveType) {
						// The created object is not kept here, so it appears in events only if its
						// constructor registers it, for example through AddEvent.
						Activator.CreateInstance(type.eventClass, type);
					}
				}
			}
			else {
				// Below the threshold every precipitation event is ended.
				foreach(var e in this.events) {
					if (e is PrecipitationWeatherEvent) { e.End(); }
				}
			}
		}

		WeatherEvent snowEvt = null;
		// Ticks from the end so the loop stays valid if an event removes itself; snowEvt records
		// whether any snow event is active.
		for(int i = this.events.Count - 1; i >= 0; i--) {
			var evt = this.events[i];
			if(evt is SnowWeatherEvent se) {
				snowEvt = se;
			}
			evt.Tick(dt);
		}

		if(snowEvt != null) {
			// Cover rises by dt/120, reaching 1 after 120 seconds of accumulated dt with a snow
			// event, and falls at the same rate above 5 degrees; otherwise it stays put.
			this.snow = Mathf.Clamp(this.snow + dt / 120.0f, 0.0f, 1.0f);
		}
		else if(Manager<WeatherManager>.Instance.temperature > 5.0f) {
			// Dry out snow (Because our terrain doesn't have a "snow layer", we just kinda dry out stuff that used to be snow so there's terrain under it)
			for(int i = 0; i < Mathf.Pow(Mathf.Ceil(16.0f), 2); i++) {
				// The int maximum of Random.Range is exclusive, so indices run 0..255 and stay in
				// bounds; the loop runs 256 times per tick.
				var randIndex = new TopDownTileIndex(UnityEngine.Random.Range(-128, 128) + 128, UnityEngine.Random.Range(-128, 128) + 128);
				// With dilation 1 each call removes 64 wetness.
				this.Dry(randIndex, 0.25f * Manager<TimeManager>.Instance.dilation);
			}

			this.snow = Mathf.Clamp(this.snow - dt / 120.0f, 0.0f, 1.0f);
		}
		Shader.SetGlobalFloat("_Snow", this.snow);

		// For each queued dry tile, takes the wetness-weighted mean height of its wet neighbors
		// and writes it to red with zero wetness, so bilinear filtering fades wetness to 0 at the
		// edge while the height stays close to the wet tiles'.
		foreach(var neighborIndex in this.saturationDirtyNeighbors) {
			float maxPointY = float.MinValue;
			float totalValue = 0;

			void FactorInNeighbor(TopDownTileIndex neiIndex)
			{
				if(neiIndex.IsInBounds()) {
					var neighborWetness = this.saturation[neiIndex];
					if(neighborWetness > 0) {
						// totalValue is 0 until the first wet neighbor, whose height is taken
						// directly; with no wet neighbor maxPointY stays float.MinValue.
						if(totalValue == 0) {
							totalValue = neighborWetness;
							maxPointY = this.saturationHeight[neiIndex];
						}
						else {
							totalValue += neighborWetness;
							// Running weighted mean: A (wetness 100, height 40) then B (wetness
							// 50, height 100) gives lerp(40, 100, 50/150) = 60, equal to (100·40 +
							// 50·100)/150.
							maxPointY = Mathf.Lerp(maxPointY, this.saturationHeight[neiIndex], neighborWetness / totalValue);
						}
					}
				}
			}
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXPos);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXNeg);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepZPos);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepZNeg);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXPosZPos);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXPosZNeg);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXNegZPos);
			FactorInNeighbor(neighborIndex + TopDownTileIndex.StepXNegZNeg);

			this.saturationMap.SetPixel(neighborIndex.ix, neighborIndex.iz, new Color(maxPointY / 255.0f, 0, 0));
			this.saturationMapDirty = true;
		}
		// Cleared after the loop, since a HashSet can't be changed while it is enumerated.
		this.saturationDirtyNeighbors.Clear();
		// Apply uploads every SetPixel change made since the last upload.
		if(this.saturationMapDirty) {
			this.saturationMap.Apply();
		}
	}

	#endregion

	#region Events and Debugging

	public void AddEvent(WeatherEvent weather) => this.events.Add(weather);
	public void RemoveEvent(WeatherEvent weather) => this.events.Remove(weather);

	/// <summary>
	/// Removes temperature and precipitation modifier events but leaves rain, snow and others;
	/// walks backward since Destroy may remove entries.
	/// </summary>
	void DebugNormal()
	{
		for(var i = this.events.Count - 1; i >= 0; i--) {
			switch(this.events[i]) {
				case ModifyTemperatureWeatherEvent temperatureEvt:
					temperatureEvt.Destroy();
					break;
				case ModifyPrecipitationWeatherEvent precipitationEvt:
					precipitationEvt.Destroy();
					break;
			}
		}
	}
	/// <summary>
	/// Replaces any temperature modifier with a new debugHotEventType event at strength 1;
	/// DebugCold does the same with debugColdEventType.
	/// </summary>
	void DebugHot()
	{
		for(var i = this.events.Count - 1; i >= 0; i--) {
			switch(this.events[i]) {
				case ModifyTemperatureWeatherEvent temperatureEvt:
					temperatureEvt.Destroy();
					break;
			}
		}
		(Activator.CreateInstance(this.debugHotEventType.eventClass, this.debugHotEventType) as WeatherEvent).SetStrength(1.0f);
	}
	void DebugCold()
	{
		for(var i = this.events.Count - 1; i >= 0; i--) {
			switch(this.events[i]) {
				case ModifyTemperatureWeatherEvent temperatureEvt:
					temperatureEvt.Destroy();
					break;
			}
		}
		(Activator.CreateInstance(this.debugColdEventType.eventClass, this.debugColdEventType) as WeatherEvent).SetStrength(1.0f);
	}
	/// <summary>
	/// Replaces precipitation modifiers with a new debugWetEventType event at strength 1.
	/// </summary>
	void DebugWet()
	{
		for(var i = this.events.Count - 1; i >= 0; i--) {
			switch(this.events[i]) {
				case ModifyPrecipitationWeatherEvent precipitationEvt:
					precipitationEvt.Destroy();
					break;
			}
		}
		(Activator.CreateInstance(this.debugWetEventType.eventClass, this.debugWetEventType) as WeatherEvent).SetStrength(1.0f);
	}
	/// <summary>
	/// Also destroys rain and snow events before adding a debugDryEventType event at strength 1.
	/// </summary>
	void DebugDry()
	{
		for(var i = this.events.Count - 1; i >= 0; i--) {
			switch(this.events[i]) {
				case ModifyPrecipitationWeatherEvent _:
				case RainWeatherEvent _:
				case SnowWeatherEvent _:
					this.events[i].Destroy();
					break;
			}
		}
		(Activator.CreateInstance(this.debugDryEventType.eventClass, this.debugDryEventType) as WeatherEvent).SetStrength(1.0f);
	}

	#endregion
}

using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class TimeManager : Manager<TimeManager>
{
	public const bool TestSpeed = true;
	public const float Rate = 1;

	public const int StartHour = 6;

	public const int SimRate = 8;
	public const int MaxRate = 10;

	public const int YearsPerCycle = 3;

	public const float MinutesPerSecond = 1f;
	public const float SecondsPerMinute = 1;
	public const float SecondsPerHour = SecondsPerMinute * 60f;                // 60
	public const float SecondsPerDay = SecondsPerHour * 24f;                   // 1440
	public static int DaysPerYear => Mathf.RoundToInt(Manager<SettingsManager>.Instance.GetGameFloatValue("Oct.Settings.Game.DaysPerYear"));
	public static float SecondsPerYear => DaysPerYear * SecondsPerDay;

	public double realtimeSeconds { get; private set; }
	public TimeStamp startOfWorld { get; private set; }
	public TimeStamp startOfPlay { get; private set; }
	public TimeStamp seconds { get; private set; }
	public float dilation { get; private set; }
	public int cycleYear { get; private set; }
	public int startYear { get; private set; }
	public int day { get; private set; }
	public int year { get; private set; }
	public int hour { get; private set; }
	public int minute { get; private set; }
	public float yearLerp { get; private set; }
	public float daylight { get; private set; }
	public string season { get; private set; }
	public float seasonLerp { get; private set; }

	float offset;

	[OctSaveIgnoreField]
	int probe;

	[OctSaveIgnoreField]
	float probeBlend;

	int fromSeason;
	int toSeason;
	int cycleYears;

	public int CycleLength => cycleYears;

	UIDayIntroWindowContents dayIntro;
	bool newDay;

	bool todDirty;

	[OctSaveIgnoreField]
	bool ludicrousSpeed;

	public void ClearDayIntro() => dayIntro = null;

	public Notification cycleNotification { get; private set; }

	public float todTemperature { get; private set; }
	public float todPrecipitation { get; private set; }

	[field: OctSaveIgnoreField]
	public bool ignoreDaysPassed { get; private set; } = false;

	public void SetIgnoreDaysPassed(bool ignoreDaysPassed) => this.ignoreDaysPassed = ignoreDaysPassed;

	[field: OctSaveIgnoreField]
	public int softPauseStack { get; private set; } = 0;

	public void PushSoftPause()
	{
		if (++softPauseStack == 1)
			SetSpeed(currentSpeed);
	}

	public void PopSoftPause()
	{
		if (--softPauseStack == 0)
			SetSpeed(currentSpeed);
	}

	[field: OctSaveIgnoreField]
	public bool simming { get; private set; }

	public void SetSimming(bool simming)
	{
		this.simming = simming;
		SetSpeed(currentSpeed);
	}

	public AudioClipHandle DayAmbient => seasons[fromSeason].dayAmbient;
	public AudioClipHandle NightAmbient => seasons[fromSeason].nightAmbient;


	[field: OctSaveIgnoreField]
	public List<Season> seasons { get; private set; } = new List<Season>();

	[OctSaveIgnoreField]
	List<TimeOfDay> todWorkspace = new List<TimeOfDay>();



	[OctSaveIgnoreField] int prevSpeed = 2;
    [field: OctSaveIgnoreField] public int currentSpeed { get; private set; } = 2;

	[OctSaveIgnoreField] int probeRenderId = -1;

	public TimeManager()
	{
		dilation = 1;
		Time.timeScale = dilation;

#if !UNITY_EDITOR
		// Avoids unsetting skybox in editor
		RenderSettings.skybox = new Material(RenderSettings.skybox);
#endif

		ManagerBehavior.Instance.edge.fogRenderer.sun = null;
		ManagerBehavior.Instance.edge.sunCopyColor = false;
		ManagerBehavior.Instance.clouds.sunCopyColor = false;

		prevSpeed = 2;
		currentSpeed = 2;
	}

	void RollCycle()
	{
		if (cycleNotification != null)
		{
			cycleNotification.Destroy();
			cycleNotification = null;
		}

		if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing)
			cycleYears = Mathf.RoundToInt(YearsPerCycle + (Random.value >= 0.5f ? 1 : -1) * Mathf.Pow(Random.value, 2) * 2);

		if (cycleYears != 3)
		{
			string title = null, description = null;
			switch (cycleYears)
			{
				case 1:
					title = "Extra Short Seasons";
					description = $"The planet's relationship to the sun has triggered an extra short seasonal cycle. Each season will last 1 year.";
					break;
				case 2:
					title = "Short Seasons";
					description = $"The planet's relationship to the sun has triggered a short seasonal cycle. Each season will last 2 years.";
					break;
				case 4:
					title = "Long Seasons";
					description = $"The planet's relationship to the sun has triggered a long seasonal cycle. Each season will last 4 years.";
					break;
				case 5:
					title = "Extra Long Seasons";
					description = $"The planet's relationship to the sun has triggered an extra long seasonal cycle. Each season will last 5 years.";
					break;
			}

			cycleNotification = new DismissPopupNotification(title, description);
		}
	}

	void SkipTo(int to)
	{
		var start = FloatHourFromTime(seconds);
		if (to < start) to += 24;
		offset += (to - start) * SecondsPerHour;

		todDirty = true;
	}

	void SkipDay()
	{
		offset += SecondsPerDay;
	}

	void SkipToSeason(int index)
	{
		fromSeason = index;
		toSeason = index + 1;
		if (toSeason >= seasons.Count)
			toSeason = 0;
		else if (toSeason == 1)
            RollCycle();

		seasonLerp = 0;
	}

	public bool CanControlTime()
	{
		if (softPauseStack != 0) return false;

		if (Manager<CameraManager>.Instance.cinematic) return false;
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null) return false;

		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Time.Speed")) return false;

		return true;
	}

	public bool CanPauseUnpause()
	{
		if (softPauseStack != 0) return false;

		if (Manager<CameraManager>.Instance.cinematic) return false;
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor) return false;

		return true;
	}

	public void PauseHotkey()
	{
		if (!CanPauseUnpause()) return;

		SetSpeed(0);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Pause");
	}

	public void TogglePauseHotkey()
	{
		if (!CanPauseUnpause()) return;

		if (currentSpeed == 0)
        {
			SetSpeed(prevSpeed);
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Resume");
		}
		else
        {
			SetSpeed(0);
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Pause");
		}
	}

	public void SlowHotkey()
	{
		if (!CanControlTime()) return;
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Time.Speed")) return;

		SetSpeed(1);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Slow");
	}

	public void NormalHotkey()
	{
		if (!CanPauseUnpause()) return;

		SetSpeed(2);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Normal");
	}

	public void FastHotkey()
	{
		if (!CanControlTime()) return;
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Time.Speed")) return;

		SetSpeed(3);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Fast");
	}

	public void FastestHotkey()
	{
		if (!CanControlTime()) return;
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Time.Speed")) return;

		SetSpeed(4);
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Time.Fastest");
	}

	public void ToggleLudicrousSpeed()
	{
		ludicrousSpeed = !ludicrousSpeed;

		SetSpeed(currentSpeed);
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();

		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Time.Pause", TogglePauseHotkey);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Time.Slow", SlowHotkey);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Time.Normal", NormalHotkey);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Time.Fast", FastHotkey);
		Manager<InputManager>.Instance.AddHotKey("Oct.Settings.Global.Controls.Time.VeryFast", FastestHotkey);

		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Time.Speed", null);

		var timeDebug = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Time", null);

			var setTime = new TabToolEntry(Manager<ToolsManager>.Instance.debug, timeDebug, null, "SetTime", null);
				for (var i = 0; i < 24; ++i)
				{
					int toHour = i;
					new TabToolEntry(Manager<ToolsManager>.Instance.debug, setTime, null, i.ToString("00"), null).SetModal(false).AddActivatedCallback(() => SkipTo(toHour));
				}

            for (int i = 0; i < this.seasons[0].tods.Count; ++i)
                todWorkspace.Add(this.seasons[0].tods[i]);

            var seasons = new TabToolEntry(Manager<ToolsManager>.Instance.debug, timeDebug, null, "Seasons", null);
				for (int i = 0; i < this.seasons.Count; ++i)
				{
					int seasonIndex = i;
					new TabToolEntry(Manager<ToolsManager>.Instance.debug, seasons, null, this.seasons[i].name, null).SetModal(false).AddActivatedCallback(() => SkipToSeason(seasonIndex));
				}

			new TabToolEntry(Manager<ToolsManager>.Instance.debug, timeDebug, null, "Skip Day", null).SetModal(false).AddActivatedCallback(SkipDay);
			new TabToolEntry(Manager<ToolsManager>.Instance.debug, timeDebug, null, "Toggle Ludicrous", null).SetModal(false).AddActivatedCallback(ToggleLudicrousSpeed);
	}

	public override void ResetGame()
	{
		day = 1;
		cycleYear = 1;
		year = 1;
		realtimeSeconds = 0;
		seconds = TimeStamp.Zero;
		startOfWorld = TimeStamp.Zero;
		startOfPlay = TimeStamp.Zero;
		newDay = false;
		SetSpeed(0);
        prevSpeed = 2;

		offset = 0;
		cycleYears = YearsPerCycle;

		if (dayIntro != null)
			Object.Destroy(dayIntro.window.gameObject);

		base.ResetGame();
	}

	public override void NewGame()
	{
		base.GenerateMap();

		day = 1;
		cycleYear = 1;
		startYear = year = (300 + Random.Range(1, 99));
		{
			var start = new TimeStamp(StartHour * SecondsPerHour);
			seconds = start;
			startOfWorld = start;
			startOfPlay = TimeStamp.Zero;

			fromSeason = 0;
			season = seasons[fromSeason].name;
			toSeason = 1;
			seasonLerp = 0;

			cycleYears = YearsPerCycle;

			SetSpeed(2);
		}
	}

	public override void StartPlaying()
	{
		base.StartPlaying();
		startOfPlay = seconds;
		newDay = false;

		probe = 0;
		probeBlend = 1f;
		probeRenderId = ManagerBehavior.Instance.reflectionCaptures[probe].RenderProbe();
	}

	public override void PostLoad()
	{
		base.PostLoad();

		while (offset < 0)
			offset += SecondsPerDay;

		if (ManagerBehavior.Instance.isMainMenu)
			SetSpeed(2);

		if (!Manager<SettingsManager>.Instance.HasGameValue("Oct.Settings.Game.DaysPerYear"))
			Manager<SettingsManager>.Instance.SetGameFloatValue("Oct.Settings.Game.DaysPerYear", 2);

		todDirty = true;

		probe = 0;
		probeBlend = 1f;
		probeRenderId = ManagerBehavior.Instance.reflectionCaptures[probe].RenderProbe();
	}

	public Season NextSeason() => seasons[toSeason];

	public void AutoPause()
	{
		if (Manager<CameraManager>.Instance.thirdPersonTarget != null && !Manager<CameraManager>.Instance.thirdPersonCursor)
			return;

		SetSpeed(0);
        prevSpeed = 2;
	}

	public TimeStamp SecondsFromStartOfWorld() => seconds - startOfWorld;
	public TimeStamp SecondsFromStartOfPlay() => seconds - startOfPlay;

	public int YearFromTime(TimeStamp seconds) => startYear + OctoberMath.FloorToInt((float)((seconds + offset) / SecondsPerYear));
	public int DayFromTime(TimeStamp seconds) => Mathf.Clamp(OctoberMath.FloorToInt((float)((seconds + offset) % SecondsPerYear / SecondsPerDay)), 0, DaysPerYear);
	public int HourFromTime(TimeStamp seconds) => Mathf.Clamp(OctoberMath.FloorToInt((float)((seconds + offset) % SecondsPerDay / SecondsPerHour)), 0, 23);
	public float FloatHourFromTime(TimeStamp seconds) => (float)((seconds + offset) % SecondsPerDay / SecondsPerHour);
	public int MinuteFromTime(TimeStamp seconds) => OctoberMath.FloorToInt((float)((seconds + offset) % SecondsPerHour / SecondsPerMinute));

	public float DaysOfFoodNeeded() => 4;

	public string TimeBetween(TimeStamp from, TimeStamp to)
	{
		var seconds = (float)(to - from) - 0.1f;

		int days = Mathf.RoundToInt((seconds / SecondsPerDay));
		if (days >= DaysPerYear) return Mathf.RoundToInt(seconds / SecondsPerYear) + "y";

		int hours = Mathf.RoundToInt((seconds / SecondsPerHour));
		if (hours >= 24) return days + "d";

		int minutes = Mathf.RoundToInt((seconds / SecondsPerMinute));
		if (minutes >= 60) return hours + "h";
		if (minutes > 0) return minutes + "m";

		return "<1m";
	}

	public string TimeUntil(TimeStamp until) => TimeBetween(seconds, until);

	public void SetSpeed(int speed)
	{
		float rate = 1f;
		if (speed == 0)  // Pause
		{
			rate = 0f;
	    } else if (speed == 1)  // Slow
	    {
	    	rate = 0.5f;
	    } else if (speed == 3)  // Fast
	    {
	    	rate = 3f;
	    } else if (speed == 4)  // Faster
	    {
	    	rate = 10f;
	    } else if (speed == 100)  // TestSpeed
	    {
	    	rate = 10f;
	    }

	    if (speed != currentSpeed)
		{
			prevSpeed = currentSpeed;
			currentSpeed = speed;
		}

		if (!ManagerBehavior.Instance.isMainMenu && softPauseStack > 0)
			rate = 0;

		rate *= Rate;

		if (ludicrousSpeed)
			rate *= 4f;

		dilation = simming ? 1f : rate;

		Time.timeScale = dilation;
	}

	TimeOfDay SampleTOD()
	{
		for (int i = 0; i < seasons[fromSeason].tods.Count; ++i)
		{
			var t = TimeOfDay.Lerp(seasons[fromSeason].tods[i], seasons[toSeason].tods[i], seasonLerp, seasonLerp);
			foreach (var ev in Manager<WeatherManager>.Instance.events)
				t.lighting = ev.ContributeLighting(seasons[fromSeason].tods[i].name, t.lighting);

			todWorkspace[i] = t;
		}

		var fractHour = FloatHourFromTime(seconds);
		int before = -1;
		int todIndex = 1;
		todIndex = 0;
		for (; todIndex < todWorkspace.Count; ++todIndex)
		{
			if (todWorkspace[todIndex].hour > fractHour) break;
		}

		before = todIndex - 1;

		if (todIndex == todWorkspace.Count) todIndex = 0;
		if (before == -1) before = todWorkspace.Count - 1;

		var beforeTod = todWorkspace[before];
		var afterTod = todWorkspace[todIndex];

		var diff = (afterTod.hour < beforeTod.hour ? 24 + afterTod.hour : afterTod.hour) - beforeTod.hour;
		var lerp = ((fractHour < beforeTod.hour ? (24f + fractHour) : fractHour) - beforeTod.hour) / diff;

		var start = Mathf.Max((diff * lerp) - (diff - 1), 0);
		return TimeOfDay.Lerp(beforeTod, afterTod, lerp, start);
	}

	public void TimeRescaled()
	{
		year = YearFromTime(seconds);
		day = DayFromTime(seconds) + 1;
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		Shader.SetGlobalFloat("UnscaledTime", Time.realtimeSinceStartup);

        dt = simming ? (SimRate * SecondsPerHour) : Time.deltaTime;

		seconds += dt;
		realtimeSeconds += Time.unscaledDeltaTime;

		yearLerp = (float)((seconds + offset) % SecondsPerYear / SecondsPerYear);

		int previousDay = day;
		int previousYear = year;
		int previousHour = hour;

		year = YearFromTime(seconds);
		day = DayFromTime(seconds) + 1;
		hour = HourFromTime(seconds);
		minute = MinuteFromTime(seconds);

		if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing &&
			!ManagerBehavior.Instance.isMainMenu &&
			Manager<UIManager>.Instance.gameUIDisabled == 0 && newDay &&
			hour >= StartHour)
		{
			newDay = false;
			if (dayIntro == null)
			{
				var window = Manager<UIManager>.Instance.AddWindow(ManagerBehavior.Instance.upperCenter);
				dayIntro = window.InstanceContents<UIDayIntroWindowContents>();
			}
		}

		bool newHour = false;
		if (hour != previousHour)
		{
			ManagerBehavior.Instance.NewHour();
			newHour = true;
		}

		if (day != previousDay)
		{
			newDay = true;
			ManagerBehavior.Instance.NewDay();
		}

		if (year != previousYear)
		{
			newDay = true;
			ManagerBehavior.Instance.NewYear();
			if (++cycleYear > cycleYears)
			{
				fromSeason = toSeason;
				cycleYear = 1;
				toSeason++;
				if (toSeason >= seasons.Count)
					toSeason = 0;
				else if (toSeason == 1)
					RollCycle();
			}
		}

		if (!simming)
		{
			if (newHour)
			{
				probe = (probe + 1) % 2;
				probeBlend = 1f - probeBlend;
				probeRenderId = ManagerBehavior.Instance.reflectionCaptures[probe].RenderProbe();
			}

			if (probeRenderId != -1 && ManagerBehavior.Instance.reflectionCaptures[probe].IsFinishedRendering(probeRenderId))
			{
				if (probeBlend < 1f)
				{
					probeBlend += dt / 15f;

					if (probeBlend > 1f)
						probeBlend = 1f;
				}

				if (ManagerBehavior.Instance.reflectionProbe.customBakedTexture == null)
				{
					var bc = new RenderTexture(32, 32, 0, RenderTextureFormat.ARGBHalf);
					bc.dimension = UnityEngine.Rendering.TextureDimension.Cube;
					bc.useMipMap = true;
					ManagerBehavior.Instance.reflectionProbe.customBakedTexture = bc;
				}

				if (probeBlend < 1f)
					ReflectionProbe.BlendCubemap(ManagerBehavior.Instance.reflectionCaptures[(probe + 1) % 2].realtimeTexture, ManagerBehavior.Instance.reflectionCaptures[probe].realtimeTexture, probeBlend, ManagerBehavior.Instance.reflectionProbe.customBakedTexture as RenderTexture);
				else
				{
					ReflectionProbe.BlendCubemap(ManagerBehavior.Instance.reflectionCaptures[probe].realtimeTexture, ManagerBehavior.Instance.reflectionCaptures[probe].realtimeTexture, 1f, ManagerBehavior.Instance.reflectionProbe.customBakedTexture as RenderTexture);
					probeRenderId = -1;
				}
			}
		}

		seasonLerp = (((cycleYear - 1) + yearLerp) * SecondsPerYear) / (cycleYears * SecondsPerYear);
		var previousSeason = season;
		season = seasons[fromSeason].name;
		if (season != previousSeason)
			ManagerBehavior.Instance.NewSeason();

		var tod = SampleTOD();
		todTemperature = tod.temperature;
		todPrecipitation = tod.precipitation;

		if (!simming && DioramaBooth.Instance.dioramaFSM == null)
		{
			if (todDirty || dilation > 0)
			{
				todDirty = false;

				CameraController.Instance.camera.clearFlags = CameraClearFlags.Skybox;

				ManagerBehavior.Instance.Skylight.transform.rotation = Quaternion.Euler(tod.sunRotation, 45f, 0);
				if (ManagerBehavior.Instance.SunRotator != null)
				{
					// Adjust sun rotation speed. Extra fast during nighttime.
					var rot = tod.sunRotation;
					if (rot > 180f) rot -= 360f;
					else if (rot < -180f) rot += 360f;

					var sign = Mathf.Sign(rot);
					rot *= sign;  // Always positive

                    rot = OctoberMath.PosNegNormPow((rot - 90) / 90f, 0.5f);
                    rot = (rot * 90f + 90f) * sign;

					ManagerBehavior.Instance.SunRotator.transform.rotation = Quaternion.Euler(rot, 45f, 0);
				}

				daylight = tod.lighting.daylight;
				CameraController.Instance.camera.backgroundColor = tod.lighting.skyboxTop;
				ManagerBehavior.Instance.Skylight.color = tod.lighting.skylight;
				ManagerBehavior.Instance.Skylight.intensity = tod.lighting.skylightIntensity;
				ManagerBehavior.Instance.NightLight.color = tod.lighting.nightlight;
				ManagerBehavior.Instance.NightLight.intensity = tod.lighting.nightlightIntensity;

				RenderSettings.ambientSkyColor = tod.lighting.ambientHigh;
				RenderSettings.ambientEquatorColor = tod.lighting.ambientMid;
				RenderSettings.ambientGroundColor = tod.lighting.ambientLow;
				RenderSettings.fogColor = tod.lighting.fogColor;
				RenderSettings.fogDensity = tod.lighting.fogDensity;

				RenderSettings.fog = RenderSettings.fogDensity > 0;

				RenderSettings.skybox.SetColor("_Color1", tod.lighting.skyboxTop);
				RenderSettings.skybox.SetColor("_Color2", tod.lighting.skyboxHorizon);
				RenderSettings.skybox.SetColor("_Color3", tod.lighting.skyboxHorizon);
				Shader.SetGlobalColor("_TerrainEdgeColor", tod.lighting.skyboxHorizon);

				float blendToNight = ManagerBehavior.Instance.Skylight.intensity / (ManagerBehavior.Instance.Skylight.intensity + ManagerBehavior.Instance.NightLight.intensity);
				ManagerBehavior.Instance.edge.SetLightDirectionDelayed(Vector3.Lerp(ManagerBehavior.Instance.NightLight.transform.forward, ManagerBehavior.Instance.Skylight.transform.forward, blendToNight));
				ManagerBehavior.Instance.edge.SetLightColorDelayed(Color.Lerp(ManagerBehavior.Instance.NightLight.color, ManagerBehavior.Instance.Skylight.color, blendToNight));
				ManagerBehavior.Instance.edge.SetLightIntensityDelayed(Mathf.Lerp(ManagerBehavior.Instance.NightLight.intensity, ManagerBehavior.Instance.Skylight.intensity, blendToNight));

				ManagerBehavior.Instance.clouds.SetLightDirectionDelayed(Vector3.Lerp(ManagerBehavior.Instance.NightLight.transform.forward, ManagerBehavior.Instance.Skylight.transform.forward, blendToNight));
				ManagerBehavior.Instance.clouds.SetLightColorDelayed(Color.Lerp(ManagerBehavior.Instance.NightLight.color, ManagerBehavior.Instance.Skylight.color, blendToNight));
				ManagerBehavior.Instance.clouds.SetLightIntensityDelayed(Mathf.Lerp(ManagerBehavior.Instance.NightLight.intensity, ManagerBehavior.Instance.Skylight.intensity, blendToNight));

				float cloudWeight = (0.75f - (Manager<WeatherManager>.Instance.precipitationThreshold - Manager<WeatherManager>.Instance.precipitation));
				ManagerBehavior.Instance.clouds.SetDensityDelayed(Mathf.Lerp(ManagerBehavior.Instance.clouds.density, Mathf.Lerp(0f, 1.25f, cloudWeight), dt * 0.1f));
				ManagerBehavior.Instance.clouds.SetNoiseStrengthDelayed(Mathf.Lerp(ManagerBehavior.Instance.clouds.noiseStrength, Mathf.Lerp(1f, 0.5f, cloudWeight), dt * 0.1f));

				Shader.SetGlobalFloat("_CloudCover", Mathf.Pow(ManagerBehavior.Instance.clouds.density / 1f, 0.75f));

				Shader.SetGlobalFloat("_Daylight", daylight);

				ManagerBehavior.Instance.edge.color = tod.lighting.edgeFogColor;
				Color.RGBToHSV(ManagerBehavior.Instance.edge.color, out var h, out var s, out var v);
				ManagerBehavior.Instance.edge.SetSpecColorDelayed(Color.HSVToRGB(h, s, Mathf.Min(v + 0.3f, 1f)));

				ManagerBehavior.Instance.clouds.color = tod.lighting.cloudColor;
				Color.RGBToHSV(ManagerBehavior.Instance.clouds.color, out h, out s, out v);
				ManagerBehavior.Instance.clouds.SetSpecColorDelayed(Color.HSVToRGB(h, s, Mathf.Min(v + 0.3f, 1f)));

				ManagerBehavior.Instance.edge.deepObscurance = Mathf.Lerp(0f, 2.5f, tod.lighting.volumeFogDepth);
				ManagerBehavior.Instance.clouds.deepObscurance = Mathf.Lerp(0f, 5, tod.lighting.volumeFogDepth);

				ManagerBehavior.Instance.Skylight.shadowStrength = tod.lighting.skylightShadows;
				ManagerBehavior.Instance.Skylight.shadows = ManagerBehavior.Instance.Skylight.shadowStrength > 0 ? LightShadows.Soft : LightShadows.None;

				ManagerBehavior.Instance.NightLight.shadowStrength = tod.lighting.nightlightShadows;
				ManagerBehavior.Instance.NightLight.shadows = ManagerBehavior.Instance.NightLight.shadowStrength > 0 ? LightShadows.Soft : LightShadows.None;

				Shader.SetGlobalFloat("_LightIntensity", tod.lighting.skylightIntensity + tod.lighting.nightlightIntensity);
			}
		}
    }
}

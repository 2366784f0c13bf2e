/*
 * MomentManager holds every MomentType and every live Moment and decides when new moments start.
 * Each Tick it recomputes a success score from the player kingdom and derives difficulty from it.
 * It also accrues heartbeats up to a cap and, once the next roll time passes, may draw a random
 * moment weighted by each type's per-roll chance and draw score. Heartbeats are a budget that
 * moments tap while running and untap when they end. typeData keeps, per type, the last moment
 * that ticked, so tag conditions can ask how long ago such a moment ended; NewGame or PostLoad
 * must fill it before any moment ticks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Analytics;

public class MomentManager : Manager<MomentManager>
{
	public const bool Moments = true;
	public const float MomentRate = 1.0f;
	public const int RollsPerDay = 2;

	[OctSaveIgnoreField()]
	private List<MomentType> types = new List<MomentType>();
	private List<Moment> moments = new List<Moment>();
	private TimeStamp nextRoll;
	private float heartbeatRate;
	private float heartbeats;
	private float heartbeatTaps;
	private float heartbeatsTapped;
	[OctSaveIgnoreField()] private float lastDays;

	private Dictionary<MomentType, MomentTypeData> typeData = new Dictionary<MomentType, MomentTypeData>();

	private float survival;
	private float success;
	public float difficulty { get; private set; }

	public void SetLastOfType(MomentType type, Moment moment)
	{
		// The indexer throws when the type has no entry, so typeData must already hold one from
		// NewGame or PostLoad.
		typeData[type].last = moment;
	}

	public TimeStamp LastEndWithTag(string tag)
	{
		// Stays Zero when no tagged type has a last moment, so callers then measure from time
		// zero.
		TimeStamp time = TimeStamp.Zero;

		foreach(MomentType type in types)
		{
			if(type.tags.Contains(tag))
			{
				Moment last = typeData[type].last;
				if(last != null)
				{
					// Keeps the latest end among all matching types; an ongoing moment counts with
					// the time of its most recent Tick.
					time = TimeStamp.Max(last.end, time);
				}
			}
		}

		return time;
	}

	[field: OctSaveIgnoreField()]
	public bool ignoreHeartbeats { get; private set; }

	public void SetIgnoreHeartbeats(bool ignoreHeartbeats)
	{
		// TriggerMomentOctScriptCondition sets this for the length of one trigger attempt, making
		// CanTapHeartbeats pass whatever the balance.
		this.ignoreHeartbeats = ignoreHeartbeats;
	}

	public void AddMomentType(MomentType type)
	{
		types.Add(type);
	}

	public MomentType GetMomentType(string id)
	{
		foreach(MomentType type in types)
		{
			if(type.id == id)
			{
				return type;
			}
		}

		return null;
	}

	public void AddMoment(Moment moment)
	{
		moments.Add(moment);
	}

	public void RemoveMoment(Moment moment)
	{
		moments.Remove(moment);
	}

	public Moment GetMoment(MomentType momentType)
	{
		foreach(Moment moment in moments)
		{
			if(moment.type == momentType)
			{
				return moment;
			}
		}
		return null;
	}

	public Moment GetMoment(string tag)
	{
		foreach(Moment moment in moments)
		{
			if(moment.type.tags.Contains(tag))
			{
				return moment;
			}
		}
		return null;
	}

	public bool CanTapHeartbeats(float needed)
	{
		if(ignoreHeartbeats)
		{
			return true;
		}

		// Example: heartbeats 1.0 with 0.6 already tapped leaves 0.4, so a need of 0.5 fails.
		return (heartbeats - heartbeatsTapped) >= needed;
	}

	public void TapHeartbeats(float count, string consumer)
	{
		Manager<KingdomManager>.Instance.Log("Heartbeat", "Tapping " + count + " heartbeats for " + consumer + "!");

		// heartbeatTaps counts what running moments still hold, while heartbeatsTapped keeps
		// growing until every tap is released.
		heartbeatTaps += count;
		heartbeatsTapped += count;
	}

	public void UntapHeartbeats(float count, string consumer)
	{
		Manager<KingdomManager>.Instance.Log("Heartbeat", "Untapping " + count + " heartbeats for " + consumer + "!");

		heartbeatTaps -= count;

		// Once the last held tap is released, the whole accrued balance is cleared along with the
		// tapped total, so heartbeats start again from zero rather than returning to the pool.
		if(heartbeatTaps == 0.0f)
		{
			Manager<KingdomManager>.Instance.Log("Heartbeat", "Heartbeats cleared!");
			heartbeats = 0.0f;
			heartbeatsTapped = 0.0f;
		}
	}

	public float AvailableHeartbeats()
	{
		return heartbeats - heartbeatsTapped;
	}

	public float TappedHeartbeats()
	{
		return heartbeatsTapped;
	}

	public UILabelBehavior momentsLabel { get; private set; }

	public override void BeginInitialization()
	{
		base.BeginInitialization();

		foreach (MomentType type in types)
		{
			if(type.avgDaysBetween > 0.0f)
			{
				// Example: an average of 4 days gives 0.25. Types with a nonpositive average keep
				// their existing chance, and DrawMoment skips any whose weight is 0 or less.
				type.perRollChance = 1.0f / type.avgDaysBetween;
			}
		}

		TabToolEntry audioEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Moments", null);
		new TabToolEntry(Manager<ToolsManager>.Instance.debug, audioEntry, null, "Draw", null).SetModal(false).AddActivatedCallback(new Action(this.DebugDrawMoment));

		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Moments");
		Manager<FlowManager>.Instance.AddGate("Oct.Flow.Monsters");
		Manager<FlowManager>.Instance.MarkNonTutorialGate("Oct.Flow.Monsters");

		{
			momentsLabel = (UILabelBehavior) Manager<UIManager>.Instance.AddLabel(ManagerBehavior.Instance.bottomRight, "").SizeWidthToContent();
			momentsLabel.SetAsFirst();

			// The debug label is shown only while this gate is active.
			Manager<FlowManager>.Instance.AddGate("Oct.Flow.Debug", (bool active) => 
				{
					momentsLabel.SetActive(active);
				}
			);
		}
	}

	public override void PostLoad()
	{
		base.PostLoad();

		// Set to the current day so UpdateSuccess does not send its daily analytics event just
		// because of a load.
		lastDays = Mathf.FloorToInt((float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay() / TimeManager.SecondsPerDay));

		if(heartbeatRate == 0.0f)
		{
			// Zero here means no rate was saved or it was reset by ResetGame, so a new rate in the
			// 0.75 to 1.25 range is rolled.
			heartbeatRate = OctoberMath.DistributedRandom(0.75f, 1.25f, 2.0f);
		}

		foreach(MomentType type in types)
		{
			MomentTypeData data;

			// Only types without saved data get a new entry, so every known type has one before
			// SetLastOfType runs.
			if(!typeData.TryGetValue(type, out data))
			{
				typeData.Add(type, new MomentTypeData(type));
			}
		}
	}

	public override void NewGame()
	{
		base.NewGame();

		foreach(MomentType type in types)
		{
			// Dictionary.Add throws on a key that is already present, so this relies on typeData
			// being empty, as ResetGame leaves it.
			typeData.Add(type, new MomentTypeData(type));
		}

		if(heartbeatRate < 0.75f)
		{
			heartbeatRate = OctoberMath.DistributedRandom(0.75f, 1.25f, 2.0f);
		}

		heartbeats = 1.0f;
	}

	public override void StartPlaying()
	{
		base.StartPlaying();
		// The first roll falls half a day after play starts, scaled by a random factor of 0.5 to
		// 1.5.
		nextRoll = Manager<TimeManager>.Instance.seconds + (TimeManager.SecondsPerDay / 2) * OctoberMath.DistributedRandom(0.5f, 1.5f, 2.0f);
	}

	public override void ResetGame()
	{
		nextRoll = TimeStamp.Zero;
		heartbeatRate = 0.0f;
		lastDays = 0.0f;
		success = 0.0f;
		difficulty = 1.0f;

		heartbeats = 0.0f;

		// Backwards because each End removes the moment from this list through RemoveMoment.
		for(int i = moments.Count - 1; i >= 0; i--)
		{
			moments[i].End();
		}

		typeData.Clear();
		
		base.ResetGame();
	}

	public T MomentOfType<T>() where T : Moment
	{
		foreach (Moment moment in moments) 
		{
			T foundMoment = moment as T;
			if (foundMoment != null) 
			{
				return foundMoment;
			}
		}
			
		return null;
	}

	public float TimeCurve(float cycles)
	{
		// This is a piecewise curve. The first cycle counts in full, the next two add up to one
		// more, and the next five add up to one more. Every cycle beyond eight adds one eighth,
		// with no cap. Example: 4 cycles gives 1 + 1 + 0.2 + 0 = 2.2.
		float cycle1 = ((cycles) > 1.0f ? 1.0f : (cycles));
		cycles = Mathf.Max(cycles - 1.0f, 0.0f);
		float cycle2 = Mathf.Min(cycles / 2.0f, 1.0f);
		cycles = Mathf.Max(cycles - 2.0f, 0.0f);
		float cycle3 = Mathf.Min(cycles / 5.0f, 1.0f);
		cycles = Mathf.Max(cycles - 5.0f, 0.0f);
		float cycle4 = (cycles / 8.0f);
		cycles = Mathf.Max(cycles - 8.0f, 0.0f);
		return cycle1 + cycle2 + cycle3 + cycle4;
	}

	public void UpdateSuccess()
	{
		// Reset first so both stay zero on the main menu or when the kingdom has no members; Tick
		// then gets a difficulty of zero and a heartbeat cap of one.
		survival = 0.0f;
		success = 0.0f;

		if(!ManagerBehavior.Instance.isMainMenu && Manager<KingdomManager>.Instance.playerKingdom != null && Manager<KingdomManager>.Instance.playerKingdom.members.Count > 0)
		{
			survival = TimeCurve((float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay() / (TimeManager.SecondsPerYear * 12.0f)));

			float food = Manager<KingdomManager>.Instance.playerKingdom.DaysOfFood() / Manager<TimeManager>.Instance.DaysOfFoodNeeded();
			// Zero when the kingdom has no current ruler, which makes the reign term zero too.
			TimeStamp timeSinceRuler = Manager<KingdomManager>.Instance.playerKingdom.rulerInfo.current ? (Manager<TimeManager>.Instance.seconds - Manager<KingdomManager>.Instance.playerKingdom.rulerInfo.timestamp) : TimeStamp.Zero;
			float reignOnSuccess = TimeCurve((float)(timeSinceRuler / (TimeManager.SecondsPerYear * 12)));
			float size = 0.0f;
			float averageApproval = 0.0f;
			float prestige = 0.0f;
			float health = 0.0f;

			foreach(Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
			{
				// Rulers and nobles count 1 toward size and add their opinion of the ruler. Serfs
				// count 0.5 and prisoners 0.25, and add obedience instead. Other title types add
				// nothing here but still count in health and in the averages below.
				switch(pawn.title.type)
				{
				case PawnTitleType.Ruler:
					size += 1.0f;
					averageApproval += pawn.GetOpinionValue(Manager<KingdomManager>.Instance.playerKingdom.ruler, false);
					prestige += pawn.GetPrestige();
					break;
				case PawnTitleType.Noble:
					size += 1.0f;
					averageApproval += pawn.GetOpinionValue(Manager<KingdomManager>.Instance.playerKingdom.ruler, false);
					prestige += pawn.GetPrestige();
					break;
				case PawnTitleType.Serf:
					size += 0.5f;
					averageApproval += pawn.obedience.GetValue(false);
					prestige += pawn.GetPrestige();
					break;
				case PawnTitleType.Prisoner:
					size += 0.25f;
					averageApproval += pawn.obedience.GetValue(false);
					prestige += pawn.GetPrestige();
					break;
				}

				// Each member adds its health fraction rounded down to tenths, so 0.87 adds 0.8.
				health += Mathf.Floor(pawn.character.stats.GetStatValue("Health") / pawn.character.stats.GetStatValue("MaxHealth") * 10.0f) / 10.0f;
			}

			if(Manager<FactionManager>.Instance.playerFaction != null)
			{
				foreach(BelongingFacet belonging in Manager<FactionManager>.Instance.playerFaction.belongings.belongings)
				{
					// Counts ownable belongings whose parent is not ownable, skipping items held
					// inside another ownable one.
					if(belonging.IsOwnable() && (belonging.parent == null || !belonging.parent.IsOwnable()))
					{
						prestige += belonging.GetValue(false);
					}
				}
			}
			else
			{
				foreach(Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members)
				{
					prestige += pawn.GetPrestige();
				}
			}

			// The guard above ensures at least one member, so these divisions have a nonzero
			// divisor.
			averageApproval /= Manager<KingdomManager>.Instance.playerKingdom.members.Count;
			health /= Manager<KingdomManager>.Instance.playerKingdom.members.Count;

			// Success stays zero until survival is positive, that is until some play time has
			// passed.
			if(survival > 0.0f)
			{
				int days = Mathf.FloorToInt((float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay() / TimeManager.SecondsPerDay));
				float years = days / 12.0f;

				// Example: survival 1, prestige 500 before day 12, size 3 and reign 1 give 5 +
				// 12.5 + 6 + 10 = 33.5. Full food and approval multiply that by 1.25 each, giving
				// about 52.3; health 1 leaves it as is, and dividing by 50 gives about 1.05.
				success += 5.0f * survival;
				success += 25.0f * (prestige / (1000.0f * Mathf.Max(years,1.0f)));
				success += 10.0f * (size / Mathf.Clamp(5.0f * years, 5.0f, 20.0f));
				success += 10.0f * reignOnSuccess;

				success *= (Mathf.Clamp(food, 0.0f, 1.0f) * 0.5f + 0.75f);
				success *= (Mathf.Clamp(averageApproval, 0.0f, 1.0f) * 0.5f + 0.75f);
				// Squaring makes health weigh most: an average of 0.5 cuts success to a quarter.
				success *= Mathf.Pow(health, 2);
				success /= 50.0f;

				// Sends the analytics event at most once per in-game day; "prosperity" carries the
				// same value as size.
				if(days != lastDays)
				{
					lastDays = days;

					Analytics.CustomEvent("success", new Dictionary<string, object>
						{
							{ "days", Manager<TimeManager>.Instance.SecondsFromStartOfPlay() / TimeManager.SecondsPerDay }, 
							{ "prestige", prestige },
							{ "size", size },
							{ "lengthOfRule", timeSinceRuler / TimeManager.SecondsPerDay }, 
							{ "food", food },
							{ "approval", averageApproval }, 
							{ "health", health }, 
							{ "survival", survival }, 
							{ "prosperity", size }, 
							{ "success", success } 
						}
					);
				}
			}
		}
	}

	private void DebugDrawMoment()
	{
		DrawMoment(true);
	}

	public bool VisitorsIntimidated()
	{
		foreach(Moment moment in moments)
		{
			if(moment is EndlessMonsterMoment)
			{
				return true;
			}
		}

		return false;
	}

	private Moment InstanceMoment(MomentType type, OctScriptContext context)
	{
		if(type.momentClass != null)
		{
			// The type's class needs a (MomentType, OctScriptContext) constructor, and the Moment
			// constructor registers the new instance with this manager.
			return Activator.CreateInstance(type.momentClass, type, context) as Moment;
		}
		return null;
	}

	public Moment TryTriggerMoment(MomentType type, OctScriptContext context, bool forceDraw = false, bool forceProc = false, bool ignoreHeartbeats = false)
	{
		if(type == null)
		{
			return null;
		}

		// ScoreDraw gets a default of 1 here, so a type with no draw conditions passes. forceDraw
		// and forceProc each bypass one test.
		if((type.ScoreDraw(context, 1.0f) > 0.0f || forceDraw) && (type.ScoreProc(context, ignoreHeartbeats) > 0.0f || forceProc))
		{
			return InstanceMoment(type, context);
		}

		return null;
	}

	public void DrawMoment(bool forceProc = false)
	{
		OctScriptContext context = null;
		MomentType nextType = null;
		float totalWeight = 0.0f;

		// Makes a weighted pick in one pass. Each candidate replaces the current pick with chance
		// weight divided by the running total, which leaves each type chosen in proportion to its
		// weight. Example: weights 0.2 then 0.3 keep the second with chance 0.3 / 0.5 = 0.6. Every
		// context that is not kept is freed.
		foreach(MomentType type in types)
		{
			float weight = type.perRollChance;
			if(weight > 0.0f)
			{
				OctScriptContext draw = OctScriptContext.AllocateContext();
				draw.SetValue("kingdom", Manager<KingdomManager>.Instance.playerKingdom);
				// Called without a default, so a type with no draw conditions scores 0 and is
				// never drawn here.
				weight *= type.ScoreDraw(draw);
				if(weight > 0.0f)
				{
					totalWeight += weight;

					if(UnityEngine.Random.value * totalWeight <= weight)
					{
						if(context != null)
						{
							context.Free();
						}
						nextType = type;
						context = draw;
					}
					else
					{
						draw.Free();
					}
				}
				else
				{
					draw.Free();
				}
			}
		}

		// Drops the pick half of the time. When totalWeight is 0 the test is false, and nextType
		// is already null.
		if(UnityEngine.Random.value * totalWeight * 2.0f < totalWeight)
		{
			nextType = null;
		}

		if(nextType != null && nextType.momentClass != null)
		{
			// The proc check runs against the context filled during the draw, and ScoreProc also
			// applies the heartbeat gate.
			bool final = nextType.ScoreProc(context) > 0.0f;

			if(forceProc)
			{
				final = true;
			}

			if(final)
			{
				// The new moment's constructor takes the chosen context and registers itself, so
				// the returned instance is not needed here.
				Activator.CreateInstance(nextType.momentClass, nextType, context);
			}
		}
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if(Manager<KingdomManager>.Instance.startupSave)
		{
			return;
		}

		UpdateSuccess();
		// Difficulty is the smaller of success and twice survival, so early play keeps it low even
		// when success is high.
		difficulty = Mathf.Min(survival * 2.0f, success);

		// A success of 1 or more doubles the base factor of 0.5. Example: success 0.4 and rate 1
		// accrue 0.7 × dt × MomentRate / 4320 this tick.
		heartbeats += (0.5f + Mathf.Min(success * 0.5f, 0.5f)) * heartbeatRate * (dt * MomentManager.MomentRate / 4320.0f);
		// The balance never exceeds the larger of difficulty and 1.
		float cap = Mathf.Max(difficulty, 1.0f);
		if(heartbeats > cap)
		{
			heartbeats = cap;
		}

		momentsLabel.SetText("Success:" + success.ToString("0.00") + " Difficulty:" + difficulty.ToString("0.00") + " Heartbeats:" + heartbeats.ToString("0.00"));

		// With no player faction or with the UI hidden, no rolls happen and running moments are
		// not ticked.
		if(Manager<FactionManager>.Instance.playerFaction == null)
		{
			return;
		}

		if(!Manager<PropManager>.Instance.IsVisible("UI"))
		{
			return;
		}

		if(Manager<TimeManager>.Instance.seconds > nextRoll)
		{
			// Rescheduled before the draw, half a day ahead scaled by a random factor of 0.5 to
			// 1.5.
			nextRoll = Manager<TimeManager>.Instance.seconds + (TimeManager.SecondsPerDay / RollsPerDay) * OctoberMath.DistributedRandom(0.5f, 1.5f, 2.0f);

			if(heartbeatRate == 0.0f)
			{
				heartbeatRate = OctoberMath.DistributedRandom(0.75f, 1.25f, 2.0f);
			}

			// Even with the gate open, only half of the rolls attempt a draw, and DrawMoment
			// itself drops half of its picks.
			if(Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Moments") && UnityEngine.Random.value <= 0.5f)
			{
				DrawMoment();
			}
		}

		// Backwards because a moment's Tick may End it, removing it from this list.
		for(int i = moments.Count - 1; i >= 0; i--)
		{
			moments[i].Tick(dt);
		}
	}
}

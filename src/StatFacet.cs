/*
 * Holds a character's named stats and the modifiers and multipliers laid over them. Stats live in
 * a list, and a name-keyed dictionary is built from that list on demand for lookups; AddStat and
 * RemoveStat update both. Writes to a raw value are followed by ClampRaw and ClampDependencies,
 * and adding or removing a delta by ClampDependencies. Deltas added with a positive lifetime also
 * go into a timed list. Tick checks that list against the game clock, fires each expired delta's
 * onTimeout and then removes the delta.
 */
using System.Collections.Generic;
using UnityEngine;

public class StatFacet : Facet
{
	public List<Stat> stats { get; private set; } = new List<Stat>();

	public StatFacet(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public StatFacet(Actor actor) : base(actor, null)
	{
	}

	/// <summary>
	/// Refills the dictionary from the list whenever it is empty, for example on the first lookup;
	/// with no stats at all it rescans the empty list on every call. If two stats share a name, the
	/// later one wins.
	/// </summary>
	private Dictionary<string, Stat> StatCache()
	{
		if (this.statCache.Count == 0)
		{
			foreach (Stat stat in this.stats)
			{
				this.statCache[stat.type.name] = stat;
			}
		}
		return this.statCache;
	}

    public void AddStat(StatType type)
    {
        // Names must be unique: a second stat with the same name is logged and dropped, and the
        // first one is left unchanged.
        if (this.HasStat(type.name))
        {
            Debug.LogError("Duplicate Stat Name: " + type.name);
            return;
        }
        Stat stat = new Stat();
        stat.facet = this;
        stat.type = type;
        // The raw value starts at the type's initial value and goes through the same clamping as
        // later writes before the stat is stored.
        stat.raw = type.initial;
        stat.ClampRaw();
        stat.ClampDependencies();
        this.stats.Add(stat);
        this.StatCache()[stat.type.name] = stat;
    }

    public bool HasStat(string statName)
    {
        return this.StatCache().TryGetValue(statName, out Stat _);
    }

    /// <summary>
    /// Returns null for an unknown name; the numeric getters below turn that case into 0.
    /// </summary>
    public Stat GetStat(string statName)
    {
        if (this.StatCache().TryGetValue(statName, out Stat result))
        {
            return result;
        }
        return null;
    }

    public int GetStatCount()
    {
        return this.stats.Count;
    }

    /// <summary>
    /// The index follows list order, which is insertion order with removed stats taken out; an
    /// out-of-range index throws, as List does.
    /// </summary>
    public string GetStatName(int index)
    {
        return this.stats[index].type.name;
    }

    public void RemoveStat(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return;
        }
        this.StatCache().Remove(stat.type.name);
        this.stats.Remove(stat);
    }

    /// <summary>
    /// Multipliers default to a lifetime of 0 and modifiers to -1. Only a positive lifetime puts
    /// the delta in the timed list, so any other delta stays until it is removed explicitly.
    /// Returns null when the stat does not exist.
    /// </summary>
    public StatMultiplier AddStatMultiplier(string statName, string multiplierName, float multiplier, float lifetime = 0f)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return null;
        }
        if (stat.multipliers == null)
        {
            stat.multipliers = new List<StatMultiplier>();
        }
        StatMultiplier statMultiplier = new StatMultiplier(this, stat, multiplierName, lifetime);
        statMultiplier.SetMultiplier(multiplier);
        if (lifetime > 0f)
        {
            this.timedDeltas.Add(statMultiplier);
        }
        stat.multipliers.Add(statMultiplier);
        stat.ClampDependencies();
        return statMultiplier;
    }

    public void RemoveStatMultiplier(StatMultiplier statMulti)
    {
        // A delta whose facet is null is left alone. Otherwise it is taken out of its stat and out
        // of the timed list, the stat's dependencies are re-clamped, and Removed is called last.
        if (statMulti.facet == null)
        {
            return;
        }
        statMulti.stat.multipliers.Remove(statMulti);
        this.timedDeltas.Remove(statMulti);
        statMulti.stat.ClampDependencies();
        statMulti.Removed();
    }

    public StatModifier AddStatModifier(string statName, string modifierName, float modifier, float lifetime = -1f)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return null;
        }
        if (stat.modifiers == null)
        {
            stat.modifiers = new List<StatModifier>();
        }
        StatModifier statModifier = new StatModifier(this, stat, modifierName, lifetime);
        statModifier.SetModifier(modifier);
        if (lifetime > 0f)
        {
            this.timedDeltas.Add(statModifier);
        }
        stat.modifiers.Add(statModifier);
        stat.ClampDependencies();
        return statModifier;
    }

    public void RemoveStatModifier(StatModifier statModifier)
    {
        if (statModifier.facet == null)
        {
            return;
        }
        statModifier.stat.modifiers.Remove(statModifier);
        this.timedDeltas.Remove(statModifier);
        statModifier.stat.ClampDependencies();
        statModifier.Removed();
    }

    public float GetStatMax(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return 0f;
        }
        return stat.GetMax(float.MaxValue);
    }

    public float GetStatValue(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return 0f;
        }
        return stat.GetValue();
    }

    /// <summary>
    /// The product of the stat's multipliers.
    /// </summary>
    public float GetStatMultipliers(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return 0f;
        }
        return stat.GetMultipliers();
    }

    public float GetStatRawValue(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return 0f;
        }
        return stat.raw;
    }

    public float GetNormalizedStatValue(string statName)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return 0f;
        }
        // Places the value within its range: a value of 30 with min 0 and max 120 gives (30 - 0) /
        // (120 - 0) = 0.25.
        return (stat.GetValue() - stat.GetMin(float.MinValue)) / (stat.GetMax(float.MaxValue) - stat.GetMin(float.MinValue));
    }

    public void DeltaStat(string statName, float delta, float minOverride = float.MinValue, float maxOverride = float.MaxValue)
    {
        // A zero delta returns before anything else, so it neither records a loss time nor
        // re-clamps.
        if (delta == 0f)
        {
            return;
        }
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return;
        }
        // Only losses are timestamped, and only for stat types with trackLastLoss set.
        if (stat.type.trackLastLoss && delta < 0f)
        {
            stat.lastLoss = Manager<TimeManager>.Instance.seconds;
        }
        // The overrides bound only how far the delta moves the stat: one already past them is
        // not pulled back.
        stat.raw = Mathf.Clamp(stat.raw + delta, Mathf.Min(minOverride, stat.raw), Mathf.Max(maxOverride, stat.raw));
        // Example: raw -3, delta -2 and minOverride 0 give Clamp(-5, -3, max) = -3, so a stat
        // already below the override is not pushed further; the stat's own clamping then follows.
        stat.ClampRaw();
        stat.ClampDependencies();
    }
    public void SetStat(string statName, float value)
    {
        Stat stat = this.GetStat(statName);
        if (stat == null)
        {
            return;
        }
        // Sets raw directly and does not touch lastLoss, even when the new value is lower.
        stat.raw = value;
        stat.ClampRaw();
        stat.ClampDependencies();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Walks backward because removing a delta takes it out of timedDeltas during the loop. A
        // delta expires only once the clock is strictly past its timeout, and onTimeout runs while
        // the delta is still applied.
        for (int i = this.timedDeltas.Count - 1; i >= 0; i--)
        {
            if (Manager<TimeManager>.Instance.seconds > this.timedDeltas[i].timeout)
            {
                if (this.timedDeltas[i].onTimeout != null)
                {
                    this.timedDeltas[i].onTimeout();
                }
                StatModifier statModifier = this.timedDeltas[i] as StatModifier;
                if (statModifier != null)
                {
                    this.RemoveStatModifier(statModifier);
                }
                else
                {
                    StatMultiplier statMultiplier = this.timedDeltas[i] as StatMultiplier;
                    if (statMultiplier != null)
                    {
                        this.RemoveStatMultiplier(statMultiplier);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lookup dictionary derived from the stats list and refilled by StatCache whenever it is
    /// empty.
    /// </summary>
    [OctSaveIgnoreField]
    private Dictionary<string, Stat> statCache = new Dictionary<string, Stat>();

    /// <summary>
    /// Holds only deltas created with a positive lifetime; Tick scans it on every call.
    /// </summary>
    private List<StatDelta> timedDeltas = new List<StatDelta>();
}

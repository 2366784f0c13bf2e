/*
 * Defines the scoring rules used in diplomatic action condition lists. Each rule overrides Score
 * and returns a float that callers multiply, so 1 is neutral and 0 rejects. Leaf rules test time
 * passed, war state, rival status, flow gates, opinion, strength, security, ambition and settings.
 * Composite rules combine child conditions through ScoreCondition by maximum, product, complement,
 * boost or scale, which allows nested trees.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class DaysPassedDiplomaticActionCondition : DiplomaticActionCondition {
	public float days;

	/// <summary>
	/// Returns 1 once elapsed play time in days reaches days, or at once when the time manager
	/// ignores days passed; otherwise it returns 0.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		if (Manager<TimeManager>.Instance.ignoreDaysPassed)
			return 1f;

		if ((float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay () / TimeManager.SecondsPerDay) >= days)
			return 1f;
		return 0f;
	}
}

public class YearsPassedDiplomaticActionCondition : DiplomaticActionCondition {
	public float years;

	/// <summary>
	/// Same test as the days rule but in years, with no ignore switch.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		if ((float)(Manager<TimeManager>.Instance.SecondsFromStartOfPlay () / TimeManager.SecondsPerYear) >= years)
			return 1f;
		return 0f;
	}
}

public class WeightDiplomaticActionCondition : DiplomaticActionCondition {
    public float weight { get; private set; }

	protected override float Score (PawnContext from, PawnContext to) {
		return weight;
	}
}

public class RandomDiplomaticActionCondition : DiplomaticActionCondition {
	
	protected override float Score (PawnContext from, PawnContext to) {
		return UnityEngine.Random.value;
	}
}

public class RandomChanceDiplomaticActionCondition : DiplomaticActionCondition {
    public float chance { get; private set; }
    public DiplomaticActionCondition modifier { get; private set; }

    /// <summary>
    /// The chance is scaled by the optional modifier's score and compared with a uniform random
    /// value. So chance 0.5 with a modifier scoring 0.4 passes about 20% of the time, and a seed of
    /// 1 or more always passes.
    /// </summary>
    protected override float Score (PawnContext from, PawnContext to) {
		float seed = chance;
		if (modifier != null)
			seed *= modifier.ScoreCondition(from, to);
		if (UnityEngine.Random.value <= seed)
			return 1f;
		return 0f;
	}
}

public class HighestDiplomaticActionCondition : DiplomaticActionCondition {
	public List<DiplomaticActionCondition> conditions = new List<DiplomaticActionCondition>();
	
	/// <summary>
	/// Starts from 0, so an empty list or all-negative child scores give 0.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		float max = 0f;
		foreach (DiplomaticActionCondition c in conditions) {
			float s = c.ScoreCondition(from, to);
			if (s > max)
				max = s;
		}
		return max;
	}
}
public class MultiplyDiplomaticActionCondition : DiplomaticActionCondition {
	public List<DiplomaticActionCondition> conditions = new List<DiplomaticActionCondition>();

	/// <summary>
	/// An empty list gives 1. Any product at or below zero stops evaluation and returns 0, so a
	/// negative product is never returned.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		float result = 1f;
		foreach (DiplomaticActionCondition c in conditions) {
			result *= c.ScoreCondition(from, to);
			if (result <= 0)
				return 0f;
		}
		return result;
	}
}

public class NotDiplomaticActionCondition : DiplomaticActionCondition {
	public DiplomaticActionCondition condition;
	
	protected override float Score (PawnContext from, PawnContext to) {
		// The child score is clamped to 0..1 first, so a child scoring 3 gives 0 and one scoring
		// -2 gives 1.
		return 1 - Mathf.Clamp(condition.ScoreCondition(from, to), 0, 1);
	}
}

public class BoostDiplomaticActionCondition : DiplomaticActionCondition {
	public DiplomaticActionCondition condition;
	public float scale = 1f;
	
	protected override float Score (PawnContext from, PawnContext to) {
		// Adds 1 so that a zero child score is neutral in a product; for example, scale 0.5 and a
		// child score of 2 give 2.
		return 1f + scale * condition.ScoreCondition(from, to);
	}
}

public class ScaleDiplomaticActionCondition : DiplomaticActionCondition {
	public DiplomaticActionCondition condition;
	public float scale = 1f;
	
	protected override float Score (PawnContext from, PawnContext to) {
		return scale * condition.ScoreCondition(from, to);
	}
}

public class AtWarDiplomaticActionCondition : DiplomaticActionCondition {
	protected override float Score (PawnContext from, PawnContext to) {
		if (from.kingdom.AtWar(to.kingdom))
			return 1f;
		return 0f;
	}
}

public class AtPeaceDiplomaticActionCondition : DiplomaticActionCondition {
	protected override float Score (PawnContext from, PawnContext to) {
		if (from.kingdom.AtWar(to.kingdom))
			return 0f;
		return 1f;
	}
}

public class IsRivalDiplomaticActionCondition : DiplomaticActionCondition {
	protected override float Score (PawnContext from, PawnContext to) {
		if (from.kingdom == Manager<KingdomManager>.Instance.playerRival && to.kingdom == Manager<KingdomManager>.Instance.playerKingdom)
			return 1f;
		return 0f;
	}
}

public class FlowGateOpenDiplomaticActionCondition : DiplomaticActionCondition {
	public string gate;
	
	protected override float Score (PawnContext from, PawnContext to) {
		return Manager<FlowManager>.Instance.IsGateOpen(gate) ? 1 : 0;
	}
}

public class IsNotRivalDiplomaticActionCondition : DiplomaticActionCondition {
	protected override float Score (PawnContext from, PawnContext to) {
		if (from.kingdom == Manager<KingdomManager>.Instance.playerRival && to.kingdom == Manager<KingdomManager>.Instance.playerKingdom)
			return 0f;
		return 1f;
	}
}

public class NoRivalDiplomaticActionCondition : DiplomaticActionCondition {
	protected override float Score (PawnContext from, PawnContext to) {
		if (from.kingdom == Manager<KingdomManager>.Instance.playerRival && to.kingdom == Manager<KingdomManager>.Instance.playerKingdom)
			return 0f;
		return 1f;
	}
}

public class OpinionDiplomaticActionCondition : DiplomaticActionCondition {
	public float offset;
	public bool inverse;
	public bool clamped;
	
	/// <summary>
	/// Inverse mode negates the shifted opinion and floors it at 0.0000001, so it never returns 0
	/// and never short-circuits a product. For example, opinion 20 with offset -30 gives 10, while
	/// opinion 40 gives the floor. Plain mode can go negative.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		if (inverse)
			return Mathf.Max(-(from.pawn.GetOpinionValue(to.pawn, clamped) + offset), 0.0000001f);
		return from.pawn.GetOpinionValue(to.pawn, clamped) + offset;
	}
}

public class KingdomRelativeStrengthDiplomaticActionCondition : DiplomaticActionCondition {
	public bool inverse;
	public float threshold;
	
	protected override float Score (PawnContext from, PawnContext to) {
		// With from strength 100, to strength 60 and threshold 30, the difference of 40 passes;
		// inverse turns it into -40, which fails.
		if ((inverse ? -1f : 1f) * (from.kingdom.Strength() - to.kingdom.Strength()) < threshold)
			return 0f;
		return 1f;
	}
}

public class KingdomSecurityDiplomaticActionCondition : DiplomaticActionCondition {
	public bool inverse;
	public float threshold;
	
	protected override float Score (PawnContext from, PawnContext to) {
		// Inverse negates security, so with threshold -50 the rule passes only when security is 50
		// or less.
		if ((inverse ? -1f : 1f) * from.kingdom.Security() < threshold)
			return 0f;
		return 1f;
	}
}

public class AmbitionComparisonDiplomaticActionCondition : DiplomaticActionCondition {
	public enum Comparison {
		Less,
		LessOrEqual,
		GreaterOrEqual,
		Greater
	}
	
	public AmbitionComparisonDiplomaticActionCondition.Comparison comparison;
	
	protected override float Score (PawnContext from, PawnContext to) {
		// A missing kingdom on either side gives 0 before any ambition is compared.
		if (from.kingdom == null)
			return 0;
		if (to.kingdom == null)
			return 0;
		
		switch (comparison) {
			case Comparison.Less:
				return from.kingdom.TotalAmbition() < to.kingdom.TotalAmbition() ? 1 : 0;
			case Comparison.LessOrEqual:
				return from.kingdom.TotalAmbition() <= to.kingdom.TotalAmbition() ? 1 : 0;
			case Comparison.GreaterOrEqual:
				return from.kingdom.TotalAmbition() >= to.kingdom.TotalAmbition() ? 1 : 0;
			case Comparison.Greater:
				return from.kingdom.TotalAmbition() > to.kingdom.TotalAmbition() ? 1 : 0;
		}
		return 0;
	}
}

public class IsTargetableDiplomaticActionCondition : DiplomaticActionCondition {
	
	protected override float Score (PawnContext from, PawnContext to) {
		// When the player is the target, only the player's rival passes unless the
		// Oct.Flow.Moments gate is open. For any other target, neither side may be at war with the
		// player.
		if (to.kingdom == Manager<KingdomManager>.Instance.playerKingdom) {
			if (from.kingdom != Manager<KingdomManager>.Instance.playerRival && !Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Moments")  )
				return 0;
		} else {
			if (from.kingdom.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
				return 0;
			if (to.kingdom.AtWar(Manager<KingdomManager>.Instance.playerKingdom))
				return 0;
		}
		return 1;
	}
}

public class TargetIsPlayerDiplomaticActionCondition : DiplomaticActionCondition {

	protected override float Score(PawnContext from, PawnContext to) {
		return to.kingdom == Manager<KingdomManager>.Instance.playerKingdom ? 1 : 0;
	}
}

public class CanIntroduceCombatTechDiplomaticActionCondition : DiplomaticActionCondition {
	
	protected override float Score (PawnContext from, PawnContext to) {
		// Only a controlled player kingdom is restricted: it needs no tech currently being
		// introduced and at least eight years since its last introduction. Every other kingdom
		// passes.
		if (Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(to.kingdom)) {
			if (to.kingdom.introducingTech == null && Manager<TimeManager>.Instance.seconds >= to.kingdom.lastIntroducedTech + TimeManager.SecondsPerYear * 8)
				return 1;
			return 0;
		}
		return 1;
	}
}

public class SettingDiplomaticActionCondition : DiplomaticActionCondition {
	public SettingDefinition setting;
	public bool playerOnly = true;
	
	/// <summary>
	/// A missing setting, or a non-player target when playerOnly is set, gives the neutral 1. A
	/// float setting value is returned as the score, and any other value type gives 1.
	/// </summary>
	protected override float Score (PawnContext from, PawnContext to) {
		if (setting == null)
			return 1;
		if (playerOnly && !Manager<KingdomManager>.Instance.IsPlayerKingdom(to.kingdom))
			return 1;
		object value = setting.GetValue();
		if (value is float)
			return (float)value;
		return 1;
	}
}

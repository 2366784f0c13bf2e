using System;
using System.Collections.Generic;

public struct AmbitionRange {
	public float min;
	public float max;
	public AmbitionRange(float min, float max) {
		this.min = min;
		this.max = max;
	}
	
	/// <summary>
	/// Upper bound is float.MaxValue, meaning no ceiling.
	/// </summary>
	public static AmbitionRange Full = new AmbitionRange(0.0f, float.MaxValue);
}

/// <summary>
/// Per-character want store: computes ambition, rolls new wants, and each tick allocates belongings
/// to wants.
/// </summary>
public class CharacterWantsFacet : CharacterFacet {
	public float greed { get; private set; }
	public const float MaxGreed = 2.5f;
	
	// Ambition is the largest wealth number the character would be happy with.
	public StatModifier ambition { get; private set; }
	public const float BaselineAmbition = 750;
	
	public StatModifier offMapPrestige { get; private set; }
	
	private TimeStamp nextWantRoll;

	// there can only be one active want.
	private CharacterWant outstanding;
	
	// total of all instances of the chosen want base prestige.
	private int wantsPrestige;

	public List<CharacterWant> wants { get; private set; } = new List<CharacterWant>();

	public void AddWant(CharacterWant want) {
		this.wants.Add(want);
	}
	
	public void RemoveWant(CharacterWant want) {
		this.wants.Remove(want);
	}

	public CharacterWantsFacet(OctSaveInitializer initializer) : base(initializer) {
	}

	public CharacterWantsFacet(Character character) : base(character, null) {
		// Squaring the random value skews greed low: range 0.5 to 2.5, e.g. value 0.5 gives 0.5 +
		// 0.25*2 = 1.0.
		this.greed = 0.5f + UnityEngine.Mathf.Pow(UnityEngine.Random.value, 2) * 2.0f;
		this.ambition = character.stats.AddStatModifier("Ambition", "Ambition", CharacterWantsFacet.AmbitionFor(
			1/*level*/, 18/*age*/, character.stats.GetStatRawValue("Health"), this.greed), -1f);
	}

	public void SetGreed(float greed) {
		// Only the top is clamped; values below 0.5 are kept as given.
		this.greed = UnityEngine.Mathf.Min(greed, CharacterWantsFacet.MaxGreed);
		this.SetAmbition(CharacterWantsFacet.AmbitionFor(
			this.character.level, this.character.age, this.character.stats.GetStatValue("MaxHealth"), this.greed));
	}
	
	public void TriggerRoll() {
		this.nextWantRoll = Manager<TimeManager>.Instance.seconds;
	}
	
	public void ClearOffMapPrestige() {
		if (this.offMapPrestige != null) {
			if (this.character != null) {
				this.character.stats.RemoveStatModifier(this.offMapPrestige);
			}
			this.offMapPrestige = null;
		}
	}
	public void UpdateOffMapPrestige() {
		Pawn pawn;
		if ((pawn = this.character.pawn) != null) {
			Kingdom kingdom;
			if ((kingdom = pawn.title.kingdom) != null
					&& !Manager<KingdomManager>.Instance.IsPlayerKingdom(kingdom)) {
				if (this.offMapPrestige != null) {
					// For non-player kingdoms, prestige is topped up to the pawn's clamped
					// ambition, never negative.
					this.offMapPrestige.SetModifier(UnityEngine.Mathf.Max((pawn.GetClampedAmbition() - pawn.GetPrestige()), 0));
				} else {
					this.offMapPrestige = this.character.stats.AddStatModifier("Prestige", "Placeholder",
						UnityEngine.Mathf.Max((pawn.GetClampedAmbition() - pawn.GetPrestige()), 0), -1f);
				}
				return;
			}
		}
		this.ClearOffMapPrestige();
	}
	
	private void SetAmbition(float newValue) {
		this.ambition.SetModifier(newValue);
		this.UpdateOffMapPrestige();
	}
	
	/// <summary>
	/// Ambition grows with level^1.5, peaks near age 50 on a bell curve, and shrinks when health is
	/// low for the age.
	/// </summary>
	public static float AmbitionFor(int level, int age, float maxHealth, float greed) {
		// Level 20 gives (1)^1.5*600 = 600; level 5 gives 0.125*600 = 75.
		float levelMultiplier = UnityEngine.Mathf.Pow(level*1.0f/20.0f, 1.5f) * 600;
		float agePeak = 50;
		float ageWidth = 5;
		float ageKurtosis = 3;
		float ageGaussianRange = (CharacterWantsFacet.MaxGreed-0.0f);
		// At age 50 the bell term is 2.5/sqrt(2*pi) ≈ 1.0, so ageMultiplier ≈ 1.25; far from 50 it
		// falls toward 0.25.
		float ageMultiplier = UnityEngine.Mathf.Pow(UnityEngine.Mathf.Exp(-(UnityEngine.Mathf.Pow((agePeak-age)/ageWidth, 2)/(2*ageKurtosis)))/UnityEngine.Mathf.Sqrt(2*UnityEngine.Mathf.PI)*ageGaussianRange, 0.75f) * 1.0f + 0.25f;
		// At age 17 the divisor is zero and the division yields infinity or NaN before the clamp;
		// an age under 17 makes it negative, so the clamp gives 0.05.
		float statMultiplier = UnityEngine.Mathf.Clamp(maxHealth / ((age-17) * 3), 0.05f, 1.0f);
		
		// The floor of 3 + 2*greed keeps ambition above zero even at level or age extremes.
		return UnityEngine.Mathf.Round(3 + 2 * greed + levelMultiplier * ageMultiplier * statMultiplier * greed);
	}

	public override void Birthday() {
		base.Birthday();
		this.SetAmbition(CharacterWantsFacet.AmbitionFor(
			this.character.level, this.character.age, this.character.stats.GetStatValue("MaxHealth"), this.greed));
	}
	
	public override void Destroyed() {
		// Iterates backwards because Destroy removes the want from this list.
		for (int i = this.wants.Count-1; i >= 0; --i) {
			this.wants[i].Destroy();
		}
		base.Destroyed();
	}
	
	public void StartWants() {
		this.nextWantRoll = Manager<TimeManager>.Instance.seconds + (0.5f + UnityEngine.Random.value) * CharacterWantsFacet.WantInterval;
	}
	
	public delegate bool WantPred(CharacterWant want);
	public CharacterWant FirstWantByPred(WantPred pred) {
		foreach (CharacterWant want in this.wants) {
			if (pred(want)) {
				return want;
			}
		}
		return null;
	}
	
	public bool HasWantOfType(Type type) {
		foreach (CharacterWant want in this.wants) {
			if (want.GetType() == type) {
				return true;
			}
		}
		return false;
	}
	
	private static Dictionary<WantType, float> wantWeights = new Dictionary<WantType, float>();
	public void GenerateWant() {
		if (this.character.pawn.title.kingdom == null) {
			return;
		}
		
		if (!Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(this.character.pawn.title.kingdom)) {
			return;
		}

		if ((int)this.character.pawn.title.type < (int)PawnTitleType.Noble) {
			return;
		}

		// calculate the prestige of the want we wish we would generate.
		// there will be some flex when we finalize it.
		int targetPrestige = UnityEngine.Mathf.RoundToInt(
				this.character.pawn.GetClampedAmbition() * OctoberMath.DistributedRandom(0.0625f, 0.1875f, 2));
		
		// only generate a want that fits within the remaining ambition.
		if (targetPrestige <= (this.character.pawn.GetClampedAmbition() - this.wantsPrestige)) {
			// the want we will generate.
			WantType newWantType = null;
			// the prestige it would be worth
			int newWantPrestige = 0;
			float totalWantWeight = 0;

			Manager<WantsManager>.Instance.VisitWantTypes((WantType type) => {
				if (type.levelGate > this.character.level) {
					return;
				}

				if (type.containedOnly) {
					return;
				}
				
				// skip slots which are full
				if (type.slots.Count > 0) {
					// A type is skipped if any current want shares any of its slots.
					if (null != this.FirstWantByPred((CharacterWant potWant) => {
						foreach (String slot in type.slots) {
							if (potWant.type.slots.Contains(slot)) {
								return true;
							}
						}
						return false;
					})) {
						return;
					}
				}

				// don't allow wants outside their ability to generate.
				int prestigeMin, prestigeMax;
				if (!type.CalculatePrestigeRange(this, out prestigeMin, out prestigeMax)) {
					return;
				}

				// clamp the target prestige to the range of this type in order to evaluate how interested they are in it.
				int wantPrestige = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(targetPrestige), prestigeMin, prestigeMax);

				// skip if the clamped value is more than 10% away from the target value implying a poor fit.
				// e.g. don't generate a pet for 10 prestige.
				if (wantPrestige > (targetPrestige * 1.1f)) {
					return;
				}

				// e.g. don't generate a scroll for 2000 prestige.
				if (wantPrestige < (targetPrestige * 0.9f)) {
					return;
				}

				// determine how likely this want is to even occur
				float typeWeight = 0;
				// Cache is static and cleared after each roll, so weights are only reused within
				// one roll.
				if (!CharacterWantsFacet.wantWeights.TryGetValue(type, out typeWeight)) {
					typeWeight = type.WeighWant(this, CharacterWantsFacet.wantWeights);
					CharacterWantsFacet.wantWeights[type] = typeWeight;
				}

				float wantScale = 1;
				if (prestigeMax != prestigeMin) {
					// in the ranges of 0=prestigeMin, 1=prestigeMax.
					float scale = 0.1f + (0.9f * (wantPrestige - prestigeMin) / (prestigeMax - prestigeMin));
					// falls towards 0 at prestige max
					wantScale = UnityEngine.Mathf.Pow(1f - scale, 2);
				}

				float wantWeight = targetPrestige * typeWeight * wantScale;

				if (wantWeight > 0) {
					// reservoir sampling
					totalWantWeight += wantWeight;
					// Keeps each candidate with probability weight/total so far, giving a
					// weight-proportional pick in one pass.
					if (UnityEngine.Random.value * totalWantWeight <= wantWeight) {
						newWantType = type;
						newWantPrestige = wantPrestige;
					}
				}
			});

			// clear out weights by the time we're done for the next want.
			CharacterWantsFacet.wantWeights.Clear();

			if (newWantType != null) {
				// The instance's constructor registers itself with this facet through AddWant.
				CharacterWant want = (CharacterWant)Activator.CreateInstance(newWantType.instanceType, newWantType, this, newWantPrestige);
				if (newWantType is EquipmentWantType) {
					want.prestige = newWantPrestige;
					// the actual item is not selected until evaluate time.
				} else if (newWantType is StackWantType) {
					want.prestige = newWantPrestige;
				}
			}
		}
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		
		// dead characters cannot want.
		bool enabled = true;
		if (this.character.dead) {
			enabled = false;
		} else if (!Manager<FactionManager>.Instance.IsPlayerFaction(this.character.faction)) {
			enabled = false;
		} else if (this.character.pawn.title.type == PawnTitleType.Prisoner) {
			enabled = false;
		}
		
		if (!enabled) {
			// Backwards because Destroy removes entries; zeroing nextWantRoll makes StartWants
			// re-randomize when enabled again.
			for (int i = this.wants.Count-1; i >= 0; --i) {
				this.wants[i].Destroy();
			}
			this.nextWantRoll = TimeStamp.Zero;
			return;
		}
		
		if (this.nextWantRoll.IsZero()) {
			this.StartWants();
		}

		// Recomputed from scratch every tick from the surviving wants.
		this.outstanding = null;
		this.wantsPrestige = 0;
		
		// only allocate belongings to wants if under player control
		if (Manager<FactionManager>.Instance.IsPlayerFaction(this.character.faction)) {
			// Cheapest wants claim belongings first, so a bigger want cannot take an item a
			// smaller one needs.
			this.wants.Sort((CharacterWant want1, CharacterWant want2) => {
				return want1.prestige.CompareTo(want2.prestige);
			});

			for (int i = 0; i < this.wants.Count; ++i) {
				this.wants[i].ClearBelongings();
			}

			// Index advances only when the want survives, since Expire removes it from the list.
			for (int i = 0; i < this.wants.Count;) {
				CharacterWant want = this.wants[i];
	
				if (!want.type.permanent && Manager<TimeManager>.Instance.seconds > want.expires) {
					want.Expire();
				} else {
					want.Tick(dt);
					if (this.outstanding == null && !want.type.permanent && want.state != CharacterWantState.Satisfied) {
						// the player can only know about one.
						this.outstanding = want;
					}
	
					this.wantsPrestige += want.prestige;
					++i;
				}
			}
		}
		
		if (Manager<TimeManager>.Instance.seconds > this.nextWantRoll) {
			if (Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Wants")) {
				if (this.outstanding == null) {
					int nobles = 0;
					int wants = 0;
					foreach (Pawn pawn in Manager<KingdomManager>.Instance.playerKingdom.members) {
						if ((int)pawn.title.type >= (int)PawnTitleType.Noble) {
							++nobles;
							if (pawn.character.wants != null) {
								foreach (CharacterWant want in pawn.character.wants.wants) {
									if (!want.type.permanent && want.state != CharacterWantState.Satisfied) {
										++wants;
									}
								}
							}
						}
					}
					// Caps unmet wants kingdom-wide at a third of the nobles, at least one; e.g. 7
					// nobles allow 2.
					if (wants < UnityEngine.Mathf.Max(UnityEngine.Mathf.FloorToInt(nobles/3), 1)) {
						if (UnityEngine.Random.value <= 0.25f) {
							this.GenerateWant();
						}
					}
				}
			}
			
			// check once every in game 1/2 to 1 1/2 days
			this.nextWantRoll = Manager<TimeManager>.Instance.seconds + (0.5f + UnityEngine.Random.value) * CharacterWantsFacet.WantInterval;
		}
	}

	public const float WantInterval = 24 * 60;
}

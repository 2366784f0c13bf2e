/*
 * Describes one research entry loaded as global data, which registers itself with ResearchManager
 * unless built for defaults. Tier walks the prerequisite chain, ComputeResearchCost derives cost
 * and skill requirement from it, and the two AvailableFor overloads test one pawn or a whole
 * kingdom.
 */
using UnityEngine;

public class ResearchEntry : OctDatGlobal {
  public string name { get; private set; }
  public string verb { get; private set; }
  public string skill { get; private set; }
  public string description { get; private set; }
  public int tierOffset { get; private set; }
  public int sort { get; private set; }
  public bool category { get; private set; }
  public bool free { get; private set; }
  public IResearchTooltipProvider tooltipProvider { get; private set; }

  public ResearchEntry prerequisite { get; private set; }
  public int research { get; private set; }
  public int priority { get; private set; } = 1;
  public int requiredSkill { get; private set; }

  public IItemFilter itemFilter { get; private set; }
  public int itemCount { get; private set; }

  /// <summary>
  /// Each prerequisite link adds one plus its own offset; an entry with offset 0 whose prerequisite
  /// has offset 0 and no prerequisite of its own is tier 1.
  /// </summary>
  public int Tier() {
    if (prerequisite != null) return tierOffset + prerequisite.Tier() + 1;
    return tierOffset;
  }

  /// <summary>
  /// An entry without a prerequisite is always available to a pawn; with one, the pawn needs the
  /// prerequisite unlocked and a max skill level of at least requiredSkill.
  /// </summary>
  public bool AvailableFor(Pawn pawn) {
    if (pawn.ResearchUnlocked(this)) {
      return true;
    }
    if (prerequisite != null) {
      if (!pawn.ResearchUnlocked(prerequisite)) {
        return false;
      }
      if (pawn.character.GetMaxModifiedAttributeLevel(skill, false) < requiredSkill) {
        return false;
      }
    }
    return true;
  }

  public bool AvailableFor(Kingdom kingdom) {
    if (kingdom == null) return false;
    if (kingdom.ResearchUnlocked(this)) {
      return true;
    }
    if (prerequisite != null) {
      foreach (Pawn pawn in kingdom.members) {
        if (pawn.title.type == PawnTitleType.Prisoner) continue;
        // The kingdom qualifies through any non-prisoner member assigned to the skill who has
        // unlocked the prerequisite and meets requiredSkill; unlike the pawn overload, an entry
        // without a prerequisite returns false unless already unlocked.
        if (pawn.character.IsAssignedTo(skill) && pawn.ResearchUnlocked(prerequisite) && pawn.character.GetMaxModifiedAttributeLevel(skill, false) >= requiredSkill) {
          return true;
        }
      }
    }
    return false;
  }

  public void ComputeResearchCost() {
    if (!free && research == 0) {
      // Runs only when the entry is not free and has no cost yet; tier 3 gives research 36 and
      // requiredSkill 1, while tiers 0 and 1 cost 0.
      research = Mathf.RoundToInt(18 * Mathf.Max(Tier() - 1, 0));
      requiredSkill = Tier() - 2;
    }
  }

  public ResearchEntry(OctDatGlobalInitializer initializer) : base(initializer) {
    if (!initializer.forDefaults) Manager<ResearchManager>.Instance.RegisterEntry(this);
  }
}

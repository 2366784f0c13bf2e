/*
 * Tracks a pawn's trading with a ruler as deal entries plus running sums of their value and price,
 * and turns the ratio of those sums into opinion reactions, dialogue and a tooltip. AddDeal,
 * CloseDeal and CloseDeals keep totalValue and totalPrice equal to the sums of FinalValue and
 * FinalPrice over the listed entries, by subtracting an entry's figures before changing or
 * removing it. No reactions are given while inProgress is set. CloseDeals drops unfinished
 * entries, clears that flag and reinforms subjects.
 */
using System.Collections.Generic;
using UnityEngine;

public class DealsInformation : Information {
  public PawnContext pawn { get; private set; }
  public PawnContext ruler { get; private set; }
  /// <summary>
  /// Through AddDeal each on has at most one in-progress entry, though finished entries for the
  /// same on may pile up.
  /// </summary>
  public List<DealEntry> dealEntries { get; private set; } = new List<DealEntry>();
  public float totalValue { get; private set; }
  public float totalPrice { get; private set; }
  public bool inProgress { get; private set; }

  /// <summary>
  /// Most intruiging DealsInformation, it is meant to be used by the TradingTravel plot.
  /// Therefore it just registers the travel and assumes they will later return to either buy or sell things
  /// at which point the deals will either increase (buying) or decrease (selling).
  /// </summary>
  /// <param name="pawn"></param>
  /// <param name="ruler"></param>
  public DealsInformation(PawnContext pawn, PawnContext ruler) {
    this.pawn = pawn;
    this.ruler = ruler;
    inProgress = true;
    InformSubjects();
  }

  #region Init

  /// <summary>
  /// Used only by the MyGame.WorldLoad class.
  /// </summary>
  public DealsInformation(OctSaveInitializer initializer) : base(initializer) {}

  #endregion

  protected override void VisitSubjects() {
    VisitContextSubject(pawn);
    VisitContextSubject(ruler);
    // Item types are visited, together with their related types, only when IsSubject holds; other
    // entries are visited only if they are subjects.
    foreach (DealEntry entry in dealEntries) {
      if (entry.on is IItemType) {
        IItemType facet = entry.on as IItemType;
        if (facet.IsSubject()) {
          VisitSubject(facet);
          facet.VisitRelatedTypes(VisitSubject);
        }
      } else if (entry.on is ISubject) {
        VisitSubject(entry.on as ISubject);
      }
    }
  }

  #region Modify

  /// <summary>
  /// A positive result means you bought things for cheaper than they cost, therefore you traded well.
  /// A neutral result means you bought or sold things for the value they are, therefore there was no difference.
  /// A negative result means you bought things for more than they cost, therefore you traded poorly.
  /// </summary>
  /// <returns></returns>
  public float Deals() {
    // E.g. value 100 bought for 80 gives 0.2, and bought for 130 gives -0.3; with no positive
    // total value the result is a neutral 0.
    if (totalValue > 0) {
      return 1f - totalPrice / totalValue;
    }
    return 0f;
  }

  /// <summary>
  /// When deal values go, buying things cheaply or expesively is noticed more.
  /// </summary>
  /// <param name="prestige"></param>
  /// <returns></returns>
  public float Impact(float prestige) {
    // Equals 2 * totalValue divided by the trader's prestige, clamped to [1/16, 1/2]: value 100 at
    // prestige 100 gives 0.5, and value 10 at prestige 400 gives 0.025, which is raised to 0.0625.
    return Mathf.Clamp(totalValue / (pawn.pawn.GetPrestige() / 0.5f), 1f/16f, 1/2f);
  }

  public void CloseDeals() {
    // Walks backwards so RemoveAt never shifts an unchecked entry; finished entries are kept and
    // stay in the totals.
    for (int i = dealEntries.Count - 1; i >= 0; i--) {
      DealEntry instance = dealEntries[i];
      if (instance.inProgress) {
        totalPrice -= instance.FinalPrice();
        totalValue -= instance.FinalValue();
        dealEntries.RemoveAt(i);
      }
    }
    inProgress = false;
    ReinformSubjects();
  }
  public void AddDeal(IDealOn on, int value, int price, bool inProgress = false, float progress = 1f) {
    bool found = false;
    for (int i = 0; i < dealEntries.Count; i++) {
      DealEntry entry = dealEntries[i];
      if (entry.on == on && entry.inProgress) {
        // Totals are untouched if nothing changed; otherwise the old final figures come out and
        // the new ones go in, so repeated updates never double count.
        if (value != entry.value || price != entry.price || inProgress != entry.inProgress || progress != entry.progress) {
          totalValue -= entry.FinalValue();
          totalPrice -= entry.FinalPrice();
          entry.value = value;
          entry.price = price;
          entry.inProgress = inProgress;
          entry.progress = progress;
          // Writes the entry back, which is required if DealEntry is a value type, since entry
          // would then be a copy.
          dealEntries[i] = entry;
          // reinform changes to items
          totalValue += entry.FinalValue();
          totalPrice += entry.FinalPrice();
        }
        found = true;
        break;
      }
    }
    if (!found) {
      DealEntry newEntry = new DealEntry(on, value, price, inProgress, progress);
      dealEntries.Add(newEntry);
      totalValue += newEntry.FinalValue();
      totalPrice += newEntry.FinalPrice();
    }
  }

  public void CloseDeal(IDealOn on) {
    // Removes only the last open entry for on; unlike CloseDeals it leaves inProgress set and does
    // not reinform.
    for (int i = dealEntries.Count - 1; i >= 0; i--) {
      DealEntry instance = dealEntries[i];
      if (instance.inProgress && instance.on == on) {
        totalPrice -= instance.FinalPrice();
        totalValue -= instance.FinalValue();
        dealEntries.RemoveAt(i);
        break;
      }
    }
  }
  #endregion

  public override InformationReaction GetInitialReaction(Pawn from, ISubject target) {
    if (!inProgress) {
      // Only the trader and its ruler react, toward the other side: Deals 0.2 times Impact 0.5
      // gives the trader 0.1 toward that ruler and 0.05 toward its kingdom, and gives the trader's
      // ruler 0.025 and 0.0125.
      if (from == pawn.pawn) {
        float value = Deals() * Impact(from.GetPrestige());
        if (target == ruler.ruler) {
          return new InformationReaction(value);
        } else if (target == ruler.kingdom) {
          return new InformationReaction(value * 0.5f);
        }
      } else if (from == pawn.ruler) {
        float value = Deals() * Impact(from.GetPrestige()) * 0.5f;
        if (target == ruler.ruler) {
          return new InformationReaction(value * 0.5f);
        } else if (target == ruler.kingdom) {
          return new InformationReaction(value * 0.25f);
        }
      }
    }
    return InformationReaction.None;
  }

  private Color DealColor(float deal) {
    // Below -0.5 gives color 0, down to -0.25 color 1, above 0.5 color 4, from 0.25 color 3, and
    // anything between gets the middle color 2.
    if (deal < -0.5f) {
      return ManagerBehavior.Instance.preferenceColors[0];
    }
    if (deal <= -0.25f) {
      return ManagerBehavior.Instance.preferenceColors[1];
    }
    if (deal <= 0f) {
      return ManagerBehavior.Instance.preferenceColors[2];
    }
    if (deal > 0.5f) {
      return ManagerBehavior.Instance.preferenceColors[4];
    }
    if (deal >= 0.25f) {
      return ManagerBehavior.Instance.preferenceColors[3];
    }
    return ManagerBehavior.Instance.preferenceColors[2];
  }

  #region UI

  public override string GetDetails(Pawn speaker, Pawn listener, OctScriptContext context = null) {
    // Same bands as DealColor, with Deals recomputed for each test.
    if (Deals() < -0.5f) {
      return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " gave " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " awful deals!";
    } else if (Deals() <= -0.25f) {
      return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " gave " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " bad deals.";
    } else if (Deals() > 0.5f) {
      return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " gave " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " great deals!";
    } else if (Deals() >= 0.25f) {
      return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " gave " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " good deals.";
    }
    return NameVariant(speaker, listener, ruler.ruler, "I", "You", "{subject}") + " gave " + NameVariant(speaker, listener, pawn.pawn, "me", "you", "{subject}") + " okay deals.";
  }

  public override bool UseCustomTooltip() {
    return true;
  }

  public override string GetTooltip(Pawn thinker, OctScriptContext context = null, Color? color = null) {
    string content = base.GetTooltip(thinker, context, color);
    // instance sorting
    float prestige = pawn.pawn.GetPrestige();
    // Sorts the stored list in place, best deal first at the trader's prestige.
    dealEntries.Sort((a, b) => b.Deal(prestige).CompareTo(a.Deal(prestige)));
    // instance listing
    foreach (DealEntry instance in dealEntries) {
      // Rounded percent of price over value: price 80 on value 100 shows -20%, and price 120 shows
      // +20%. The color uses 1 - price/value, so cheap buys color as good.
      float change = Mathf.RoundToInt((instance.price * 1f / instance.value - 1f) * 100f);
      string name = instance.on.GetName();
      BelongingFacet belonging = instance.on as BelongingFacet;
      if (belonging != null) {
        name = UIManager.ColorText(belonging.GetValue(false) + "p ", Color.yellow) + name;
        if (belonging.IsLodging()) {
          // lodging
          content += "\n" + name + " at ";
          content += UIManager.ColorText(instance.price + "c", ManagerBehavior.Instance.valueColor);
          content += UIManager.ColorText(" (" + change.ToString("+0;-#") + "%)", DealColor(1f - instance.price * 1f / instance.value));
          content += " for ";
          // Progress counts days from now, so 1.5 shows a day and a half.
          content += Manager<TimeManager>.Instance.TimeUntil(Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * instance.progress);
          continue;
        }
      }
      content += "\n" + name + " for ";
      content += UIManager.ColorText(instance.price + "c", ManagerBehavior.Instance.valueColor);
      content += UIManager.ColorText(" (" + change.ToString("+0;-#") + "%)", DealColor(1f - instance.price * 1f / instance.value));
    }
    return content;
  }

  #endregion

  public override float MemoryDurationMultiplier(Pawn to) {
    return 0.5f;
  }
}

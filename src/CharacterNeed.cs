/*
 * Tracks one need of a character as a stored value that jumps up to a target at once but decays
 * toward it slowly. The value is mapped to a satisfaction band, and the band becomes an opinion
 * modifier that the character holds toward a warden pawn. Tick drives all of this: it expires
 * timed reasons, finds the warden, rebuilds the modifier when the warden changes, updates value
 * and trend, and keeps a NeedInformation record in step to explain the modifier. Subclasses supply
 * the target through GetCurrentValue and may add delta reasons, which GetReasons formats. SetNeeds
 * must run before Tick, Destroy or GetReasons, since these read needs.character.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterNeed
{
    [OctSaveIgnoreField]
    double lastExpiredReasons = 0;
    public CharacterNeedType type { get; private set; }
    public float trend { get; private set; }
    /// <summary>
    /// float.MinValue is a sentinel meaning not yet set; the first Tick replaces it. Until then
    /// satisfaction reports Subceeded.
    /// </summary>
    public float value { get; private set; } = float.MinValue;
    public float opinion { get; private set; }
    public NeedInformation information { get; private set; }
    public List<NeedDeltaReason> deltaReasons { get; private set; }

    public void AddDeltaReason(NeedDeltaReason reason)
    {
        if (deltaReasons == null)
        {
            deltaReasons = new List<NeedDeltaReason>();
        }
        deltaReasons.Add(reason);
    }

    /// <summary>
    /// Bands are checked from low to high. A value equal to the subceeded or unmet threshold falls
    /// into that lower band, but a value equal to the exceeded threshold counts as Exceeded. With
    /// thresholds -0.5, 0 and 0.5, a value of 0 is Unmet and 0.5 is Exceeded.
    /// </summary>
    public CharacterNeedSatisfaction satisfaction
    {
        get
        {
            if (value <= type.subceededThreshold)
            {
                return CharacterNeedSatisfaction.Subceeded;
            }
            if (value <= type.unmetThreshold)
            {
                return CharacterNeedSatisfaction.Unmet;
            }
            if (value < type.exceededThreshold)
            {
                return CharacterNeedSatisfaction.Met;
            }
            return CharacterNeedSatisfaction.Exceeded;
        }
    }

    public NeedsCharacterFacet needs { get; private set; }
    /// <summary>
    /// Each call appends this need to the facet's list again, so it is meant to be called once per
    /// need.
    /// </summary>
    public virtual void SetNeeds(NeedsCharacterFacet needs)
    {
        this.needs = needs;
        needs.AddNeed(this);
    }

    public FeelingModifier modifier { get; private set; }
    /// <summary>
    /// Registered through AddOnDestroy, so the reference is dropped whenever the modifier is
    /// destroyed, wherever that happens, and Tick then creates a fresh one.
    /// </summary>
    void ClearModifier(FeelingModifier mod)
    {
        modifier = null;
    }

    public CharacterNeed(CharacterNeedType type)
    {
        this.type = type;
    }

    public CharacterNeed(OctSaveInitializer initializer) : base()
    {
    }

    ~CharacterNeed()
    {
    }

    public bool destroyed { get; private set; }
    /// <summary>
    /// Destroying the modifier triggers ClearModifier; the need then leaves the facet's list, which
    /// is why the facet's loops run backward.
    /// </summary>
    public virtual void Destroy()
    {
        if (modifier != null)
        {
            modifier.Destroy();
        }
        needs.RemoveNeed(this);
        destroyed = true;
    }

    /// <summary>
    /// False only for a need flagged notRuler on a character whose title is Ruler.
    /// </summary>
    public bool IsActive()
    {
        if (type.notRuler && needs.character.pawn.title.type == PawnTitleType.Ruler)
        {
            return false;
        }
        return true;
    }

    public virtual string GetTooltip(OctScriptContext context = null, Color? color = null)
    {
        if (information != null)
        {
            return information.GetTooltip(needs.character.pawn, context, color);
        }
        return null;
    }

    protected virtual float GetCurrentValue()
    {
        return 0;
    }

    /// <summary>
    /// Precedence: no warden for notRuler needs on a ruler. Next, when the need type makes the host
    /// the warden and the pawn stands in a place whose kingdom has a ruler, that ruler, with isHost
    /// true only if the pawn's own title kingdom differs. Otherwise the faction's kingdom ruler,
    /// then the faction party's leader, else null. isHost stays false outside the host case.
    /// </summary>
    protected Pawn GetWarden(out bool isHost)
    {
        isHost = false;
        
        if (type.notRuler && needs.character.pawn.title.type == PawnTitleType.Ruler)
        {
            return null;
        }
        
        if (type.hostIsWarden && needs.character.pawn.place != null && needs.character.pawn.place.kingdom != null && needs.character.pawn.place.kingdom.ruler != null)
        {
            if (needs.character.pawn.title.kingdom != needs.character.pawn.place.kingdom)
            {
                isHost = true;
            }
            return needs.character.pawn.place.kingdom.ruler;
        }
        if (needs.character.faction.kingdom != null)
        {
            return needs.character.faction.kingdom.ruler;
        }
        if (needs.character.faction.party != null)
        {
            return needs.character.faction.party.leader;
        }
        return null;
    }

    /// <summary>
    /// Removes reasons with a zero expiry, which are rates rebuilt each pass, and those whose
    /// expiry has passed in game seconds. Iterates backward so RemoveAt does not skip entries. A
    /// second call with the same realtime reading, such as base Tick after a subclass has just
    /// added reasons, leaves the list untouched.
    /// </summary>
    protected void ExpireReasons()
    {
        if (deltaReasons != null)
        {
            if (Manager<TimeManager>.Instance.realtimeSeconds > lastExpiredReasons)
            {
                lastExpiredReasons = Manager<TimeManager>.Instance.realtimeSeconds;
                for (int i = deltaReasons.Count - 1; i >= 0; --i)
                {
                    NeedDeltaReason reason = deltaReasons[i];
                    if (reason.expires.IsZero())
                    {
                        deltaReasons.RemoveAt(i);
                        continue;
                    }
                    if (Manager<TimeManager>.Instance.seconds > deltaReasons[i].expires)
                    {
                        deltaReasons.RemoveAt(i);
                    }
                }
            }
        }
    }

    public string GetReasons(OctScriptContext context = null)
    {
        string str = null;
        if (deltaReasons != null)
        {
            // Sorts by delta descending, with later expiry first on ties. The delta comparison is
            // doubled so it outweighs the expiry comparison when they disagree: for a.delta 5 and
            // b.delta 3 the result is -2 plus at most 1, so a comes first.
            deltaReasons.Sort((a, b) => (b.delta.CompareTo(a.delta) * 2) + b.expires.value.CompareTo(a.expires.value));
            foreach (NeedDeltaReason reason in deltaReasons)
            {
                int delta = Mathf.RoundToInt(reason.delta);
                if (delta != 0)
                {
                    string deltaText = null;
                    // A zero expiry marks an ongoing rate, shown per hour; otherwise the delta is
                    // a one-off amount.
                    if (reason.expires.IsZero())
                    {
                        deltaText = delta.ToString("+0;-0") + "/hr";
                    }
                    else
                    {
                        deltaText = delta.ToString("+0;-0");
                    }
                    // Colours by rounded delta: 25 or more uses index 4, 1 to 24 index 3, -1 to
                    // -24 index 1, and -25 or less index 0. Index 2 is only the starting value,
                    // because zero deltas are skipped.
                    Color color = ManagerBehavior.Instance.preferenceColors[2];
                    if (delta >= 25)
                    {
                        color = ManagerBehavior.Instance.preferenceColors[4];
                    }
                    else if (delta > 0)
                    {
                        color = ManagerBehavior.Instance.preferenceColors[3];
                    }
                    else if (delta <= -25)
                    {
                        color = ManagerBehavior.Instance.preferenceColors[0];
                    }
                    else if (delta < 0)
                    {
                        color = ManagerBehavior.Instance.preferenceColors[1];
                    }

                    string reasonStr = null;
                    if (reason.reason.info != null)
                    {
                        reasonStr = reason.reason.info.GetDetails(needs.character.pawn, null, context);
                    }
                    else
                    {
                        reasonStr = reason.reason.text;
                    }
                    // Drops a trailing period so the delta text can follow the reason on the same
                    // line; single-character strings are left as they are.
                    if (reasonStr.Length > 1)
	                {
		                if (reasonStr[reasonStr.Length-1] == '.')
	                    {
                            reasonStr = reasonStr.Substring(0, reasonStr.Length - 1);
		                }
	                }
                    // str starts null, and concatenation turns it into text; the method returns
                    // null when there are no nonzero reasons.
                    str += UIManager.ColorText(reasonStr + " " + deltaText, color) + "\n";
                }
            }
        }
        return str;
    }

    public virtual void Tick(float dt)
    {
        ExpireReasons();

        bool isHost;

        Pawn warden = GetWarden(out isHost);
        if (modifier != null)
        {
            Opinion wardenOpinion = modifier.feeling as Opinion;
            if (wardenOpinion != null)
            {
                // need warden changed
                if (wardenOpinion.subject != warden)
                {
                    // Destroying the modifier clears it through ClearModifier, so a new one aimed
                    // at the current warden is created further down in this Tick.
                    modifier.Destroy();
                    if (type.resetOnWardenChange)
                    {
                        value = 0;
                        this.opinion = 0;
                    }
                }
            }
        }

        float currentValue = GetCurrentValue();

        // Trend is the gap between the target and the stored value before this tick's update.
        trend = currentValue - value;
        // First tick: needs that reset on a warden change start from 0, and all other needs start
        // at the target.
        if (value == float.MinValue)
        {
            if (type.resetOnWardenChange)
            {
                value = 0;
            }
            else
            {
                value = currentValue;
            }
        }
        else if (value < currentValue)
        {
            // Rises are applied at once, while falls decay below.
            value = currentValue;
        }
        else if (value > currentValue)
        {
            // Decays by decreasePerHour per 60 units of dt and is clamped so it never passes the
            // target. With decreasePerHour 0.6 and dt 1 the value drops 0.01 per tick.
            value -= type.decreasePerHour * dt / 60f;
            if (value <= currentValue)
            {
                value = currentValue;
            }
        }

        float opinion = 0;
        switch (satisfaction)
        {
            case CharacterNeedSatisfaction.Subceeded:
                opinion = type.subceededOpinion;
                break;
            case CharacterNeedSatisfaction.Unmet:
                opinion = type.unmetOpinion;
                break;
            case CharacterNeedSatisfaction.Met:
                opinion = type.metOpinion;
                break;
            case CharacterNeedSatisfaction.Exceeded:
                opinion = type.exceededOpinion;
                break;
        }
        // give the host some grace
        if (isHost && opinion < 0)
        {
            // Halving applies only to negative opinions: an Unmet opinion of -10 becomes -5 toward
            // a host ruler.
            opinion *= 0.5f;
        }
        this.opinion = opinion;

        // With a new warden the old record is simply dropped. With a new satisfaction band the old
        // record is marked out of date and stored in the pawn's information before a new one is
        // found.
        if (information != null)
        {
            // warden changed
            if (information.warden.pawn != warden)
            {
                information.OutOfDate();
                information = null;
            }
            // satisfaction changed
            else if (information.satisfaction != satisfaction)
            {
                information.OutOfDate();
                needs.character.pawn.AddInformation(information);
                information = null;
            }
        }
        if (warden != null)
        {
            if (information == null)
            {
                // Reuses a short-term memory's record for the same pawn, need type, band and
                // warden instead of creating a duplicate; only the first match is taken.
                needs.character.pawn.VisitShortTermMemories(memory =>
                {
                    NeedInformation info = memory.reason.info as NeedInformation;
                    if (info != null)
                    {
                        if (info.pawn == needs.character.pawn && info.needType == type && info.satisfaction == satisfaction)
                        {
                            if (info.warden.pawn == warden && information == null)
                            {
                                information = info;
                                information.Reactivate();
                            }
                        }
                    }
                });
                if (information == null)
                {
                    information = new NeedInformation(needs.character.pawn, warden, type, satisfaction);
                }
            }
            
            // Opinions within 0.05 of zero destroy any existing modifier instead of keeping a
            // near-zero one, and ClearModifier then nulls it.
            if (Mathf.Abs(this.opinion) > 0.05f)
            {
                if (modifier == null)
                {
                    modifier = needs.character.pawn.AddOpinionModifierToSubject(warden);
                    modifier.AddOnDestroy(ClearModifier);
                }
                modifier.Update(this.opinion);
                modifier.SetReason(information);
            }
            else
            {
                if (modifier != null)
                {
                    modifier.Destroy();
                }
            }
        }
    }
}

/*
 * Tracks one pawn's feeling toward a subject as an unbounded raw score. Reads map that score
 * through RawToValue and clamp the result to -1..+1. A change that carries a reason becomes a
 * FeelingMemory handed to the pawn's short-term memory, while a change without a reason is added
 * straight to raw. Modifier deltas are added to raw by AddModifier and subtracted by
 * RemoveModifier. Subclasses refresh their Information through UpdateInformation after a change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Feeling
{
    public int id { get; private set; }
    public Pawn pawn { get; private set; }
    public ISubject subject { get; private set; }
    protected float raw { get; private set; }
    List<FeelingModifier> modifiers;
    /// <summary>
    /// Set only while AddMemory destroys older memories, so that RemoveModifier skips its
    /// destroy-on-empty check during the swap.
    /// </summary>
    bool replacingMemory;

    /// <summary>
    /// Computes raw / (1 + min(|raw|, 1)): raw 1 gives 0.5, raw 2 gives 1.0, and raw 3 gives 1.5,
    /// which GetValue then clamps to 1. Above |raw| 1 the value grows as raw / 2.
    /// </summary>
    public static float RawToValue(float raw)
    {
        const float capAt = 1.0f;
        const float cap = 1.0f;
        float capDelta = cap + Mathf.Min(Mathf.Abs(raw), capAt);

        return raw / capDelta;
    }

    /// <summary>
    /// Inverts RawToValue with value / (1 - min(|value|, 0.5)): value 1/3 gives raw 0.5, value 0.5
    /// gives raw 1, and value 1 gives raw 2.
    /// </summary>
    public static float ValueToRaw(float value)
    {
        const float capAt = 0.5f;
        const float cap = 1.0f;
        float capDelta = cap - Mathf.Min(Mathf.Abs(value), capAt);

        return value / capDelta;
    }
    public float GetValue(bool clamp = true)
    {
        if (!clamp)
        {
            return RawToValue(raw);
        }

        return Mathf.Clamp(RawToValue(raw), -1.0f, +1.0f);
    }

    public int interactions { get; private set; }
    public Information information { get; protected set; }

    public virtual void UpdateInformation() { }

    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public virtual bool DestroyOnEmpty { get { return true; } }

    public Feeling(Pawn pawn, ISubject subject, float raw, FeelingReason reason)
    {
        this.id = Manager<FeelingManager>.Instance.AssignId();
        this.pawn = pawn;
        this.subject = subject;
        this.interactions = 1;

        // A near-zero amount, or one with no reason, is stored directly. Anything else is recorded
        // as a memory and raw is not assigned here.
        float threshold = 0.01f;

        if (Mathf.Abs(raw) < threshold)
        {
            this.raw = raw;
            UpdateInformation();
        }
        else if (reason == FeelingReason.None)
        {
            this.raw = raw;
            UpdateInformation();
        }
        else
        {
            AddMemory(raw, reason);
        }
    }

    public Feeling(OctSaveInitializer initializer) { }

    /// <summary>
    /// The destroying flag turns repeat calls into no-ops, so Destroyed and any subclass cleanup
    /// run at most once.
    /// </summary>
    public void Destroy()
    {
        if (destroying)
        {
            return;
        }

        destroying = true;
        Destroyed();
    }

    public virtual void Destroyed()
    {
        destroyed = true;
    }

    public float AddMemory(float delta, FeelingReason reason)
    {
        // If we had an opinion about the same thing overwrite it
        if (reason.info is OpinionInformation opinionReason &&
            modifiers != null)
        {
            // While this is set, RemoveModifier will not destroy the feeling even if removing an
            // old memory leaves it with no modifiers.
            replacingMemory = true;
            // Walking from the end keeps the index valid if destroying a memory removes it from
            // the list.
            for (int i = modifiers.Count - 1; i >= 0; --i)
            {
                if (modifiers[i] is FeelingMemory memory &&
                    memory.reason.info is OpinionInformation existingReason &&
                    existingReason.pawn == opinionReason.pawn &&
                    existingReason.of == opinionReason.of)
                {
                    memory.Destroy();
                }
            }
        }

        replacingMemory = false;
        FeelingMemory feelingMemory = new FeelingMemory(this, delta, reason);
        pawn.AddShortTermMemory(feelingMemory);

        if (this is Opinion)
        {
            Manager<KingdomManager>.Instance.Log("Opinion", pawn.GetLogName() +
                ": opinion of " + subject.GetLogName() +
                " delta:" + delta +
                " new:" + raw +
                " reason:" + reason +
                " length:" + Manager<TimeManager>.Instance.TimeUntil(feelingMemory.expires));
        }

        return delta;
    }

    public bool HasMemory(FeelingReason reason)
    {
        if (modifiers != null)
        {
            foreach (FeelingModifier modifier in modifiers)
            {
                if (modifier is FeelingMemory memory &&
                    memory.reason == reason)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only the first matching memory is destroyed, and returning at once leaves the foreach before
    /// the list can change.
    /// </summary>
    void RemoveMemory(FeelingReason reason)
    {
        if (modifiers != null)
        {
            foreach (FeelingModifier modifier in modifiers)
            {
                if (modifier is FeelingMemory memory &&
                    memory.reason == reason)
                {
                    memory.Destroy();
                    return;
                }
            }
        }
    }

    public FeelingModifier GetModifier(int index)
    {
        if (modifiers != null &&
            index < modifiers.Count)
        {
            return modifiers[index];
        }

        return null;
    }

    public int GetModifierCount()
    {
        if (modifiers == null)
        {
            return 0;
        }

        return modifiers.Count;
    }

    public void AddModifier(FeelingModifier modifier, bool updateInformation = true)
    {
        if (modifiers == null)
        {
            modifiers = new List<FeelingModifier>();
        }

        modifiers.Add(modifier);
        raw += modifier.delta;

        if (updateInformation)
        {
            UpdateInformation();
        }
    }


    /// <summary>
    /// The feeling is destroyed only when all of these hold: DestroyOnEmpty, canDestroy, no memory
    /// swap in progress, no modifiers left, and |raw| under 0.01. Example: removing a last modifier
    /// of +0.3 from raw 0.3 leaves raw at 0, so the feeling is destroyed and its information is not
    /// refreshed.
    /// </summary>
    public void RemoveModifier(FeelingModifier modifier, bool updateInformation = true, bool canDestroy = true, bool log = false)
    {
        raw -= modifier.delta;
        modifiers.Remove(modifier);

        if (log &&
            this is Opinion opinion)
        {
            Manager<KingdomManager>.Instance.Log("Opinion", pawn.GetLogName() +
                ": opinion of " + subject.GetLogName() +
                " delta:" + -modifier.delta +
                " new:" + raw +
                " expired:" + modifier.reason);
        }

        if (DestroyOnEmpty)
        {
            if (canDestroy && !replacingMemory)
            {
                if (modifiers.Count == 0 &&
                    Mathf.Abs(raw) < 0.01f)
                {
                    Destroy();
                }
            }
        }

        if (!destroyed)
        {
            if (updateInformation)
            {
                UpdateInformation();
            }
        }
    }

    public void VisitModifiers(FeelingModifierVisitor visitor)
    {
        if (modifiers != null)
        {
            foreach (FeelingModifier modifier in modifiers)
            {
                visitor(modifier);
            }
        }
    }

    public void SortModifiers()
    {
        if (modifiers != null)
        {
            // Sorts by delta, largest first, and breaks ties by the higher id. Doubling the delta
            // comparison lets it outweigh the id comparison: deltas 0.5 vs 0.2 with ids 1 vs 7
            // give -2 + 1 = -1, so the 0.5 modifier comes first.
            modifiers.Sort(delegate (FeelingModifier item1, FeelingModifier item2) { return item2.delta.CompareTo(item1.delta) * 2 + item2.id.CompareTo(item1.id); });
        }
    }

    /// <summary>
    /// A change smaller than 0.01 is dropped and 0 is returned. Otherwise a reasoned change goes
    /// through AddMemory, which returns the delta unchanged.
    /// </summary>
    public virtual float DeltaValue(float delta, FeelingReason reason)
    {
        float threshold = 0.01f;

        if (Mathf.Abs(delta) < threshold)
        {
            return 0;
        }

        if (reason != FeelingReason.None)
        {
            delta = AddMemory(delta, reason);
        }
        else
        {
            raw += delta;
            UpdateInformation();
        }

        return delta;
    }
}

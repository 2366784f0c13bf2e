/*
 * A feeling modifier whose expiry depends on its size and is rolled again on every Update; the
 * base constructor has already set delta and reason before ResetExpiration runs. When destroyed,
 * it leaves the pawn's short-term memories.
 */
using UnityEngine;

public class FeelingMemory : FeelingModifier
{
    public FeelingMemory(Feeling feeling, float delta, FeelingReason reason) : base(feeling, delta, reason)
    {
        ResetExpiration();
    }


    public FeelingMemory(OctSaveInitializer initializer) : base(initializer)
    {
    }


    public override void Update(float delta)
    {
        base.Update(delta);
        ResetExpiration();
    }


    /// <summary>
    /// Duration is min(a^1.5, a) × 25 × a random factor, where a is the absolute delta times the
    /// reason's memory multiplier, and the expiry is now plus duration × 2880. For a = 0.25 and a
    /// factor of 1, 0.125 × 25 = 3.125, which puts the expiry 9000 ahead; from a = 1 upward the
    /// linear term is the smaller.
    /// </summary>
    public void ResetExpiration()
    {
        float adelta = Mathf.Abs(delta);
        if (reason.info != null)
            adelta *= reason.info.MemoryDurationMultiplier(feeling.pawn);
        float dur = Mathf.Min(Mathf.Pow(adelta, 1.5f), adelta) * 25.0f * OctoberMath.DistributedRandom(0.75f, 1.25f, 2.0f);
        SetExpires(Manager<TimeManager>.Instance.seconds + dur * 24 * 60 * 2.0f);
    }


    protected override void Destroyed()
    {
        feeling.pawn.RemoveShortTermMemory(this);
        base.Destroyed();
    }
}

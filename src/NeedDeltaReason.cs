/*
 * Pairs a feeling reason with a need change and an optional expiry time.
 */
using UnityEngine;

public struct NeedDeltaReason
{
    public FeelingReason reason;
    public float delta;
    public TimeStamp expires;
    
    public NeedDeltaReason(FeelingReason reason, float delta, float length = 0.0f)
    {
        this.reason = reason;
        this.delta = delta;
        // A length of zero or less leaves expires at TimeStamp.Zero rather than a time.
        if (length > 0.0f)
        {
            expires = Manager<TimeManager>.Instance.seconds + length;
        } else
        {
            expires = TimeStamp.Zero;
        }
    }

    /// <summary>
    /// Built with length 0, so creating it never reads TimeManager.
    /// </summary>
    public static NeedDeltaReason None = new NeedDeltaReason(FeelingReason.None, 0.0f, 0.0f);
}

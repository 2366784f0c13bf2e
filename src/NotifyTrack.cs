using System.Collections.Generic;
using UnityEngine;

/**
 * Notify tracks are collections of notifies with a set length.
 * If a notify track has zero length, it is considered unused.
 */
public class NotifyTrack
{
    public float length { get; private set; }
    public void SetLength(float length) { this.length = length; }
    public bool loop { get; protected set; }
    List<Notify> notifies = new List<Notify>();

    public NotifyTrack() { }
    public NotifyTrack(float length, bool loop)
    {
        this.length = length;
        this.loop = loop;
    }

    /// <summary>
    /// Keeps notifies sorted by time, and a notify with an equal time goes after the existing ones,
    /// so Evaluate can stop at the first one past its range.
    /// </summary>
    public void AddNotify(Notify notify)
    {
        for (int i = 0; i < notifies.Count; ++i)
        {
            if (notifies[i].time > notify.time)
            {
                notifies.Insert(i, notify);
                return;
            }
        }
        notifies.Add(notify);
    }

    public void RemoveNotify(Notify notify)
    {
        notifies.Remove(notify);
    }


    /**
     * Evaluates a track's notifies in the range [from, from+delta], clamped to the track length.
     * If the notify track loops and the range passes the end of the track, evaluation wraps
     * around to the beginning of the track and continues from there, potentially evaluating
     * notifies multiple times in the case that trackLength < delta. Returns the new position.
     */
    public float Evaluate(Actor actor, float from, float delta)
    {
        // A track with zero length triggers nothing and returns from unchanged.
        if (length > 0)
        {
            while (delta > 0)
            {
                // With length 2, from 1.5 and delta 1, the first pass covers 1.5 to 2 and leaves
                // 0.5; a looping track then covers 0 to 0.5.
                float to = Mathf.Min(from+delta, length);

                delta -= to - from;

                for (int i = 0; i < notifies.Count; ++i)
                {
                    // Both ends are inclusive, so a notify exactly at a boundary can fire in two
                    // consecutive calls.
                    if (notifies[i].time >= from)
                    {
                        if (notifies[i].time > to) { break; }

                        notifies[i].Trigger(actor);
                    }
                }
                // A track that does not loop stops at its end, and the leftover delta is dropped.
                if (loop && to >= length)
                {
                    from = 0f;
                }
                else
                {
                    from = to;
                    break;
                }
            }
        }

        return from;
    }
}

/*
 * Holds one fire's state as a value: its anchor, an optional actor it rides on, its volume capped
 * at 0.75, its last simulation time, and a hop from fromPos to toPos driven by t.
 */
using UnityEngine;

public struct Fire
{
    public FireAnchor anchor;
    public FireActor actor;
    public float volume;
    public TimeStamp lastSim;
    public byte update;

    public Vector3 fromPos;
    public Vector3 toPos;
    public float t;

    /// <summary>
    /// Until t reaches 1 the fire follows an arc whose peak height is half the hop length, so a hop
    /// from (0,0,0) to (4,0,0) at t 0.5 gives (2,2,0). With an actor, both ends are offsets from
    /// actor.pos.
    /// </summary>
    public Vector3 pos
    {
        get
        {
            if (actor == null)
            {
                if (t >= 1.0f)
                {
                    return toPos;
                }

                float sin_t = Mathf.Clamp(t, 0.0f, 1.0f);
                float dist = (toPos - fromPos).magnitude;

                return Vector3.Lerp(fromPos, toPos, sin_t) + Vector3.up * (dist * 0.5f) * Mathf.Sin(sin_t * Mathf.PI);
            }

            if (t >= 1.0f)
            {
                return actor.pos + toPos;
            }

            float sin_t_2 = Mathf.Clamp(t, 0.0f, 1.0f);
            float dist_2 = (toPos - fromPos).magnitude;

            return actor.pos + Vector3.Lerp(fromPos, toPos, sin_t_2) + Vector3.up * (dist_2 * 0.5f) * Mathf.Sin(sin_t_2 * Mathf.PI);
        }
    }

    public Fire(FireAnchor anchor, Vector3 pos, float volume)
    {
        this.actor = null;
        this.anchor = anchor;
        this.volume = Mathf.Min(volume, 0.75f);
        this.lastSim = Manager<TimeManager>.Instance.seconds;
        this.update = 0;
        this.fromPos = pos;
        this.toPos = pos;
        this.t = 1.0f;
    }

    public static Fire Invalid = new Fire(FireAnchor.None, Vector3.zero, 0);
}

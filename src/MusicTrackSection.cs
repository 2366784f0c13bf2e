/*
 * A section of a track: parts to choose from, a repeat range from min to max, and the sections
 * that may follow. MusicManager plays a random number of parts in that range, one weighted
 * PickPart each time, and then calls PickNext; a null result lets the track run out.
 */
using System.Collections.Generic;
using UnityEngine;

public class MusicTrackSection : OctDatGlobal
{
    public int min = 1;
    public int max = 1;

    public List<MusicTrackPart> parts = new List<MusicTrackPart>();
    public List<MusicTrackSection> nexts = new List<MusicTrackSection>();
    public float weight = 1.0f;
    public List<OctScriptCondition> conditions;

    public float Score(OctScriptContext context)
    {
        if (conditions != null)
        {
            float score = weight;
            foreach (OctScriptCondition condition in conditions)
            {
                score *= condition.Score(context);
                if (score <= 0.0f) return 0.0f;
            }
            return score;
        }
        return weight;
    }

    public MusicTrackPart PickPart(OctScriptContext context)
    {
        // Single-pass weighted pick: each part with a positive score replaces the choice with
        // probability score / running total, so each wins in proportion to its score. Null entries
        // are skipped, and the result is null if no part scores above zero.
        MusicTrackPart bestTrack = null;
        float previousScore = 0.0f;
        foreach (MusicTrackPart part in parts)
        {
            if (part == null) continue;
            float score = part.Score(context);
            if (score <= 0.0f) continue;
            previousScore += score;
            if (Random.value * previousScore <= score)
            {
                bestTrack = part;
            }
        }
        return bestTrack;
    }

    public MusicTrackSection PickNext(OctScriptContext context)
    {
        // Same weighted pick over the following sections; MusicManager treats null as the end of
        // the track's section chain.
        MusicTrackSection bestSection = null;
        float previousScore = 0.0f;
        foreach (MusicTrackSection section in nexts)
        {
            if (section == null) continue;
            float score = section.Score(context);
            if (score <= 0.0f) continue;
            previousScore += score;
            if (Random.value * previousScore <= score)
            {
                bestSection = section;
            }
        }
        return bestSection;
    }

    public MusicTrackSection(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}

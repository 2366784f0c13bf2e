/*
 * One audio file within a section: its path under streaming assets, its length in bars, a pickup
 * in bars, and a weight scaled by conditions for MusicTrackSection.PickPart.
 */
using System.Collections.Generic;
using UnityEngine;

public class MusicTrackPart : OctDatGlobal
{
    public string path;
    public float weight = 1.0f;
    public float bars = 4.0f;
    public float pickup;
    public List<OctScriptCondition> conditions;

    public float Score(OctScriptContext context)
    {
        if (conditions != null)
        {
            // Weight times each condition score; returns 0 as soon as the product is not positive,
            // and returns plain weight when there is no list.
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

    public MusicTrackPart(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}

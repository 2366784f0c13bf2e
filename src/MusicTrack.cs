/*
 * Describes one music track: tempo, bars, a weight, the intro section where playback begins, and
 * condition lists that MusicManager scores to start or keep the track. Each instance not built for
 * defaults registers itself with MusicManager.
 */
using System.Collections.Generic;
using UnityEngine;

public class MusicTrack : OctDatGlobal
{
    public float bpm = 120.0f;
    public float beatsPerBar = 4.0f;
    public float weight = 1.0f;
    public MusicTrackSection intro;
    public List<OctScriptCondition> playConditions;
    public List<OctScriptCondition> continueConditions;

    /// <summary>
    /// Weight times every condition score, returning 0 at the first product of zero or less; with
    /// no list the result is just weight.
    /// </summary>
    public float ScorePlay(OctScriptContext context)
    {
        if (playConditions != null)
        {
            float score = weight;
            foreach (OctScriptCondition condition in playConditions)
            {
                score *= condition.Score(context);
                if (score <= 0.0f) return 0.0f;
            }
            return score;
        }
        return weight;
    }

    public float ScoreContinue(OctScriptContext context)
    {
        if (continueConditions != null)
        {
            // Starts from 1 rather than weight, so weight affects choosing a track but not keeping
            // it.
            float score = 1.0f;
            foreach (OctScriptCondition condition in continueConditions)
            {
                score *= condition.Score(context);
                if (score <= 0.0f) return 0.0f;
            }
            return score;
        }
        return 1.0f;
    }

    public MusicTrack(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<MusicManager>.Instance.AddTrack(this);
        }
    }
}

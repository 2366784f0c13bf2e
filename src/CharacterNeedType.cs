/*
 * Holds tuning values for one kind of character need: opinions for the exceeded, met, unmet and
 * subceeded states, thresholds between those states, an hourly decrease and several boolean flags.
 * As an ISubject it reports its name as both its log name and its display name.
 */
using UnityEngine;

public class CharacterNeedType : OctDatGlobal, ISubject
{
    public string name;
    public System.Type needType;
    public GrammarNode details;
    public bool hostIsWarden;
    public bool partyLeaderWarden = true;
    public bool notRuler;
    public bool resetOnWardenChange;
    public bool magicians = true;
    public float exceededOpinion; // 1.0f == Most positive
    public float metOpinion; // 1.0f == Most positive
    public float unmetOpinion; // 1.0f == Most positive
    public float subceededOpinion; // 1.0f == Most positive
    public float exceededThreshold;
    public float subceededThreshold;
    public float unmetThreshold;
    public float decreasePerHour;

    public CharacterNeedType(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    /// <summary>
    /// Ignores opinionDot and returns 0.75 for every need type.
    /// </summary>
    public float GetImportance(float opinionDot = 0.0f)
    {
        return 0.75f;
    }

    public string GetLogName()
    {
        return name;
    }

    public string GetName()
    {
        return name;
    }
}

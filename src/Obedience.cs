/*
 * Tracks how obedient a pawn is toward a subject as a Feeling that stays alive even after its
 * modifiers run out. Construction and each accepted change are written to the Obedience log, with
 * the reason when one is given. Reads sort the clamped value into five Strength bands, and ToValue
 * gives one representative value per band.
 */
using UnityEngine;

public class Obedience : Feeling
{
    public enum Strength
    {
        Insubordinate,
        Disobedient,
        Deferent,
        Obedient,
        Submissive
    }

    public override bool DestroyOnEmpty { get { return false; } }

    /// <summary>
    /// Starting amounts under 0.01 are still stored by the base constructor but are not logged.
    /// </summary>
    public Obedience(Pawn pawn, ISubject subject, float raw, Information reason = null) : base(pawn, subject, raw, (FeelingReason)reason)
    {
        if (Mathf.Abs(raw) >= 0.01f)
        {
            if (reason != null)
            {
                Manager<KingdomManager>.Instance.Log("Obedience", pawn.GetLogName() +
                    ": obedience towards " + subject.GetLogName() +
                    " raw:" + raw +
                    " reason:" + reason.GetDetails(pawn, null, null));
            }
            else
            {
                Manager<KingdomManager>.Instance.Log("Obedience", pawn.GetLogName() +
                    ": obedience towards " + subject.GetLogName() +
                    " raw:" + raw);
            }
        }
    }

    public Obedience(OctSaveInitializer initializer) : base(initializer) { }

    public override float DeltaValue(float delta, FeelingReason reason)
    {
        // The base call returns 0 for changes under 0.01, so the check below logs only changes
        // that were applied. The raw in the message is read after the base call.
        delta = base.DeltaValue(delta, reason);

        float threshold = 0.01f;
        if (Mathf.Abs(delta) >= threshold)
        {
            if (reason != FeelingReason.None)
            {
                Manager<KingdomManager>.Instance.Log("Obedience", pawn.GetLogName() +
                    ": obedience towards " + subject.GetLogName() +
                    " delta:" + delta +
                    " raw:" + raw +
                    " reason:" + reason);
            }
            else
            {
                Manager<KingdomManager>.Instance.Log("Obedience", pawn.GetLogName() +
                    ": obedience towards " + subject.GetLogName() +
                    " delta:" + delta +
                    " raw:" + raw);
            }
        }

        return delta;
    }

    /// <summary>
    /// The bands use strict comparisons: above 0.75 is Submissive, above 0.25 up to 0.75 is
    /// Obedient, below -0.75 is Insubordinate, and below -0.25 down to -0.75 is Disobedient.
    /// Everything from -0.25 to 0.25 inclusive is Deferent, so exactly 0.25 reads as Deferent and
    /// exactly 0.75 as Obedient.
    /// </summary>
    public static Strength ToStrength(float obedience)
    {
        if (obedience > +(0.5f + 0.25f))
        {
            return Strength.Submissive;
        }
        else if (obedience > +(0.25f))
        {
            return Strength.Obedient;
        }
        else if (obedience < -(0.5f + 0.25f))
        {
            return Strength.Insubordinate;
        }
        else if (obedience < -(0.25f))
        {
            return Strength.Disobedient;
        }
        else
        {
            return Strength.Deferent;
        }
    }

    /// <summary>
    /// Each value lies inside its own band, so ToStrength(ToValue(s)) gives s back for all five.
    /// These are values, not raw amounts: ValueToRaw turns 0.4375 into 0.4375 / 0.5625, about
    /// 0.778, and turns 1.0 into 2.
    /// </summary>
    public static float ToValue(Strength strength)
    {
        switch (strength)
        {
            case Strength.Submissive:
                {
                    return +1.0f;
                }
            case Strength.Obedient:
                {
                    return +0.4375f;
                }
            case Strength.Disobedient:
                {
                    return -0.4375f;
                }
            case Strength.Insubordinate:
                {
                    return -1.0f;
                }
            case Strength.Deferent:
                {
                    return 0;
                }
        }

        // Any value outside the enum reads as Deferent's 0.
        return 0;
    }

    /// <summary>
    /// Uses the clamped value, so raw past ±2 still reads as Submissive or Insubordinate.
    /// </summary>
    public Strength GetStrength()
    {
        return ToStrength(GetValue());
    }

    public void ThinkObedience()
    {
        string message = pawn.GetLogName() + ": <I am";

        switch (GetStrength())
        {
            case Strength.Submissive:
                {
                    message += " submissive";
                    break;
                }
            case Strength.Obedient:
                {
                    message += " obedient";
                    break;
                }
            case Strength.Disobedient:
                {
                    message += " disobedient";
                    break;
                }
            case Strength.Insubordinate:
                {
                    message += " insubordinate";
                    break;
                }
            case Strength.Deferent:
                {
                    message += " deferent";
                    break;
                }
        }

        message += " towards " + subject.GetLogName() + ">";

        // Written to the Thoughts log as a first-person line inside angle brackets.
        Manager<KingdomManager>.Instance.Log("Thoughts", message);
    }

    public override string ToString()
    {
        string str = "";

        switch (GetStrength())
        {
            case Strength.Submissive:
                {
                    str += "Submissive";
                    break;
                }
            case Strength.Obedient:
                {
                    str += "Obedient";
                    break;
                }
            case Strength.Disobedient:
                {
                    str += "Disobedient";
                    break;
                }
            case Strength.Insubordinate:
                {
                    str += "Insubordinate";
                    break;
                }
            case Strength.Deferent:
                {
                    str += "Deferent";
                    break;
                }
        }

        // Names the subject with GetName rather than the log name used in the log messages.
        str += " to " + subject.GetName();

        return str;
    }
}

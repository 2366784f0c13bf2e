/*
 * Tracks how much a pawn likes a subject, keeping the pawn's subjectOpinions map and an
 * OpinionInformation in step with it. The constructor enters the opinion under its subject, and
 * Destroyed takes it out again and marks the current information out of date. UpdateInformation
 * replaces the information only when the value crosses into another Strength band. Reasoned
 * changes are logged by the base AddMemory, so this class logs only reasonless ones.
 */
using System.Collections.Generic;
using UnityEngine;

public class Opinion : Feeling
{
    public enum Strength
    {
        Hates,
        Dislikes,
        NoOpinion,
        Likes,
        Loves
    }

    /// <summary>
    /// When the base constructor stored raw directly, it has already called this class's
    /// UpdateInformation through virtual dispatch, before the line below enters the opinion in
    /// subjectOpinions.
    /// </summary>
    public Opinion(Pawn pawn, ISubject subject, float raw, FeelingReason reason) : base(pawn, subject, raw, reason)
    {
        pawn.subjectOpinions[subject] = this;

        if (Mathf.Abs(raw) >= 0.01f)
        {
            if (reason == FeelingReason.None)
            {
                Manager<KingdomManager>.Instance.Log("Opinion", pawn.GetLogName() +
                    ": opinion of " + subject.GetLogName() +
                    " raw:" + this.raw);
            }
        }
    }

    public Opinion(OctSaveInitializer initializer) : base(initializer) { }

    public override void Destroyed()
    {
        pawn.subjectOpinions.Remove(subject);

        if (information is OpinionInformation opinionInfo)
        {
            opinionInfo.OutOfDate();
        }

        base.Destroyed();
    }

    public override void UpdateInformation()
    {
        Strength str = ToStrength(GetValue());

        if (information is OpinionInformation opinionInfo)
        {
            // The same band means the current information still holds. Example: a value moving
            // from 0.3 to 0.5 stays Likes and keeps its object, while a move from 0.3 to 0.8 marks
            // the Likes information out of date and creates a Loves one.
            if (str == opinionInfo.strength)
            {
                return;
            }

            opinionInfo.OutOfDate();
        }

        information = new OpinionInformation(pawn, subject, str);
    }

    public override float DeltaValue(float delta, FeelingReason reason)
    {
        delta = base.DeltaValue(delta, reason);

        float threshold = 0.01f;
        if (Mathf.Abs(delta) >= threshold)
        {
            // Reasoned changes are skipped here because AddMemory, reached through the base call,
            // already logs them for opinions.
            if (reason == FeelingReason.None)
            {
                Manager<KingdomManager>.Instance.Log("Opinion", pawn.GetLogName() +
                    ": opinion of " + subject.GetLogName() +
                    " delta:" + delta +
                    " raw:" + raw);
            }
        }

        return delta;
    }

    /// <summary>
    /// Band edges are inclusive: exactly 0.75 is Loves, 0.25 is Likes, -0.75 is Hates and -0.25 is
    /// Dislikes, unlike Obedience, whose edges fall into the weaker band.
    /// </summary>
    public static Strength ToStrength(float opinion)
    {
        if (opinion >= +(1.0f * 0.75f))
        {
            return Strength.Loves;
        }
        else if (opinion >= +(1.0f * 0.25f))
        {
            return Strength.Likes;
        }
        else if (opinion <= -(1.0f * 0.75f))
        {
            return Strength.Hates;
        }
        else if (opinion <= -(1.0f * 0.25f))
        {
            return Strength.Dislikes;
        }
        else
        {
            return Strength.NoOpinion;
        }
    }

    /// <summary>
    /// Each value sits inside its band, so ToStrength(ToValue(s)) returns s for all five; a value
    /// outside the enum gives 0.
    /// </summary>
    public static float ToValue(Strength strength)
    {
        switch (strength)
        {
            case Strength.Loves:
                {
                    return +1.0f;
                }
            case Strength.Likes:
                {
                    return +0.5f;
                }
            case Strength.Dislikes:
                {
                    return -0.5f;
                }
            case Strength.Hates:
                {
                    return -1.0f;
                }
            case Strength.NoOpinion:
                {
                    return 0;
                }
        }

        return 0;
    }

    /// <summary>
    /// Gives display text per band; NoOpinion and any value outside the enum both read "Doesn't
    /// mind".
    /// </summary>
    public static string ToString(Strength strength)
    {
        switch (strength)
        {
            case Strength.Loves:
                {
                    return "Loves";
                }
            case Strength.Likes:
                {
                    return "Likes";
                }
            case Strength.Dislikes:
                {
                    return "Dislikes";
                }
            case Strength.Hates:
                {
                    return "Hates";
                }
            case Strength.NoOpinion:
                {
                    return "Doesn't mind";
                }
        }

        return "Doesn't mind";
    }

    /// <summary>
    /// Uses the clamped value, so raw at or past 1.5 (value 0.75) reads as Loves, and raw at or
    /// below -1.5 reads as Hates.
    /// </summary>
    public Strength GetStrength()
    {
        return ToStrength(GetValue());
    }

    public void ThinkOpinion()
    {
        string message = pawn.GetLogName() + ": <I";

        switch (GetStrength())
        {
            case Strength.Loves:
                {
                    message += " love";
                    break;
                }
            case Strength.Likes:
                {
                    message += " like";
                    break;
                }
            case Strength.Dislikes:
                {
                    message += " dislike";
                    break;
                }
            case Strength.Hates:
                {
                    message += " hate";
                    break;
                }
            case Strength.NoOpinion:
                {
                    message += " don't mind";
                    break;
                }
        }

        // A pawn's opinion of itself is phrased as "myself" instead of using its own log name.
        if (subject == pawn)
        {
            message += " myself>";
        }
        else
        {
            message += " " + subject.GetLogName() + ">";
        }

        Manager<KingdomManager>.Instance.Log("Thoughts", message);
    }

    public override string ToString()
    {
        string str = "";

        switch (GetStrength())
        {
            case Strength.Loves:
                {
                    str += "Loves";
                    break;
                }
            case Strength.Likes:
                {
                    str += "Likes";
                    break;
                }
            case Strength.Dislikes:
                {
                    str += "Dislikes";
                    break;
                }
            case Strength.Hates:
                {
                    str += "Hates";
                    break;
                }
            case Strength.NoOpinion:
                {
                    str += "Doesn't mind";
                    break;
                }
        }

        if (subject == pawn)
        {
            str += " themself";
        }
        else if (subject is IPluralTextSubstitution substitution)
        {
            str += " " + substitution.ToPluralString();
        }
        else
        {
            str += " " + subject.ToString();
        }

        return str;
    }
}

/*
 * A signed delta that a reason adds to a pawn's feeling, with an expiry time and destroy
 * callbacks. The constructor takes a fresh id and adds the modifier to the feeling. When the
 * feeling is an Opinion whose subject is a pawn, the owner is told of each change: delta on
 * creation, the difference on Update and minus the current delta on destruction. A modifier
 * created at 0.2, updated to 0.5 and then destroyed reports +0.2, +0.3 and -0.5.
 */
using UnityEngine;

public class FeelingModifier
{
    public Feeling feeling { get; private set; }
    public int id;
    public float delta { get; protected set; }
    public TimeStamp expires { get; private set; }


    public void SetExpires(TimeStamp expires)
    {
        this.expires = expires;
    }


    public FeelingReason reason { get; private set; }


    public void SetReason(FeelingReason reason)
    {
        this.reason = reason;
    }


    public bool destroyed { get; private set; }
    public FeelingModiferDelegate onDestroy { get; private set; }


    /// <summary>
    /// Callbacks chain in the order added and are run from Destroyed.
    /// </summary>
    public void AddOnDestroy(FeelingModiferDelegate onDestroy)
    {
        this.onDestroy = (FeelingModiferDelegate)System.Delegate.Combine(this.onDestroy, onDestroy);
    }

    public FeelingModifier(Feeling feeling, float delta, FeelingReason reason)
    {
        id = Manager<FeelingManager>.Instance.AssignModifierId();
        this.delta = delta;
        this.reason = reason;
        feeling.AddModifier(this, true);
        this.feeling = feeling;
        Opinion opinion = feeling as Opinion;
        if (opinion != null)
        {
            Pawn other = opinion.subject as Pawn;
            if (other != null)
                feeling.pawn.OpinionOfPawnChanged(other, delta);
        }
    }


    public FeelingModifier(OctSaveInitializer initializer)
    {
    }


    /// <summary>
    /// Subclasses extend this and call the base. Clearing feeling means a second run would not
    /// remove or report again, and Destroy checks destroyed so that, through it, this runs at most
    /// once.
    /// </summary>
    protected virtual void Destroyed()
    {
        if (feeling != null)
        {
            Pawn pawn = feeling.pawn;
            Pawn other = feeling.subject as Pawn;
            feeling.RemoveModifier(this, true, true, true);
            if (feeling is Opinion && other != null)
                pawn.OpinionOfPawnChanged(other, -delta);
            feeling = null;
        }
        if (onDestroy != null)
            onDestroy(this);
        destroyed = true;
    }


    public void Destroy()
    {
        if (destroyed)
            return;
        Destroyed();
    }


    /// <summary>
    /// The difference is taken before the stored delta is overwritten, and the modifier is removed
    /// and added again so the feeling holds it with the new value.
    /// </summary>
    public virtual void Update(float delta)
    {
        float d = delta - this.delta;
        feeling.RemoveModifier(this, false, false, false);
        this.delta = delta;
        feeling.AddModifier(this, true);
        Opinion opinion = feeling as Opinion;
        if (opinion != null)
        {
            Pawn other = opinion.subject as Pawn;
            if (other != null)
                feeling.pawn.OpinionOfPawnChanged(other, d);
        }
    }


    public virtual string GetDetails()
    {
        return reason.ToString();
    }


    /// <summary>
    /// Sorts delta into an Opinion strength and indexes preferenceColors by its enum value: 0.25
    /// and up gives Loves, above 0 Likes, -0.25 and down Hates, below 0 Dislikes, and exactly 0
    /// NoOpinion; 0.1 gives Likes.
    /// </summary>
    public static Color DeltaToColor(float delta)
    {
        Opinion.Strength strength = Opinion.Strength.NoOpinion;
        if (delta >= 0.25f)
            strength = Opinion.Strength.Loves;
        else if (delta > 0)
            strength = Opinion.Strength.Likes;
        else if (delta <= -0.25f)
            strength = Opinion.Strength.Hates;
        else if (delta < 0)
            strength = Opinion.Strength.Dislikes;
        else
            strength = Opinion.Strength.NoOpinion;
        return ManagerBehavior.Instance.preferenceColors[(int)strength];
    }
}

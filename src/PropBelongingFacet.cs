/*
 * Makes a placed prop ownable. Its value is the prop's own value once it is built, and giving a
 * prop named "Wooden Bed" to a character reports a tip action.
 */
using UnityEngine;

public class PropBelongingFacet : BelongingFacet
{
    public PropActor prop;

    public PropBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        this.prop = (PropActor)actor;
    }

    public PropBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void SetOwner(BelongingsFacet owner, OwnerChangeReason reason = OwnerChangeReason.General, bool suppressMoraleRewards = false)
    {
        base.SetOwner(owner, reason, suppressMoraleRewards);

        // Only character owners count, and the prop type name must match exactly.
        if (owner != null && owner.actor as Character is Character && prop.type.name == "Wooden Bed")
        {
            Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Beds.WoodenBed.Assigned");
        }
    }

    public override bool IsLodging()
    {
        return prop.type.lodging;
    }

    protected override int ComputeValue()
    {
        // Unfinished props are worth nothing.
        if (!prop.buildComplete)
        {
            return 0;
        }
        return Mathf.RoundToInt(prop.GetValue());
    }

    public override string GetName()
    {
        return prop.type.name;
    }

    public override Texture GetIconTexture()
    {
        return prop.type.iconTexture;
    }

    public override string GetIconText()
    {
        return "";
    }
}

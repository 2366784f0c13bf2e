/*
 * Item standing for a prop while it sits in a crate. The prop and the item point at each other
 * until the crate is uncrated or destroyed.
 */
using UnityEngine;

public class PropCrateInstancedItem : InstancedItem
{
    public PropActor prop { get; private set; }

    /// <summary>
    /// Uses the prop type's crateType as the item type, so that crate type must exist first.
    /// </summary>
    public PropCrateInstancedItem(PropActor prop) : base(prop.type.crateType, new InstancedItemInitializer(1.0f, 1.0f))
    {
        this.prop = prop;
        prop.SetInCrate(this);
    }

    public PropCrateInstancedItem(OctSaveInitializer initializer) : base(initializer) { }

    public void Place()
    {
        Manager<PropManager>.Instance.Place(prop);
    }

    public void Uncrated()
    {
        prop.SetInCrate(null);
        // Clearing prop before Destroy keeps Destroyed from destroying the prop that was just
        // taken out of the crate.
        prop = null;
        Destroy();
    }

    public override void VisitProperties(IActorPropertyVisitor visitor)
    {
        base.VisitProperties(visitor);
        // A prop already being moved offers its Move command; otherwise Uncrate appears only when
        // a new placement exists. The Uncrate button that calls Place is always added.
        if (prop.moveCommand == null)
        {
            if (prop.newPlacement != null)
            {
                visitor.VisitSharedCommandProperty("Uncrate", null, prop.newPlacement.uncrateCommand);
            }
        }
        else
        {
            visitor.VisitSharedCommandProperty("Move", null, prop.moveCommand);
        }
        visitor.VisitSingleIconButtonProperty("Uncrate", null, Place);
    }

    protected override void Destroyed()
    {
        if (prop != null)
        {
            prop.Destroy();
            prop = null;
        }
        base.Destroyed();
    }

    public override int GetValue()
    {
        // The value comes from the prop, rounded, so 12.6 gives 13; with no prop it is 0.
        if (prop != null)
        {
            return Mathf.RoundToInt(prop.GetValue());
        }
        return 0;
    }

    public override float GetQuality()
    {
        return prop.quality;
    }
}

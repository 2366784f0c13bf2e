/// <summary>
/// Crate item type generated for one prop type and named after it with " Crate" added. The
/// constructor and PostLoad both point the prop type's crateType back here, and
/// PropCrateInstancedItem relies on that link. Faction ownership applies unless the prop type has
/// both belonging and manageOwnership set.
/// </summary>
public class PropCrateGeneratedItemType : GeneratedItemType
{
	public PropType propType { get; private set; }

    public PropCrateGeneratedItemType(PropCrateInstancedItemType definition, PropType propType) : base(definition, propType.name + " Crate")
    {
        this.propType = propType;
        propType.crateType = this;
        if (IsSubject())
        {
            Manager<KingdomManager>.Instance.AddSubject(this);
        }
    }

    public PropCrateGeneratedItemType(OctSaveInitializer initializer) : base(initializer) { }

    public override void PostLoad()
    {
        base.PostLoad();
        if (propType != null)
        {
            propType.crateType = this;
        }
    }

    public override bool UseFactionOwnership()
    {
        if (propType.belonging && propType.manageOwnership)
        {
            return false;
        }
        return true;
    }
}

/// <summary>
/// A ramp type for corner ramps. The left flag picks the mirrored variant, and the descriptors name
/// the tile side used to enter and exit the ramp for each yaw.
/// </summary>
public class CornerRampPropType : RampPropType {
  public bool left;
    public PropAccentType cornerPostAccent { get; private set; }

    public CornerRampPropType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }

    public override void Setup()
    {
        base.Setup();
        // The accent's setup flag makes any later Setup call skip SetupPrefab for the same accent.
        if (cornerPostAccent != null && !cornerPostAccent.setup)
        {
            cornerPostAccent.setup = true;
            SetupPrefab(cornerPostAccent.prefab);
        }
    }

    public override string EntryDescriptor(int yaw)
    {
        // The entry side depends on yaw and left. Example: yaw 0 gives xneg, or xpos when left.
        // Any yaw other than the four quarter turns gives null.
        switch (yaw)
        {
            case 0:
                if (!left)
                {
                    return "xneg";
                }
                return "xpos";
            case 90:
                if (!left)
                {
                    return "zpos";
                }
                return "zneg";
            case 180:
                if (!left)
                {
                    return "xpos";
                }
                return "xneg";
            case 270:
                if (!left)
                {
                    return "zneg";
                }
                return "zpos";
            default:
                return null;
        }
    }

    public override string ExitDescriptor(int yaw)
    {
        // The exit side depends only on yaw, turning one side per 90 degrees, and left has no
        // effect. Unlisted yaws give null.
        switch (yaw)
        {
            case 0:
                return "zneg";
            case 90:
                return "xneg";
            case 180:
                return "zpos";
            case 270:
                return "xpos";
            default:
                return null;
        }
    }
}

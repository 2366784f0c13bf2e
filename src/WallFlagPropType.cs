/// <summary>
/// Flag type whose emblem field, true by default, shows the emblem choice.
/// </summary>
public class WallFlagPropType : WallAttachedPropType {

    public bool emblem = true;

    public WallFlagPropType(OctDatGlobalInitializer initializer) : base(initializer) {
    }
}

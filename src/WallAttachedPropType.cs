/// <summary>
/// Wall attachment prop type; wallTypes defaults to tall walls, doors and doorways.
/// </summary>
public class WallAttachedPropType : PropType {

    public WallTypes wallTypes = WallTypes.TallAndDoorsAndDoorways;

    public WallAttachedPropType(OctDatGlobalInitializer initializer) : base(initializer) {

    }

}

/// <summary>
/// Post type that allows different post types to stack at one corner.
/// </summary>
public class WallPostPropType : CornerPropType {

    public WallPostPropType(OctDatGlobalInitializer initializer) : base(initializer) {
    }

    //Only allow placement if there isn't already a post with the same type placed here
    //This allows different post types to be layered on top of each other by adding them to prop categorys
    public override bool CanPlace(CornerPos corner) {
        var existingPost = Manager<PropManager>.Instance.WallPostAt(corner);
        // Only a post of this same type blocks placement.
        if (existingPost != null && existingPost.type == this) return false;
        return true;
    }
}

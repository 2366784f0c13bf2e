/// <summary>
/// Tells a carpet how it meets each of its eight neighbouring directions, returning "carpet",
/// "edge", "corner" or "empty". A straight direction gives "edge" when the carpet's own tile has a
/// wall on that side. Otherwise it gives "carpet" when the next tile has a carpet, and "edge" if
/// not. A diagonal direction looks only at the diagonal tile and checks its two wall slots that
/// face back toward this tile's row and column. Either wall gives "corner"; otherwise a carpet
/// there gives "carpet", and anything else gives "corner". For example, a carpet at (5,5) with
/// direction (+1,+1) looks at tile (6,6). A wall in that tile's NegZ or NegX slot makes the answer
/// "corner" even if (6,6) holds a carpet. A zero step gives "empty".
/// </summary>
public class CarpetPropType : TilePropType {
    public CarpetPropType(OctDatGlobalInitializer initializer) : base(initializer) { }

    public override string DirectionResolutionDescriptor(PropActor actor, StepDirection dir) {
        // The step direction is read as a tile offset whose x and z signs pick the branch.
        TilePos dirPos = dir;

        if (dirPos.x > 0) {
            if (dirPos.z > 0) {
                // The wall checks come before the carpet check, so a wall between two carpets
                // still breaks them visually.
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.NegZ))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.NegX))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "corner";
                }
            }
            else if (dirPos.z < 0) {
                // For a +x, -z step, the diagonal tile's PosZ and NegX sides are the ones facing
                // this carpet.
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.PosZ))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.NegX))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "corner";
                }
            }
            else {
                // Straight steps check the wall slot on the carpet's own tile, not on the
                // neighbour's.
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos, WallPos.WallSlot.PosX))) {
                    return "edge";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "edge";
                }
            }
        }
        else if (dirPos.x < 0) {
            if (dirPos.z > 0) {
                // For a -x, +z step, the diagonal tile's NegZ and PosX sides face this carpet.
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.NegZ))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.PosX))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "corner";
                }
            }
            else if (dirPos.z < 0) {
                // For a -x, -z step, the diagonal tile's PosZ and PosX sides are checked.
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.PosZ))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos + dirPos, WallPos.WallSlot.PosX))) {
                    return "corner";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "corner";
                }
            }
            else {
                if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos, WallPos.WallSlot.NegX))) {
                    return "edge";
                }
                else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                    return "carpet";
                }
                else {
                    return "edge";
                }
            }
        }
        else if (dirPos.z > 0) {
            // Both straight z steps follow the same wall-then-carpet order as the x steps above.
            if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos, WallPos.WallSlot.PosZ))) {
                return "edge";
            }
            else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                return "carpet";
            }
            else {
                return "edge";
            }
        }
        else if (dirPos.z < 0) {
            if (Manager<PropManager>.Instance.WallPresent(new WallPos(actor.tilePos, WallPos.WallSlot.NegZ))) {
                return "edge";
            }
            else if (Manager<PropManager>.Instance.PropCategoryAt(actor.tilePos + dirPos, "Oct.Props.Categories.Carpets") != null) {
                return "carpet";
            }
            else {
                return "edge";
            }
        }
        else {
            return "empty";
        }
    }
}

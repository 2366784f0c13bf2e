using UnityEngine;

/// <summary>
/// Accent drawn on a wall post that copies the wall's terrain clipping.
/// </summary>
public class WallPostPropAccentBehavior : PropAccentBehavior {

    public WallPropActor wall => prop as WallPropActor;

    public override void SetInstancedMatProperties(UnityEngine.Component comp, MaterialPropertyBlock properties, PropType type = null) {
        base.SetInstancedMatProperties(comp, properties, type);
        //If we have an attached wall, grab its terrain-clipping info off it
        if (wall != null && wall.propBeh != null) {
            wall.propBeh.SetInstancedMatProperties(comp, properties, type);
        }
    }
}

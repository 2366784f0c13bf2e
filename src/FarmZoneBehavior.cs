/*
 * Shows a farm zone's status icon in the world and extends selection to the farm's plants.
 * FarmZone.Tick passes an icon or null to SetIcon: null destroys the icon, and otherwise one icon
 * object is created once, given the new texture and moved to the zone centre. Showing or hiding
 * the layer toggles the icon, and OnDestroy removes it.
 */
using UnityEngine;

public class FarmZoneBehavior : ZoneBehavior
{
    private UIWorldIconBehavior iconBeh;

    public FarmZone farmZone { get { return actor as FarmZone; } }

    public void SetIcon(Texture icon)
    {
        if (icon != null)
        {
            if (iconBeh != null)
                iconBeh.SetTexture(icon);
            else
                iconBeh = Manager<UIManager>.Instance.AddWorldIcon<UIWorldIconBehavior>((Transform)null, Vector3.zero, icon);

            // The centre is the average of the tile corners, set even while the layer is hidden,
            // as LayerShown shows the icon where it stands.
            Vector3 center = Vector3.zero;
            if (farmZone.tiles.Count > 0)
            {
                foreach (TilePos tile in farmZone.tiles)
                    center += (Vector3)tile;
                center /= farmZone.tiles.Count;
            }
            iconBeh.SetWorldPos(center);
            // The icon is visible only while the layer is.
            iconBeh.SetActive(layerVisible);
        }
        else if (iconBeh != null)
            Destroy(iconBeh.gameObject);
    }

    /// <summary>
    /// Selecting the zone also passes the visitor to the behavior of each loose and slotted plant
    /// that has one.
    /// </summary>
    public override void VisitSelectedBehaviors(System.Action<OctBehavior> visitor)
    {
        base.VisitSelectedBehaviors(visitor);

        if (farmZone != null)
        {
            farmZone.VisitFoliage(foliage =>
            {
                if (foliage != null && foliage.behavior != null)
                    foliage.behavior.VisitSelectedBehaviors(visitor);
            });
        }
    }

    public override void LayerHidden()
    {
        base.LayerHidden();
        if (iconBeh != null)
            iconBeh.SetActive(false);
    }
    
    public override void LayerShown()
    {
        base.LayerShown();
        if (iconBeh != null)
            iconBeh.SetActive(true);
    }

    protected override void OnDestroy()
    {
        if (iconBeh != null)
            Destroy(iconBeh.gameObject);
        base.OnDestroy();
    }
}

/*
 * Notification whose click runs the base click handling and then opens the building specifications
 * browser, passing null.
 */
using UnityEngine;

public class BuildingTypeNotification : Notification
{
    public BuildingTypeNotification(string notification, Character character, float timeout = 0) : base(notification, character, timeout)
    {
    }

    public BuildingTypeNotification(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Clicked()
    {
        base.Clicked();
        Manager<BuildingManager>.Instance.ShowSpecificationsBrowser(null);
    }
}

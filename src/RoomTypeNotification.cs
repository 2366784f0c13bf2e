/// <summary>
/// Notification tied to a character; a click does the usual selection and camera focus, then opens
/// the room specifications browser with a null argument.
/// </summary>
public class RoomTypeNotification : Notification
{
    public RoomTypeNotification(string notification, Character character, float timeout = 0.0f) : base(notification, character, timeout) { }
    public RoomTypeNotification(OctSaveInitializer initializer) : base(initializer) { }

    public override void Clicked()
    {
        base.Clicked();
        Manager<RoomManager>.Instance.ShowSpecificationsBrowser(null);
    }
}

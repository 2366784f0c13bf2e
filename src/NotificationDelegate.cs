/// <summary>
/// Void callback delegate invoked with one Notification and returning no result.
/// </summary>
public delegate void NotificationDelegate(Notification notification);

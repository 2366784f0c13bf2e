/// <summary>
/// Called with the notification whose yes or no button was clicked.
/// </summary>
public delegate void YesNoPopupHandler(YesNoPopupNotification notification);

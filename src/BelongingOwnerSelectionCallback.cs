/// <summary>
/// Called when the player picks a choice without an owner in the belonging owner window.
/// </summary>
public delegate void BelongingOwnerSelectionCallback();

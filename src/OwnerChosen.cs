/// <summary>
/// Called with the owner the player picked in the belonging owner window.
/// </summary>
public delegate void OwnerChosen(BelongingsFacet owner);

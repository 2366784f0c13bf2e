/// <summary>
/// The third-person control a nearby interaction is offered on.
/// </summary>
public enum ThirdPersonInteractionType
{
	Interact,
	Secondary,
	Attack
}

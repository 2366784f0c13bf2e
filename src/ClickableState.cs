/// <summary>
/// Six clickable states from Hidden (0) through Idle, Hovered and Clicked to Activated (5).
/// </summary>
public enum ClickableState
{
	Hidden,
	Disabled,
	Idle,
	Hovered,
	Clicked,
	Activated
}

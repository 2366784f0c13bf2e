/*
 * Contract for a UI element driven by ClickableState: bool queries report activated, usable,
 * hovered or hidden, and the state, colour and scale setters each return a UIElementBehavior.
 */
using UnityEngine;

public interface IClickableElement
{
	bool IsActivated();

	bool IsUsable();

	bool IsHovering();

	bool IsHidden();

	float GetWidth();

	/// <summary>
	/// Maps any of the six ClickableState values to a Color.
	/// </summary>
	Color StateToColor(ClickableState state);

	UIElementBehavior SetState(ClickableState state);

	UIElementBehavior SetColor(Color color);

	UIElementBehavior SetScale(Vector3 scale);
}

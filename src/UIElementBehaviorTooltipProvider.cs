/// <summary>
/// Fills the tooltip popup of a hovered element; UIElementBehavior.current is that element meanwhile.
/// </summary>
public delegate void UIElementBehaviorTooltipProvider(UIWindowBehavior popup);

/*
 * Holds the data for food expectations: an item type paired with the count available, and the set
 * of widgets that make up one food row. Edible reports a per-unit value, and EdibleSlot only holds
 * references to that row's labels, toggles, buttons and slider.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = System.Object;

public struct Edible {
	public IItemType type;
	public int available;

	/// <summary>
	/// Divides the definition's value by its stack limit to get a value per item; any definition
	/// that is not a StackedItemType counts as worth 0.
	/// </summary>
	public float Value() {
		if (type.definition is StackedItemType stackedItemType) {
			return stackedItemType.value / stackedItemType.stackLimit;
		}
		return 0;
	}
}

public class EdibleSlot {
	public UILayoutBehavior row;
	public UILabelBehavior slot;
	public UILayoutBehavior nameHoriz;
	public UIItemIconBehavior icon;
	public UILabelBehavior name;
	public UILabelBehavior available;
	public UIButtonBehavior rules;
	public UIToggleBehavior nobles;
	public UIToggleBehavior serfs;
	public UIToggleBehavior prisoners;
	public UIToggleBehavior canCook;
	public UIToggleBehavior forSale;
	public UILabelBehavior value;
	public UISliderBehavior markupSlider;
	public UILabelBehavior markup;
	public UILabelBehavior price;
}

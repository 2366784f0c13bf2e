/*
 * Groups the UI widgets of one displayed row (labels, icon, durability image, junk/salvage/force
 * toggles and a transfer button) with the BelongingsListEntry the row shows.
 */
using UnityEngine;

public class BelongingSlot {
	public BelongingsListEntry entry;
	public UILayoutBehavior row;
	public UILabelBehavior slot;
	public UILayoutBehavior nameHoriz;
	public UIItemIconBehavior icon;
	public UILabelBehavior name;
	public UILabelBehavior buffs;
	public UIImageBehavior durability;
	public UILabelBehavior prestige;
	public UILabelBehavior equipped;
	public UIToggleBehavior junk;
	public UIToggleBehavior salvage;
	public UIToggleBehavior force;
	public UIButtonBehavior transfer;
}

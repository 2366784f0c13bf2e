/*
 * Groups the UI elements of one character's row: its layout, name label, clear button, and
 * jobSkills labels and jobPrios buttons.
 */
using System.Collections.Generic;

public class JobMatrixRow
{
	public Character character;
	public UILayoutBehavior row;
	public UILabelBehavior name;
	public UIButtonBehavior clear;
	public List<UILabelBehavior> jobSkills = new List<UILabelBehavior>();
	public List<UIButtonBehavior> jobPrios = new List<UIButtonBehavior>();
}

/*
 * A popup with one button per caption, added through AddOption before Start builds the buttons.
 * Clicking a button passes its text and attached object to the registered callbacks, then destroys
 * the window.
 */
using System.Collections.Generic;
using UnityEngine;

public struct SelectionPopupOption
{
	public object obj;
	public UIElementBehaviorTooltipProvider tooltipProvider;
	public SelectionPopupOption(object obj, UIElementBehaviorTooltipProvider tooltipProvider = null)
	{
		this.obj = obj;
		this.tooltipProvider = tooltipProvider;
	}
}
public class UISelectionPopupWindowContents : UIWindowContents
{
	private Dictionary<string, SelectionPopupOption> options = new Dictionary<string, SelectionPopupOption>();

	/// <summary>
	/// Repeated captions get a number, starting at 2. Adding "Sword" three times stores "Sword",
	/// "Sword (2)" and "Sword (3)". The callback receives the button text, so it sees the numbered
	/// caption.
	/// </summary>
	public void AddOption(string caption, object obj = null, UIElementBehaviorTooltipProvider tooltipProvider = null)
	{
		if (options.ContainsKey(caption))
		{
			int n = 1;
			string search;
			do
			{
				search = caption + " (" + ++n + ")";
			}
			while (options.ContainsKey(search));
			options.Add(search, new SelectionPopupOption(obj, tooltipProvider));
		}
		else
		{
			options.Add(caption, new SelectionPopupOption(obj, tooltipProvider));
		}
	}

	private SelectionPopupSelectionChosenDelegate callbacks;

	public void AddCallback(SelectionPopupSelectionChosenDelegate callback)
	{
		callbacks += callback;
	}

	/// <summary>
	/// callbacks is invoked without a null check, so at least one callback must be added before a
	/// button is clicked.
	/// </summary>
	private void SelectionChosen()
	{
		if (UIElementBehavior.current is UIButtonBehavior button)
		{
			callbacks(button.GetText(), button.obj);
		}

		Object.Destroy(window.gameObject);
	}

	protected override void Start()
	{
		base.Start();

		foreach (KeyValuePair<string, SelectionPopupOption> kvp in options)
		{
			Manager<UIManager>.Instance.AddButton(window, kvp.Key, SelectionChosen).SizeWidthToContent().SetObject(kvp.Value.obj).SetTooltipProvider(kvp.Value.tooltipProvider);
		}
	}
}

/*
 * Popup that shows one colour swatch button per option. Picking a swatch passes that colour to
 * every registered callback and then destroys the window. SetOptions must be called before Start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class UIColorPopupWindowContents : UIWindowContents
{
	public void AddCallback(Action<Color> callback)
	{
		// Callbacks combine into one multicast delegate, so they are invoked in the order they
		// were added.
		callbacks += callback;
	}

	public List<Color> options { get; private set; }

	public void SetOptions(List<Color> options)
	{
		this.options = options;
	}

	private Action<Color> callbacks;

	private void SelectionChosen(Color color)
	{
		callbacks(color);
		GameObject.Destroy(window.gameObject);
	}

	protected override void Start()
	{
		base.Start();

		foreach (Color option in options)
		{
			Manager<UIManager>.Instance.AddIconButton(window, () =>
			{
				SelectionChosen(option);
			})
					.SetStretchIcon(true)
					.SetIconColor(option)
					.SetWidth(80)
					.SetHeight(30)
			;
		}
	}
}

/*
 * Popup for editing a non-negative integer through a text box and plus and minus buttons. The
 * heading, caption, callback and starting amount are set before Start, which builds the widgets
 * from them. Typing updates amount on every keystroke. Only end-of-edit and the plus and minus
 * buttons rewrite the box text and notify the callback with the new amount.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;


public class UIAmountPopupWindowContents : UIWindowContents
{
	public string heading { get; private set; }

	public void SetHeading(string heading)
	{
		this.heading = heading;
	}

	public string caption { get; private set; }

	public void SetCaption(string caption)
	{
		this.caption = caption;
	}

	public Action<int> onChange { get; private set; }

	public void SetCallback(Action<int> onChange)
	{
		this.onChange = onChange;
	}

	public int amount { get; private set; }

	public void SetAmount(int amount)
	{
		this.amount = amount;
	}

	/// <summary>
	/// Null, empty or unparsable text gives 0, and negative values clamp to 0. For example, "12"
	/// gives 12 and "-5" gives 0. The box text is left as typed, and no callback fires.
	/// </summary>
	public void AmountChanged(string value)
	{
		int t;
		if (value != null && value != "" && int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out t))
		{
			amount = Mathf.Max(t, 0);
		}
		else
		{
			amount = 0;
		}
	}

	public void AmountEndEdit(string value)
	{
		int t;
		if (value != null && value != "" && int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out t))
		{
			amount = Mathf.Max(t, 0);
		}
		else
		{
			amount = 0;
		}

		// Rewrites the box so that it shows the clamped value. For example, a typed "-3" becomes
		// "0".
		input.SetText(amount.ToString());

		if (onChange != null)
		{
			onChange(amount);
		}
	}

	public void IncludedPlusHeld()
	{
		amount = Mathf.Max(amount + 1, 0);
		input.SetText(amount.ToString());

		if (onChange != null)
		{
			onChange(amount);
		}
	}

	public void IncludedMinusHeld()
	{
		// At 0 the decrement clamps back to 0, so holding minus stops there.
		amount = Mathf.Max(amount - 1, 0);
		input.SetText(amount.ToString());

		if (onChange != null)
		{
			onChange(amount);
		}
	}

	protected override void Start()
	{
		base.Start();

		window.SetChildAlignment(TextAnchor.MiddleRight)
				.SetSpacing(4f)
		;

		Manager<UIManager>.Instance.AddLabel(window, heading)
				.SetFontStyle(TMPro.FontStyles.Bold)
				.SetFontSize(20)
				.SetAlignment(TMPro.TextAlignmentOptions.Center)
				.SetFontColor(ManagerBehavior.Instance.headerTextColor)
				.SetWidth(250)
				.SetHeight(30)
		;

		UILayoutBehavior horzA = Manager<UIManager>.Instance.AddHorizontalGroup(window)
				.SetChildAlignment(TextAnchor.MiddleLeft)
		;

		Manager<UIManager>.Instance.AddLabel(horzA, caption)
				.SetAlignment(TMPro.TextAlignmentOptions.Left)
				.SetWidth(100)
				.SetHeight(20)
		;

		input = (UIInputBoxBehavior)
		Manager<UIManager>.Instance.AddInputBox(horzA, amount.ToString())
				.SetContentType(TMPro.TMP_InputField.ContentType.IntegerNumber)
				.SetAlignment(TMPro.TextAlignmentOptions.Right)
				.SetWidth(75)
				.SetHeight(28)
		;

		input.AddEndEditHandler(AmountEndEdit)
				.AddValueChangedHandler(AmountChanged)
		;

		// Each button registers the same step for a click and for a left-hold, so holding the
		// button repeats the step.
		minus = (UIIconButtonBehavior)
		Manager<UIManager>.Instance.AddIconButton(horzA, IncludedMinusHeld)
				.SetIcon(ManagerBehavior.Instance.minusUISprite.texture)
				.SetWidth(28)
				.SetHeight(28)
				.AddLeftHeldHandler(IncludedMinusHeld)
		;

		plus = (UIIconButtonBehavior)
		Manager<UIManager>.Instance.AddIconButton(horzA, IncludedPlusHeld)
				.SetIcon(ManagerBehavior.Instance.plusUISprite.texture)
				.SetWidth(28)
				.SetHeight(28)
				.AddLeftHeldHandler(IncludedPlusHeld)
		;

		UILayoutBehavior horzB = Manager<UIManager>.Instance.AddHorizontalGroup(window);

		Manager<UIManager>.Instance.AddButton(horzB, "Close", window.Close)
				.SetWidth(100)
		;
	}

	/// <summary>
	/// Assigned in Start. The edit and step handlers write to it, so they can only run after Start.
	/// </summary>
	private UIInputBoxBehavior input;
	private UIIconButtonBehavior minus;
	private UIIconButtonBehavior plus;
}

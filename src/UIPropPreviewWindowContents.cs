/*
 * Shows a transparent info panel for a prop preview: a title, size, cost and a yellow "replaces"
 * line, plus rotate arrows labeled with the bound rotate keys. All elements are created in Awake,
 * so the setters work right after the contents are instantiated. Each text setter hides its label
 * when given null and otherwise shows it with the text, and every setter does nothing if Awake has
 * not run.
 */
using TMPro;
using UnityEngine;

public class UIPropPreviewWindowContents : UIWindowContents
{
	private UILabelBehavior rotateLeftLabel;

	private UILabelBehavior rotateRightLabel;

	private UIImageBehavior rotateImage;

	private UILabelBehavior titleLabel;

	private UILabelBehavior sizeLabel;

	private UILabelBehavior costLabel;

	private UILabelBehavior replacesLabel;

	public void SetTitle(string title)
	{
		if (titleLabel != null)
		{
			if (title != null)
			{
				titleLabel.SetActive(true);
				titleLabel.SetText(title);
			}
			else
			{
				titleLabel.SetActive(false);
			}
		}
	}

	public void SetSize(string size)
	{
		if (sizeLabel != null)
		{
			if (size != null)
			{
				sizeLabel.SetActive(true);
				sizeLabel.SetText(size);
			}
			else
			{
				sizeLabel.SetActive(false);
			}
		}
	}

	public void SetCost(string cost)
	{
		if (costLabel != null)
		{
			if (cost != null)
			{
				costLabel.SetActive(true);
				costLabel.SetText(cost);
			}
			else
			{
				costLabel.SetActive(false);
			}
		}
	}

	public void SetReplaces(string replaces)
	{
		if (replacesLabel != null)
		{
			if (replaces != null)
			{
				replacesLabel.SetActive(true);
				replacesLabel.SetText(replaces);
			}
			else
			{
				replacesLabel.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Shows or hides the rotate arrows, together with their key labels, which are children of the
	/// arrow image.
	/// </summary>
	public void SetRotates(bool rotates)
	{
		if (rotateImage != null)
		{
			rotateImage.SetActive(rotates);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// A clear window that is not a raycast target does not block clicks on the scene behind
		// the preview.
		window.SetColor(Color.clear);
		window.SetRaycastTarget(false);
		titleLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "").SizeWidthToContent();
		sizeLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "").SizeWidthToContent();
		costLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "").SizeWidthToContent();
		replacesLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(window, "").SetFontColor(Color.yellow).SizeWidthToContent();
		// The arrows are children of the title, 8 units above its top center, so they move with
		// the title and hide when it does.
		rotateImage = (UIImageBehavior)Manager<UIManager>.Instance.AddImage(titleLabel, PropUIAssets.Instance.rotateArrows, true, 0.375f).SetColor(Manager<UIManager>.Instance.sharedAssets.defaultColor)
			.SetAnchoredPositionWithAnchors(new Vector3(0f, 8f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
		// The key names are read once here, so rebinding the keys later does not update them. The
		// two labels sit 14 units to the left and right of the arrows' center.
		rotateLeftLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(rotateImage, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Building.RotatePropLeft")).SizeWidthToContent()
			.SetAnchoredPositionWithAnchors(new Vector3(-14f, 12f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
		rotateRightLabel = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(rotateImage, Manager<InputManager>.Instance.GetBoundKeyName("Oct.Settings.Global.Controls.Building.RotatePropRight")).SizeWidthToContent()
			.SetAnchoredPositionWithAnchors(new Vector3(14f, 12f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f));
	}
}

/*
 * Holds the character and the target size shared by character tab contents; subclasses size their
 * layout from targetHeight, and SetCharacter refreshes immediately only while the component is
 * active and enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UICharacterTabWindowContents : UIWindowContents
{
	public Character character { get; private set; }

	public float targetWidth { get; private set; }

	public void SetTargetWidth(float targetWidth)
	{
		this.targetWidth = targetWidth;
	}

	public float targetHeight { get; private set; }

	public void SetTargetHeight(float targetHeight)
	{
		this.targetHeight = targetHeight;
	}

	public virtual void SetCharacter(Character character)
	{
		this.character = character;
		if (base.isActiveAndEnabled)
		{
			this.Refresh();
		}
	}
}

using UnityEngine;
using TMPro;

/// <summary>
/// Debug window opened from the Debug tab's Character Type Editor entry: a title and a close
/// button that hands the window back to CharacterManager.
/// </summary>
public class UICharacterTypeEditorWindowContents : UIWindowContents
{
	void Close()
	{
		Manager<CharacterManager>.Instance.HideEditor();
	}

	protected override void Start()
	{
		base.Start();

		window.SetChildAlignment(TextAnchor.UpperCenter);
		window.SetPadding(new RectOffset(12, 12, 12, 12));
		window.SetSpacing(12);

		Manager<UIManager>.Instance.AddLabel(window, "Character Type Editor")
			.SetFontStyle(FontStyles.Bold)
			.SetFontSize(24f)
			.SetAlignment(TextAlignmentOptions.Center).SetFontColor(ManagerBehavior.Instance.titleTextColor).SetWidth(400).SetHeight(40);

		Manager<UIManager>.Instance.AddButton(window, "Close", Close).SetWidth(400);
	}
}

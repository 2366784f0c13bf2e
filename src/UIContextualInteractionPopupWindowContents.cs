/*
 * Lists the selection manager's contextual interactions as buttons labelled by their descriptions.
 * Clicking one runs it and destroys the popup window. When the component is disabled, it clears
 * the manager's contextual interaction popup before the base disable runs.
 */
using UnityEngine;
using UnityEngine.UI;
using Oct.Selection;


public class UIContextualInteractionPopupWindowContents : UIWindowContents
{
	public void ExecuteInteraction(ContextualInteraction interaction)
	{
		interaction.Execute();

		if (window != null)
		{
			GameObject.Destroy(window.gameObject);
		}
	}

	protected override void Start()
	{
		base.Start();

		Manager<SelectionManager>.Instance.VisitContextualInteractions(interaction =>
		{
			Manager<UIManager>.Instance.AddButton(window, interaction.description, () =>
			{
				ExecuteInteraction(interaction);
			})
					.SetUsable(interaction.enabled)
					.SetAlignment(TMPro.TextAlignmentOptions.BaselineLeft)
					.SizeWidthToContent()
			;
		});
	}

	protected override void OnDisable()
	{
		Manager<SelectionManager>.Instance.ClearContextualInteractionPopup();

		base.OnDisable();
	}
}

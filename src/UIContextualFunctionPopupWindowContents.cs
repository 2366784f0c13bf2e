/*
 * Lists the selection manager's contextual functions as buttons. Clicking one runs that function
 * and then destroys the popup window. When the component is disabled, it clears the manager's
 * contextual function popup before the base disable runs.
 */
using UnityEngine;
using UnityEngine.UI;
using Oct.Selection;


public class UIContextualFunctionPopupWindowContents : UIWindowContents
{
	public void ExecuteFunction(ContextualFunction function)
	{
		function.Execute();

		if (window != null)
		{
			GameObject.Destroy(window.gameObject);
		}
	}

	protected override void Start()
	{
		base.Start();

		Manager<SelectionManager>.Instance.VisitContextualFunctions(function =>
		{
			Manager<UIManager>.Instance.AddButton(window, function.name, () =>
			{
				ExecuteFunction(function);
			})
					.SetAlignment(TMPro.TextAlignmentOptions.BaselineLeft)
					.SetWidth(200)
			;
		});
	}

	protected override void OnDisable()
	{
		Manager<SelectionManager>.Instance.ClearContextualFunctionPopup();

		base.OnDisable();
	}
}

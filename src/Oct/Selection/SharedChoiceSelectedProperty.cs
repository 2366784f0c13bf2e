/*
 * Labeled row with a button showing the shared value of a choice across the selection. Clicking
 * calls onClick, and hovering asks the first selected actor for a tooltip.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedChoiceSelectedProperty : LabeledSelectedProperty {
		public string value = null;
		public System.Action onClick = null;
		public bool enabled = false;
		protected UIButtonBehavior choiceButton;

		public override int typeOrder { get { return 30; } }
		public SharedChoiceSelectedProperty():base(){
			
		}


		/// <summary>
		/// Reset makes the choice usable and its value empty, so callers supply both for the
		/// current selection.
		/// </summary>
		public override void ResetCounts(){
			base.ResetCounts();
			this.enabled = true;
			this.value = "";
		}
		public void ChoiceTooltip(UIWindowBehavior popup){
			// When the value is "Multiple", no tooltip content is added.
			if(this.value != "Multiple"){
				Manager<SelectionManager>.Instance.selected[0].actor.PropertyTooltip(popup,this.name);
			}
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			
			this.choiceButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(this.horiz,this.value,null)
				.SetUsable(this.enabled)
				.SetWidth(100f)
				.SetHeight(30f)
				;
			this.choiceButton.SetTooltipProvider(this.ChoiceTooltip);
			// The lambda reads onClick at click time, so it may be assigned after AddUI.
			this.choiceButton.AddLeftClickHandler(()=>{
				this.onClick();
			});


		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			
			this.choiceButton.SetUsable(this.enabled)
				.SetText(this.value)
				;
			
			
		}
	}
}

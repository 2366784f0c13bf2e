/*
 * Labeled row with one button showing the current value, with separate callbacks for left and
 * right clicks.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedCycleSelectedProperty : LabeledSelectedProperty {
		public string value = null;
		public bool enabled = false;
		public System.Action onLeftClick = null;
		public System.Action onRightClick = null;
		protected UIButtonBehavior button;

		public override int typeOrder { get { return 50; } }
		public SharedCycleSelectedProperty():base(){
			
		}


		public override void ResetCounts(){
			base.ResetCounts();
			
			// Reset empties the value and re-enables the button, so callers fill both for the
			// current selection.
			this.value = "";
			this.enabled = true;
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			
			this.button = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(this.horiz,this.value,null)
				.SetUsable(this.enabled)
				.SetWidth(100f)
				.SetHeight(30f)
				;
			// The delegates held at this moment are registered as they are; assigning new ones
			// later does not rewire the button.
			this.button.AddLeftClickHandler(this.onLeftClick);
			this.button.AddRightClickHandler(this.onRightClick);

					

		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			this.button
				.SetUsable(this.enabled)
				.SetText(this.value)
				;
			
			
		}
	}
}

/*
 * Single button shared by every selected item. It shows the name plus the count when more than one
 * item contributes: count 3 gives name + " x3". It calls onPress when clicked.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedButtonSelectedProperty : SelectedProperty {
		public System.Action onPress = null;
		protected UIButtonBehavior interactButton;
		protected UIButtonBehavior cancelButton;

		public override int typeOrder { get { return 60; } }
		public SharedButtonSelectedProperty():base(){
			
		}


		/// <summary>
		/// onPress is cleared on reset, so only a callback set during the current gathering is
		/// used.
		/// </summary>
		public override void ResetCounts(){
			base.ResetCounts();
			this.onPress = null;
		}

		public override void AddUI(UIElementBehavior parent){
			this.interactButton = (UIButtonBehavior)Manager<UIManager>.Instance.AddButton(parent,this.name + (this.count > 1 ? " x" + this.count : ""),null)
			.SetUsable(this.count > 0)
			.SetWidth(200f)
			;
			// The lambda reads onPress when clicked, so the latest assignment is the one invoked.
			this.interactButton.AddLeftClickHandler(()=>{
				this.onPress();
			});
		}

		public override bool HasUI(){
			return this.interactButton != null;
		}
	
		public override void UpdateUI(){
			// At count 0 the whole button object is hidden, not just disabled.
			this.interactButton.gameObject.SetActive(this.count > 0);
			this.interactButton.SetUsable(this.count > 0)
				.SetText(this.name + (this.count > 1 ? " x" + this.count : ""))
			;
		}
	}
}

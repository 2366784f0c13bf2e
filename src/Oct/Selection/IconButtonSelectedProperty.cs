/*
 * Icon button placed in SelectionManager's shared window container rather than under the parent
 * passed to AddUI. It is labelled with the property name and is shown only while count is above
 * zero, checked at creation and on every update.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class IconButtonSelectedProperty : SelectedProperty {
		public Texture icon = null;
		public System.Action onPress = null;
		private UIIconButtonBehavior iconButton;

		public override int typeOrder { get { return 1000; } }
		public IconButtonSelectedProperty():base(){
			
		}
		/// <summary>
		/// The button is bound to this wrapper, so onPress is read at click time: it can be
		/// assigned after AddUI, and a null value is ignored.
		/// </summary>
		private void Pressed(){
			if(this.onPress != null)
				this.onPress();
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			this.iconButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(Manager<SelectionManager>.Instance.uiWindowContainer,this.Pressed)
				.SetIcon(this.icon)
				.SetIconSize(48f)
				.SetText(this.name)
				.SetWidth(64f)
				.SetHeight(64f)
				.SetActive(this.count > 0)
				;
		}

		public override bool HasUI(){
			return this.iconButton != null;
		}
	
		public override void UpdateUI(){
			base.UpdateUI();
			
			this.iconButton.SetActive(this.count > 0);
		}
	}
}

/*
 * Icon button in the shared container that also shows a toggle state across the selection. toggled
 * counts the selected items that have the state on, and is compared with count to choose the
 * display.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class IconToggleSelectedProperty : SelectedProperty {
		public Texture icon = null;
		public System.Action onPress = null;
		private UIIconButtonBehavior iconButton;
		public int toggled = 0;
		public string hotkey =null;

		public override int typeOrder { get { return 1000; } }
		public IconToggleSelectedProperty():base(){
			
		}
		private void Pressed(){
			if(this.onPress != null)
				this.onPress();
		}

		/// <summary>
		/// toggled returns to 0 along with the counts, so the next gathering can add it up again.
		/// </summary>
		public override void ResetCounts(){
			base.ResetCounts();
			this.toggled = 0;
		}
		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			this.iconButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(Manager<SelectionManager>.Instance.uiWindowContainer,this.Pressed)
				.SetIcon(this.icon)
				.SetIconSize(48f)
				.SetText(this.name)
				.SetWidth(64f)
				.SetHeight(64f)
				.SetHotkey(this.hotkey)
				;
			// For count 3: toggled 1 shows the tilde and activated; toggled 3 shows activated
			// without the tilde; toggled 0 shows neither. Because AddUI and UpdateUI apply the
			// same chain, they must stay identical.
			this.iconButton.SetTilde(this.toggled > 0 && this.toggled != this.count).SetActivated(this.toggled > 0).SetActive(this.count > 0);
		}

		public override bool HasUI(){
			return this.iconButton != null;
		}
	
		public override void UpdateUI(){
			base.UpdateUI();
			
			this.iconButton.SetTilde(this.toggled > 0 && this.toggled != this.count).SetActivated(this.toggled > 0).SetActive(this.count > 0);
		}
	}
}

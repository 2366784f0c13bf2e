/*
 * Selected-property row whose content comes entirely from callers. AddUI creates an unpadded
 * window with a blank sprite and passes it to add. Each UpdateUI passes the same window to update.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class CustomSelectedProperty : SelectedProperty {
		private UIWindowBehavior window;
		public System.Action<UIWindowBehavior> add = null;
		public System.Action<UIWindowBehavior> update = null;

		public override int typeOrder { get { return 5; } }
		public CustomSelectedProperty():base(){
			
		}

		/// <summary>
		/// HasUI becomes true only after this creates the window.
		/// </summary>
		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			this.window = Manager<UIManager>.Instance.AddWindow(parent);
			this.window.SetPadding(new RectOffset());
			this.window.SetSprite(ManagerBehavior.Instance.BlankSprite);
			if(this.add != null)
				this.add(this.window);
		}
		public override bool HasUI(){
			return this.window != null;
		}
		public override void UpdateUI(){
			base.UpdateUI();
			if(this.update != null)
				this.update(this.window);
		}
	}
}

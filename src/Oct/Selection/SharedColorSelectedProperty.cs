/*
 * Labeled row with a button showing a color shared across the selection. Color.clear stands for
 * "no single color" and is shown as the text "Multiple". Pressing the button opens a color popup
 * offering values, with onChange as its callback.
 */
using UnityEngine;

using System.Collections.Generic;







using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedColorSelectedProperty : LabeledSelectedProperty {
		public Color value = Color.clear;
		public System.Action<Color> onChange = null;
		public List<Color> values = null;

		protected UIIconButtonBehavior choiceButton;

		public override int typeOrder { get { return 40; } }
		public SharedColorSelectedProperty():base(){
			
		}


		/// <summary>
		/// Both the color and its callback return to their empty state, so only the current
		/// gathering supplies them.
		/// </summary>
		public override void ResetCounts(){
			base.ResetCounts();
			this.value = Color.clear;
			this.onChange = null;
		}
		/// <summary>
		/// onChange and values are handed to the popup when it opens, so both must be set before
		/// the button is pressed.
		/// </summary>
		public void ChooseColor(){
			UIColorPopupWindowContents contents = Manager<UIManager>.Instance.AddPopupWindow(true,false,false).InstanceContents<UIColorPopupWindowContents>();
			contents.AddCallback(this.onChange);
			contents.SetOptions(this.values);


		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			
			this.choiceButton = (UIIconButtonBehavior)Manager<UIManager>.Instance.AddIconButton(this.horiz,this.ChooseColor)
				.SetStretchIcon(true)
				.SetWidth(100f)
				.SetHeight(30f)
				;
			// The white texture is tinted with value so the icon shows the color itself. A
			// genuinely transparent color equals the sentinel and would also display as
			// "Multiple".
			if(this.value != Color.clear){
				this.choiceButton.SetText("");
				this.choiceButton.SetIcon(ManagerBehavior.Instance.WhiteTexture);
				this.choiceButton.SetIconColor(this.value);
			}else{
				this.choiceButton.SetText("Multiple");
				this.choiceButton.SetIcon(null);
			}

		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			if(this.value != Color.clear){
				this.choiceButton.SetText("");
				this.choiceButton.SetIcon(ManagerBehavior.Instance.WhiteTexture);
				this.choiceButton.SetIconColor(this.value);
			}else{
				this.choiceButton.SetText("Multiple");
				this.choiceButton.SetIcon(null);
			}
			
			
		}
	}
}

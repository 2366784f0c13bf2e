/*
 * Labeled row showing a string in a label sized to its content. Each UpdateUI copies text into the
 * label, so callers set text before updating.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SingleTextSelectedProperty : LabeledSelectedProperty {
		public string text = null;
		protected UILabelBehavior label;

		public override int typeOrder { get { return 0; } }
		public SingleTextSelectedProperty():base(){
			
		}


		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);

			this.label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.horiz,this.text,false).SetFontColor(ManagerBehavior.Instance.textColor).SizeWidthToContent();

		}
	
		public override void UpdateUI(){
			base.UpdateUI();
			this.label.SetText(this.text);
			
		}

	}
}

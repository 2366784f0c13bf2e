/*
 * Labeled row showing one integer as text. Callers set value, and each UpdateUI redraws the label
 * from it.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SingleIntSelectedProperty : LabeledSelectedProperty {
		public int value = 0;
		protected UILabelBehavior label;

		public override int typeOrder { get { return 0; } }
		
		public SingleIntSelectedProperty():base(){
			
		}
		/// <summary>
		/// value is not cleared here, so the previous number stays until a caller overwrites it.
		/// </summary>
		public override void ResetCounts(){
			base.ResetCounts();
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);

			this.label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.horiz,this.value.ToString(),false)
			.SetFontColor(ManagerBehavior.Instance.textColor)
			.SizeWidthToContent()
			;

		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			this.label.SetText(this.value.ToString());
			
		}
	}
}

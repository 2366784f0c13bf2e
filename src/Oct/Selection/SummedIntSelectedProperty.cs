/*
 * Labeled row showing an integer totalled across the selection. value returns to 0 on every
 * ResetCounts so contributions add up afresh, and approx prefixes a tilde, as in "~12".
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SummedIntSelectedProperty : LabeledSelectedProperty {
		public int value = 0;
		public bool approx = false;
		protected UILabelBehavior label;

		public override int typeOrder { get { return 0; } }
		
		public SummedIntSelectedProperty():base(){
			
		}


		public override void ResetCounts(){
			base.ResetCounts();
			value = 0;
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);

			this.label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.horiz,(this.approx ? ("~"+this.value.ToString()) : this.value.ToString()) ,false)
			.SetFontColor(ManagerBehavior.Instance.textColor)
			.SizeWidthToContent()
			;

		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			// The null check lets UpdateUI run safely before AddUI has created the label.
			if(this.label != null){
				if(this.approx)
					this.label.SetText("~"+this.value.ToString());
				else
					this.label.SetText(this.value.ToString());
			}
			
		}
	}
}

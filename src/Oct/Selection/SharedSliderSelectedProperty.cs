/*
 * Labeled row with a slider and a text label for a value shared across the selection. value is a
 * sum over count items, and both the slider and the label show the mean, value/count. Slider
 * changes are rounded to multiples of step before reaching onChange.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedSliderSelectedProperty : LabeledSelectedProperty {
		public float value = 0f;
		public float step = 0.05f;
		public float min = 0f;
		public float max = 1f;
		public System.Action<float> onChange = null;
		
		public System.Func<float,bool,string> formatFunc = null;

		protected UISliderBehavior slider;
		protected UILabelBehavior label;

		public override int typeOrder { get { return 7; } }
		public SharedSliderSelectedProperty():base(){
			
		}

		
		public override void ResetCounts(){
			base.ResetCounts();
			this.value = 0f;
			this.onChange = null;
		}

		/// <summary>
		/// With step 0.05, 0.337×20=6.74 rounds to 7, giving 0.35.
		/// </summary>
		public float RoundValue(float value){
			return Mathf.Round(value*(1/this.step))*this.step;
		}

		private void OnChange(float value){
			if(this.onChange != null)
				this.onChange(this.RoundValue(value));
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);
			
			// Both live changes and the end of a drag go through OnChange, so onChange can fire
			// many times in one drag.
			this.slider = (UISliderBehavior)Manager<UIManager>.Instance.AddSlider(this.horiz)
			.SetMinValue(this.min)
			.SetMaxValue(this.max)
			.SetValue(this.value/this.count)
			.AddValueChangedHandler(OnChange)
			.AddDoneChangingHandler(OnChange)
			.SetWidth(100f)
			;

			this.label = (UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.horiz,null,false)
			.SetWidth(50f)
			;

			// Fills the label straight away, since it is created empty.
			this.UpdateUI();
			
			
		}
	
		public override void UpdateUI(){
			base.UpdateUI();
			// Skipped at count 0, which avoids dividing by zero.
			if(this.count > 0){
				// The slider is not overwritten while the user is dragging it.
				if(Manager<UIManager>.Instance.draggingElement != this.slider)
					this.slider.SetValue(this.value/this.count);
				if(this.formatFunc != null)
					this.label.SetText(this.formatFunc(this.value/this.count,this.count > 1));
				else{
					// "0.##" keeps at most two decimals. A single item with 0.5 shows "0.5"; two
					// items summing 1.5 show "~0.75".
					if(this.count == 1)
						this.label.SetText((this.value/this.count).ToString("0.##"));
					else
						this.label.SetText("~"+(this.value/this.count).ToString("0.##"));
				}
			
			}
		}
	}
}

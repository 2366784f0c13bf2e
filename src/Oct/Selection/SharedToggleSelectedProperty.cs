/*
 * Labeled row with a three-state toggle summarizing a boolean across the selection. toggled counts
 * the items that have it on, and the toggle shows On when all do, Mixed when some do, and Off when
 * none do.
 */
using UnityEngine;








using Oct.Selection;






using DG.Tweening;
namespace Oct.Selection
{
	public class SharedToggleSelectedProperty : LabeledSelectedProperty {
		public int toggled = 0;
		public System.Action<bool> onToggle = null;
		protected UIToggleBehavior toggle;

		public override int typeOrder { get { return 10; } }
		public SharedToggleSelectedProperty():base(){
			
		}

		
		public override void ResetCounts(){
			base.ResetCounts();
			// The tally and the callback are cleared, so the next gathering supplies both.
			this.toggled = 0;
			this.onToggle = null;
		}

		/// <summary>
		/// Only the On state is reported as true; Mixed and Off are both reported as false.
		/// </summary>
		public void Toggled(UIToggleBehavior.Value value){
			if(this.onToggle != null)
				this.onToggle(value == UIToggleBehavior.Value.On);
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);

			this.toggle = Manager<UIManager>.Instance.AddToggle(this.horiz,this.Toggled);

			// With count 4: toggled 4 shows On, toggled 2 shows Mixed, toggled 0 shows Off.
			// Equality is tested first.
			if(this.toggled == this.count)
				this.toggle.SetValue(UIToggleBehavior.Value.On);
			else if(this.toggled > 0)
				this.toggle.SetValue(UIToggleBehavior.Value.Mixed);
			else
				this.toggle.SetValue(UIToggleBehavior.Value.Off);
		}
	
		public override void UpdateUI(){
			base.UpdateUI();

			if(this.toggled == this.count)
				this.toggle.SetValue(UIToggleBehavior.Value.On);
			else if(this.toggled > 0)
				this.toggle.SetValue(UIToggleBehavior.Value.Mixed);
			else
				this.toggle.SetValue(UIToggleBehavior.Value.Off);
		}
	}
}

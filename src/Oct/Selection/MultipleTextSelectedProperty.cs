/*
 * Labeled row showing a vertical list of strings, one label per entry in values. ResetCounts
 * clears values, and callers refill it. Label objects are kept and reused across updates; unused
 * ones are hidden rather than destroyed.
 */
using System;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;



using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using System.Runtime.Serialization.Formatters.Binary;
using Michsky.UI.Atom;
using Michsky.UI.ModernUIPack;
using UnityEngine.Playables;
using UnityEngine.InputSystem.UI;

using Oct.Selection;

using Material = UnityEngine.Material;
using random=UnityEngine.Random;

using Shapes;

using DG.Tweening;
namespace Oct.Selection
{
	public class MultipleTextSelectedProperty : LabeledSelectedProperty {
		public string text = null;
		protected UILayoutBehavior layout = null;

		public override int typeOrder { get { return 0; } }
		public MultipleTextSelectedProperty():base(){
			
		}

		public List<string> values = new List<string>();
		private List<UILabelBehavior> labels = new List<UILabelBehavior>();

		public override void ResetCounts(){
			base.ResetCounts();
			this.values.Clear();
		}

		public override void AddUI(UIElementBehavior parent){
			base.AddUI(parent);

			// Upper-left alignment keeps the list starting at the top of the row when it is taller
			// than the label.
			this.horiz.SetChildAlignment(TextAnchor.UpperLeft);
			
			this.layout = Manager<UIManager>.Instance.AddVerticalGroup(this.horiz);

			foreach(string text in this.values){
				this.labels.Add((UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.layout,text,false).SetFontColor(ManagerBehavior.Instance.textColor).SizeWidthToContent());
			}

		}
	
		/// <summary>
		/// lix carries over from the first loop into the second. With 3 labels and 2 values, the
		/// first two labels are updated and shown and the third is hidden. With 5 values, two new
		/// labels are appended.
		/// </summary>
		public override void UpdateUI(){
			base.UpdateUI();

			int lix = 0;
			for(lix = 0; lix < this.values.Count; lix++){
				if(lix < this.labels.Count)
					this.labels[lix].SetText(this.values[lix]).SetActive(true);
				else
					this.labels.Add((UILabelBehavior)Manager<UIManager>.Instance.AddLabel(this.layout,this.values[lix],false).SetFontColor(ManagerBehavior.Instance.textColor).SizeWidthToContent());

			}
			for(;lix < this.labels.Count; lix++){
				this.labels[lix].SetActive(false);
			}
			
		}
	}
}

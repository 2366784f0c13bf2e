/*
 * Data-defined cursor type that holds a prefab, and registers itself with SelectionManager unless
 * it is being built for defaults.
 */
using UnityEngine;




namespace Oct.Selection{
	public class CursorType : OctDatGlobal{
		public CursorBehavior prefab;

		public CursorType(OctDatGlobalInitializer initializer):base(initializer){
			if(!initializer.forDefaults)
				Manager<SelectionManager>.Instance.AddCursorType(this);
		}
	}
}

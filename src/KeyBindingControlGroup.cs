/*
 * Groups key bindings whose keys must not collide.
 */
using System.Collections.Generic;

public class KeyBindingControlGroup : OctDatGlobal {
	public List<KeyBindingControlGroup> conflictWith = new List<KeyBindingControlGroup>();
	
	public KeyBindingControlGroup(OctDatGlobalInitializer initializer) : base(initializer) {
	}
	
	/// <summary>
	/// A group conflicts with itself. Listing either side is enough, so the check is symmetric.
	/// </summary>
	public bool ConflictsWith(KeyBindingControlGroup group) {
		if(group == this) return true;
		if(conflictWith.Contains(group)) return true;
		if(group.conflictWith.Contains(this)) return true;
		return false;
	}
}

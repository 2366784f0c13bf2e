/*
 * Outline behavior for commands that reports a fixed selection priority of -3.
 */
using UnityEngine;

public class OutlineCommandBehavior : OutlineBehavior {
	public override int SelectionPriority {
		get {
			return -3;
		}
	}
}

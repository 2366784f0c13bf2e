/*
 * Abstract contract letting subclasses report a character's floor at a point and move it along a
 * direction.
 */
using UnityEngine;

public abstract class CharacterMovement
{
	public abstract CharacterFloor FloorAt(Character character, Vector3 at);

	public abstract void Move(Character character, Vector3 from, ref Vector3 dir, ref float remaining, out Vector3 to, out Actor blocker);
}

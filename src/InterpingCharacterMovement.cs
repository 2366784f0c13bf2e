/*
 * Movement with no collision or floor: FloorAt returns a default, never-walkable floor, and Move
 * covers the whole remaining distance in one step.
 */
using UnityEngine;

public class InterpingCharacterMovement : InstancedCharacterMovement <InterpingCharacterMovement>
{
    public override CharacterFloor FloorAt(Character character, Vector3 at)
    {
        return default;
    }

    public override void Move (Character character, Vector3 from, ref Vector3 dir, ref float remaining, out Vector3 to, out Actor blocker)
    {
        blocker = null;
        to = from + dir * remaining;
        remaining = 0f;
    }
}

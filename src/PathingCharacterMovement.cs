/*
 * Movement that asks the pathing manager for floor and collision instead of using physics.
 */
using UnityEngine;

public class PathingCharacterMovement : InstancedCharacterMovement <PathingCharacterMovement>
{
    public override CharacterFloor FloorAt(Character character, Vector3 at)
    {
        var pos = at;
        // Queries from 0.25 above the given point.
        pos.y += 0.25f;
        float height = Manager<PathingManager>.Instance.GetFloorAt(character, pos, out var result, BlockingQuery.Movement);
        // Floor is reported only when the pathing result is marked blocked, and always with an
        // upward normal; otherwise None.
        if (result.blocked)
            return new CharacterFloor(height, Vector3.up);
        return CharacterFloor.None;
    }

    public override void Move (Character character, Vector3 from, ref Vector3 dir, ref float remaining, out Vector3 to, out Actor blocker)
    {
        var posDelta = dir * remaining;
        // MoveAlong may shorten posDelta through its ref parameter and reports the blocker, using
        // 0.2 times the type's scale as its first size argument. Remaining is always fully
        // consumed.
        Manager<PathingManager>.Instance.MoveAlong(character, from, 0.2f * character.type.scale, 0.2f, ref posDelta, out blocker, BlockingQuery.Movement);
        to = from + posDelta;
        remaining = 0f;
    }
}

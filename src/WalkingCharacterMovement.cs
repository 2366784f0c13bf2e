/*
 * Ground movement that moves a character only while it stands on walkable floor. A capsule scaled
 * to the character is swept along the floor slope, and the move stops just short of the nearest
 * blocking hit. Leftover distance becomes a horizontal slide along the obstacle. Initial overlaps
 * are resolved by pushing the position out of the collider.
 */
using UnityEngine;

public class WalkingCharacterMovement : PhysicalCharacterMovement <WalkingCharacterMovement>
{
    public override void Move (Character character, Vector3 from, ref Vector3 dir, ref float remaining, out Vector3 to, out Actor blocker)
    {
        to = from;
        blocker = null;
        var fl = FloorAt(character, from);
        // Without walkable floor, to stays at from and remaining is left unchanged.
        if (!fl.walkable)
            return;
        var dis = dir.magnitude + 0.05f;
        float hitDis = float.MaxValue;
        var normal = -dir;
        bool hitBlocker = false;
        var _dir = dir;
        var _dot = Vector3.Dot(dir, fl.normal);
        // Subtracts the normal scaled by the dot of dir and the normal to project the sweep direction
        // onto the floor slope.
        _dir -= fl.normal * _dot;
        _dir.Normalize();
        // Capsule ends sit at 0.45 times scale and scale minus 0.55 above the feet, with radius
        // 0.2 times scale. At scale 1 both ends are at 0.45, forming a sphere; at scale 2 they sit
        // at 0.9 and 1.45 with radius 0.4.
        var num = Physics.CapsuleCastNonAlloc(to + Vector3.up * (0.45f * character.type.scale), to + Vector3.up * (character.type.scale - (0.35f + 0.2f)), 0.2f * character.type.scale, _dir, hitCache, dis, 513);
        if (num > 0)
            for (int i = 0; i < num; ++i)
            {
                ref var hit = ref hitCache[i];
                // Cast results are not sorted by distance, so only valid hits closer than the best
                // so far are kept.
                if (hit.distance >= hitDis)
                    continue;
                if (!ValidHit(ref hit, out var actor))
                    continue;
                // Zero distance means the capsule starts inside this collider; the position is
                // pushed out, that hit becomes the blocker and scanning stops.
                if (hit.distance <= 0f)
                {
                    if (!Physics.ComputePenetration((Collider) character.charBeh.capsule, to, character.charBeh.capsule.transform.rotation, hit.collider, hit.collider.transform.position, hit.collider.transform.rotation, out var _dir2, out float _dis) || _dis <= 0.001f)
                        continue;
                    to += _dir2 * _dis;
                    hitDis = hit.distance;
                    (_, hitDis, normal, blocker, hitBlocker) = (hit, hit.distance, _dir2, actor, true);
                    break;
                }
                (_, hitDis, normal, blocker, hitBlocker) = (hit, hit.distance, hit.normal, actor, true);
            }
        if (!hitBlocker)
        {
            to += dir * remaining;
            remaining = 0f;
        }
        else
        {
            // Advance stops 0.05 short of the hit and never past remaining; a hit within 0.05
            // gives no advance.
            if (hitDis > 0.05f)
            {
                var _dis = Mathf.Min(hitDis - 0.05f, remaining);
                to += dir * _dis;
                remaining -= _dis;
            }
            if (remaining > 0f)
            {
                float hitDot = Vector3.Dot(dir, normal);
                if (hitDot < 0f)
                {
                    // Removing the into-surface part and zeroing y keeps the slide horizontal. A
                    // head-on hit (dot -1) keeps 75% of remaining; a glancing one keeps nearly all
                    // of it.
                    dir -= hitDot * normal;
                    dir.y = 0f;
                    dir.Normalize();
                    remaining *= 1f + hitDot * 0.25f;
                }
            }
        }
        // When OctoberMath.Clamp returns true for the adjusted position, the rest of the move is
        // dropped.
        if (OctoberMath.Clamp(ref to, out _))
            remaining = 0f;
    }
}

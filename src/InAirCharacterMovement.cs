/*
 * Airborne movement: sweeps a small capsule along the move direction and stops just short of the
 * nearest blocking hit. It stops upward fall velocity against ceilings and redirects the leftover
 * distance along the obstacle without flattening it. Initial overlaps are resolved by pushing the
 * position out of the collider.
 */
using UnityEngine;

public class InAirCharacterMovement <T> : PhysicalCharacterMovement <T> where T : PhysicalCharacterMovement <T>, new()
{
    public override void Move (Character character, Vector3 from, ref Vector3 dir, ref float remaining, out Vector3 to, out Actor blocker)
    {
        to = from;
        blocker = null;
        // Sweep reaches 0.05 past the full move, matching the stand-off kept from a hit below.
        var dis = remaining + 0.05f;
        float hitDis = float.MaxValue;
        var normal = -dir;
        bool hitBlocker = false;
        // Capsule radius 0.2, with ends 0.2 and 0.45 above the position.
        var num = Physics.CapsuleCastNonAlloc(to + Vector3.up * 0.2f, to + Vector3.up * (0.2f + 0.25f), 0.2f, dir, hitCache, dis, 513);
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
                // Zero distance means the capsule starts inside this collider; it is pushed out
                // along the penetration direction, that hit becomes the blocker and scanning
                // stops.
                if (hit.distance <= 0f)
                {
                    if (!Physics.ComputePenetration((Collider) character.charBeh.capsule, to, character.charBeh.capsule.transform.rotation, hit.collider, hit.collider.transform.position, hit.collider.transform.rotation, out var _dir, out float _dis) || _dis <= 0.001f)
                        continue;
                    to += _dir * _dis;
                    hitDis = hit.distance;
                    (_, hitDis, normal, hitBlocker) = (hit, hit.distance, _dir, true);
                    blocker = actor;
                    break;
                }
                (_, hitDis, normal, hitBlocker) = (hit, hit.distance, hit.normal, true);
                blocker = actor;
            }
        if (!hitBlocker)
        {
            to = from + dir * remaining;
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
            // A downward-facing surface, such as a ceiling, cancels upward fall velocity and keeps
            // the horizontal part.
            if (normal.y <= -0.5f && character.fallVelocity.y > 0f)
                character.SetFallVelocity(new Vector3(character.fallVelocity.x, 0f, character.fallVelocity.z));
            if (remaining > 0f)
            {
                float hitDot = Vector3.Dot(dir, normal);
                if (hitDot < 0f)
                {
                    // Removing the part of dir pointing into the surface makes the rest a slide
                    // that may climb or descend. A head-on hit (dot -1) keeps 75% of remaining; a
                    // glancing hit keeps nearly all of it.
                    dir -= hitDot * normal;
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

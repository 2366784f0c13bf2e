/*
 * Shared collision logic for movement modes that use Unity physics. ValidHit decides which hits
 * block, and FloorAt sphere-casts downward for the nearest hit on a walkable slope, with a
 * fallback floor near y = -15; subclasses build Move on both. Every cast writes into one buffer
 * held by the singleton, so each cast overwrites the previous results.
 */
using UnityEngine;

public abstract class PhysicalCharacterMovement <T> : InstancedCharacterMovement <T> where T : PhysicalCharacterMovement <T>, new()
{
    /// <summary>
    /// Holds 20 hits; NonAlloc casts drop any results beyond that.
    /// </summary>
    protected RaycastHit[] hitCache = new RaycastHit[20];

    /**
     * Helper function.
     */

    protected bool ValidHit (ref RaycastHit hit, out Actor actor)
    {
        // Returns true when the hit blocks. A collider with no ActorBehavior among its parents
        // blocks with a null actor, unless it belongs to water.
        actor = null;
        if (hit.collider != null)
        {
            var actorBeh = hit.collider.GetComponentInParent <ActorBehavior>();
            if (actorBeh != null)
            {
                // A case returning false lets the hit pass through; a case that breaks goes on to
                // report the actor, so the hit blocks. Actor behaviors not listed also block.
                switch (actorBeh)
                {
                    case CharacterBehavior:
                    case OutlineBehavior:
                    case ItemBehavior:
                    case BlobDebrisBehavior:
                    case CommandBehavior:
                    case ProjectileBehavior:
                    case BreachBehavior:
                    case EffectBehavior:
                    case PortalBehavior:
                        return false;
                    // Foliage blocks unless its type disables collision or the collider sits under
                    // the leaves transform.
                    case FoliageBehavior foliageBeh:
                        if (((Foliage) foliageBeh.actor).type.noCollision)
                            return false;
                        if (foliageBeh.leavesTransform != null && hit.collider.transform.IsChildOf(foliageBeh.leavesTransform))
                            return false;
                        break;
                    case CarpetPropBehavior:
                        return false;
                    // Doors block only once building has started and while closed; open or unbuilt
                    // doors let characters through.
                    case DoorPropBehavior doorPropBeh:
                        if (doorPropBeh.prop == null)
                            return false;
                        if (!doorPropBeh.prop.buildStarted)
                            return false;
                        if (doorPropBeh.door.state == DoorPropActor.State.Closed)
                            break;
                        return false;
                    // Props block only once building has started, and never for IQtrTilePlacement
                    // types, wall-attached props or wall posts.
                    case PropBaseBehavior propBeh:
                        if (propBeh.prop == null)
                            return false;
                        if (propBeh.prop.type is IQtrTilePlacement)
                            return false;
                        if (propBeh.prop is WallAttachedPropActor)
                            return false;
                        if (propBeh.prop is WallPostPropActor)
                            return false;
                        if (propBeh.prop.buildStarted)
                            break;
                        return false;
                    // Terrain gatherables block only when their variant enables collision.
                    case TerrainGatherableBehavior earthResourceBeh:
                        if (earthResourceBeh.gatherable == null)
                            return false;
                        if (!earthResourceBeh.gatherable.variant.collision)
                            return false;
                        break;
                }
                actor = actorBeh.actor;
            }
            else if (hit.collider.GetComponentInParent <WaterBehavior>())
                return false;
        }
        return true;
    }

    /**
     * CharacterMovement implementationion.
     */

    public override CharacterFloor FloorAt (Character character, Vector3 at)
    {
        // Raising the probe origin lets surfaces a little above the given point still count as
        // floor.
        at.y += 0.35f;
        float height = float.MaxValue;
        Vector3 normal = Vector3.zero;
        // Below the cutoff, a flat floor at y = -15 is assumed: a point at y = -14.9 probes from
        // -14.55, gets distance 0.45 and final height -15.1.
        if ((at + Vector3.down * 0.5f).y < -15f)
        {
            height = at.y - -15f;
            normal = Vector3.up;
        }
        var num = Physics.SphereCastNonAlloc(at, 0.1f, Vector3.down, hitCache, 0.5f, 513);
        if (num > 0)
            for (int i = 0; i < num; ++i)
            {
                ref var hit = ref hitCache[i];
                // The -15 fallback starts as the distance bound, so only closer physics hits
                // replace it.
                if (hit.distance >= height)
                    continue;
                if (!ValidHit(ref hit, out _))
                    continue;
                // Surfaces steeper than the walkable limit in CharacterFloor are ignored.
                if (hit.normal.y < 0.5f)
                    continue;
                height = hit.distance;
                normal = hit.normal;
            }
        if (height < float.MaxValue)
        {
            // Converts cast distance to contact height: with the point at y = 1, the probe is at
            // 1.35 and a hit at 0.3 gives 1.35 - 0.3 - 0.1 = 0.95.
            height = at.y - height - 0.1f;
            return new CharacterFloor(height, normal);
        }
        return CharacterFloor.None;
    }
}

/*
 * Runs every projectile and the tiles that projectiles strike or stick in. Actors are ticked
 * against TimeManager seconds, and their visible behaviours are rebuilt lazily through a dirty set
 * drained at the start of each Tick. Tiles carry a command and a safeAt time; Tick and PostLoad
 * destroy them once they have no command and have expired. UnderFire reports danger near unexpired
 * tiles. The physics section predicts gravity arcs by stepping sphere casts and classifies
 * colliders by their parent behaviours. It answers line-of-sight questions and applies area
 * damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ProjectileManager : Manager<ProjectileManager> {
    #region Projectile Actors
    /// <summary>
    /// Ticked every frame from the end backwards, so removals during a tick are tolerated.
    /// </summary>
    List<ProjectileActor> actors = new List<ProjectileActor>();

    /// <summary>
    /// A set, so marking one actor dirty several times before the next Tick refreshes it only once;
    /// it is not saved, unlike actors and projectileTiles.
    /// </summary>
    [OctSaveIgnoreField] HashSet<ProjectileActor> dirtyActors = new HashSet<ProjectileActor>();

    public void AddActor(ProjectileActor actor) {
        actors.Add(actor);

        // A new actor gets its behaviour built on the next Tick rather than at once.
        MarkDirty(actor);
    }
    public void RemoveActor(ProjectileActor actor) {
        actors.Remove(actor);
    }

    public void MarkDirty(ProjectileActor actor) {
        dirtyActors.Add(actor);
    }
    #endregion

    #region Hits
    /// <summary>
    /// Searched linearly by tilePos; the lookups here use the first tile found for a position.
    /// </summary>
    List<ProjectileTile> projectileTiles = new List<ProjectileTile>();

    public void RegisterHit(TilePos tilePos) {
        foreach (ProjectileTile tile in projectileTiles) {
            if (tile.tilePos == tilePos) {
                tile.RegisterHit();
                return;
            }
        }

        // When no tile exists yet for this position, the hit goes to a newly constructed
        // ProjectileTile.
        new ProjectileTile(tilePos).RegisterHit();
    }

    /// <summary>
    /// Actors stuck in the same attach tile share one ProjectileTile; a new one is made only when
    /// none matches.
    /// </summary>
    public void AddProjectileToTile(ProjectileActor actor) {
        foreach (ProjectileTile tile in projectileTiles) {
            if (tile.tilePos == actor.attachTile) {
                actor.SetTile(tile);
                return;
            }
        }

        actor.SetTile(new ProjectileTile(actor.attachTile));
    }

    public void AddTile(ProjectileTile tile) {
        projectileTiles.Add(tile);
    }
    public void RemoveTile(ProjectileTile tile) {
        projectileTiles.Remove(tile);
    }
    #endregion

    #region Behavior
    /// <summary>
    /// Not saved, like types; behaviours are rebuilt through RefreshVisible after a load.
    /// </summary>
    [OctSaveIgnoreField] List<ProjectileBehavior> behaviors = new List<ProjectileBehavior>();

    public void AddBehavior(ProjectileBehavior behavior) {
        behaviors.Add(behavior);
    }
    public void RemoveBehavior(ProjectileBehavior behavior) {
        behaviors.Remove(behavior);
    }
    #endregion

    #region Type
    [OctSaveIgnoreField] List<ProjectileType> types = new List<ProjectileType>();

    public void AddType(ProjectileType type) {
        types.Add(type);
    }
    /// <summary>
    /// Linear search by name that returns the first match, or null when no registered type has that
    /// name.
    /// </summary>
    public ProjectileType GetTypeByName(string name) {
        foreach (ProjectileType type in types) {
            if (type.name == name) {
                return type;
            }
        }

        return null;
    }
    #endregion

    #region Game Load
    public override void ResetGame() {
        base.ResetGame();

        // Walks backwards so entries that Destroy takes out of the list do not shift ones not yet
        // visited.
        for (int i = actors.Count - 1; i >= 0; i--) {
            actors[i].Destroy();
        }

        for (int i = projectileTiles.Count - 1; i >= 0; i--) {
            projectileTiles[i].Destroy();
        }

        // Clears whatever tiles remain after their Destroy calls.
        projectileTiles.Clear();
    }

    public override void PostLoad() {
        base.PostLoad();

        for (int i = projectileTiles.Count - 1; i >= 0; i--) {
            ProjectileTile tile = projectileTiles[i];

            // Drops loaded tiles that have no command and whose safeAt lies more than 60 seconds
            // past the current game time.
            if (tile.command == null && tile.safeAt > Manager<TimeManager>.Instance.seconds + 60) {
                tile.Destroy();
            }
        }

        // Behaviours are not saved, so every loaded actor is given one here.
        RefreshVisible();
    }

    public override void LevelChanged() {
        base.LevelChanged();

        // Visibility of landed projectiles depends on the prop layer, so a level change re-checks
        // every actor.
        RefreshVisible();
    }
    #endregion

    #region Terrain
    public override void TerrainRemoved(TilePos tilePos) {
        base.TerrainRemoved(tilePos);

        // Only the first tile at the removed position is handled; its projectiles drop their items
        // where they are and are destroyed, last first.
        foreach (ProjectileTile tile in projectileTiles) {
            if (tile.tilePos == tilePos) {
                for (int i = tile.actors.Count - 1; i >= 0; i--) {
                    tile.actors[i].DropItemAndDestroy(tile.actors[i].pos);
                }

                return;
            }
        }
    }
    #endregion

    #region Tick
    public override void Tick(float dt) {
        base.Tick(dt);

        //Handle dirty queue
        while (dirtyActors.Count > 0) {
            // Removes one actor and breaks before the set can be enumerated again, because
            // changing a HashSet while iterating it throws. The while loop keeps going until the
            // set is empty, including actors marked again during a refresh.
            foreach (ProjectileActor actor in dirtyActors) {
                RefreshProjectileBehavior(actor);
                dirtyActors.Remove(actor);
                break;
            }
        }

        //Tick projectiles
        for (int i = actors.Count - 1; i >= 0;) {
            ProjectileActor actor = actors[i];

            // Each actor's dt is the game seconds since its own last tick, not the dt passed in.
            actor.Tick((float)(Manager<TimeManager>.Instance.seconds - actor.lastTick));
            actor.SetLastTick(Manager<TimeManager>.Instance.seconds);

            // Keeps the index valid if a tick removes actors. With 5 actors, if actor 4 removes
            // itself and one other, Count becomes 3 and i = min(3, 2) = 2.
            i = Mathf.Min(i - 1, actors.Count - 1);
        }

        //Clear expired attach tiles
        for (int i = projectileTiles.Count - 1; i >= 0; i--) {
            ProjectileTile tile = projectileTiles[i];

            // A tile with no command is destroyed once game time passes its safeAt.
            if (tile.command == null && Manager<TimeManager>.Instance.seconds > tile.safeAt) {
                tile.Destroy();
            }
        }
    }
    #endregion

    #region Query
    public bool UnderFire(TilePos tilePos) {
        foreach (ProjectileTile tile in projectileTiles) {
            // Tiles whose safeAt is zero, or whose safeAt has already passed, never count.
            if (!tile.safeAt.IsZero() && Manager<TimeManager>.Instance.seconds < tile.safeAt) {
                // Any tile within a distance of 3 of the queried tile, measured as the magnitude
                // of their offset, puts it under fire.
                if (((Vector3)(tilePos - tile.tilePos)).magnitude <= 3f) {
                    return true;
                }
            }
        }

        return false;
    }
    #endregion

    #region Behavior Utility
    public void RefreshVisible() {
        foreach (ProjectileActor actor in actors) {
            RefreshProjectileBehavior(actor);
        }
    }
    #endregion

    #region Physics
    /// <summary>
    /// Scaled by the type's gravity, or by 1 when no type is given.
    /// </summary>
    public static Vector3 ProjectileGravity = new Vector3(0f, -10f, 0f);

    /// <summary>
    /// Predicts whether a shot at the given speed reaches targetPos. It aims the arc so that, over
    /// the straight-line flight time, gravity's drop is cancelled. The shot counts as reaching the
    /// target if it hits nothing, hits the target or a character of the target's faction, or lands
    /// within the type radius of targetPos.
    /// </summary>
    public bool LineOfSight(Character attacker, Vector3 targetPos, float speed, Actor target = null, ProjectileType type = null) {
        Vector3 fromPos = attacker.GetRangedFirePos(Quaternion.LookRotation(targetPos - attacker.pos));

        //Compute flight time to target pos
        Vector3 distance = targetPos - fromPos;
        float flightTime = distance.magnitude / speed;

        //Recompute velocity
        distance = targetPos - fromPos;
        speed = distance.magnitude / flightTime;
        // Solves for the launch velocity that reaches the target after flightTime, which is
        // distance / speed. For a 10 m shot at speed 20 with gravity scale 1, flightTime is 0.5 s
        // and the correction is -0.5 * (0,-10,0) * 0.5 = (0,2.5,0) upward.
        Vector3 velocity = distance.normalized * speed - 0.5f * ProjectileGravity * (type != null ? type.gravity : 1f) * flightTime;

        //Trace
        ProjectileHitResult result = Trace(type, attacker, velocity, (ProjectileHitResult potResult) => {
            //Make sure we haven't hit the thing we're firing out of
            if (potResult.actor == attacker) {
                // The filter returns true to discard a hit, so the shooter never blocks its own
                // shot.
                return true;
            }

            //Handle through until decay
            if (type != null && type.throughUntilDecay) {
                // Projectiles that pass through until decay ignore characters other than the
                // target, as well as props, foliage and gatherables.
                if (potResult.actor is Character) {
                    //If we've hit a character who isn't the target, skip the hit
                    return potResult.actor != target;
                }

                if (potResult.actor is PropActor or Foliage or TerrainGatherableActor) {
                    return true;
                }
            }

            return false;
        });

        //Hit nothing
        if (result.type == ProjectileHitType.None) {
            // A shot that leaves the world bounds without hitting anything counts as a clear line.
            return true;
        }

        //Check to see if target was the thingy
        if (target != null) {
            if (result.actor == target) {
                //We hit our target!
                return true;
            }

            if (result.actor is Character resultChar && target is Character targetChar && resultChar.faction == targetChar.faction) {
                //Consider a friendly represenatation of the target a hit
                return true;
            }
        }

        //If not evaluate at projection location
        distance = result.at - targetPos;
        // The radius never goes below 0.05, which also covers a null type.
        float typeRadius = Mathf.Max(type != null ? type.radius : 0f, 0.05f);

        //Return if distance is within radius of target
        return distance.magnitude <= typeRadius;
    }

    /// <summary>
    /// Traces a shot fired by a character. It first sweeps from a point 0.65 above the character's
    /// position to its ranged fire position, so anything between the body and the fire position is
    /// caught. Only then is the arc stepped from the fire position.
    /// </summary>
    public ProjectileHitResult Trace(ProjectileType type, Character attacker, Vector3 velocity, Func<ProjectileHitResult, bool> filter = null) {
        Vector3 dir = attacker.GetRangedFirePos(Quaternion.LookRotation(velocity));
        Vector3 groundTest = attacker.pos + Vector3.up * 0.65f;

        //Special check for collision happening between groundTest and spawn pos
        Vector3 initialTest = dir - groundTest;

        if (ProjectileHitTest(type, groundTest, initialTest.normalized, initialTest.magnitude, out ProjectileHitResult result, filter)) {
            return result;
        }        

        return Trace(type, dir, velocity, filter);
    }

    /// <summary>
    /// Shared buffer that holds at most 10 sphere-cast hits per step; further hits are not seen.
    /// </summary>
    static RaycastHit[] hitCache = new RaycastHit[10];

    /// <summary>
    /// Steps the arc in 0.25 s intervals until a hit or the projectile leaves the world bounds;
    /// a null type uses a gravity scale of 1.
    /// </summary>
    public ProjectileHitResult Trace(ProjectileType type, Vector3 from, Vector3 velocity, Func<ProjectileHitResult, bool> filter = null) {
        Vector3 at = from;
        float totalDist = 0f;

        // The loop ends only on a hit or when IsInBounds fails.
        while (IsInBounds(at)) {
            float t = 0.25f; //step size
            float dist = velocity.magnitude;
            // Exact position after a 0.25 s step. At velocity (0,0,20) with gravity scale 1, next
            // = at + (0,0,5) + (0,-0.3125,0).
            Vector3 next = at + velocity * t + 0.5f * ProjectileGravity * (type != null ? type.gravity : 1f) * t * t;
            Debug.DrawLine(at, next, Color.red, 1f, false);

            // The hit test sweeps straight along the current velocity for speed * 0.25, the length
            // of this step.
            if (ProjectileHitTest(type, at, velocity.normalized, dist * t, out ProjectileHitResult result, filter)) {
                //Hit!
                result.dist += totalDist;
                return result;
            }

            totalDist += dist * t;

            at = next;
            // In the example above, velocity becomes (0,-2.5,20) for the next step.
            velocity += ProjectileGravity * (type != null ? type.gravity : 1f) * t;
        }

        return ProjectileHitResult.None;
    }

    /// <summary>
    /// Bounds are tested in tile coordinates: |x| and |z| up to 256, and y down to -33. There is no
    /// upper limit on y.
    /// </summary>
    public static bool IsInBounds(Vector3 pos) {
        TilePos tilePos = pos;

        if (Mathf.Abs(tilePos.x) > 256) {
            return false;
        }

        if (Mathf.Abs(tilePos.z) > 256) {
            return false;
        }

        if (tilePos.y < -33) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Holds at most 20 colliders per AOE call; colliders beyond that are not damaged.
    /// </summary>
    static Collider[] overlapCache = new Collider[20];
    static HashSet<Actor> aoeHitCache = new HashSet<Actor>();

    /// <summary>
    /// Damages each distinct actor whose collider overlaps the sphere, skipping ignore. Foliage and
    /// props have their damage scaled by the type's foliage and prop scales. Damage is applied with
    /// a null source.
    /// </summary>
    public void AOE(ProjectileType type, Vector3 at, float radius, float damage, Actor ignore = null) {
        int count = Physics.OverlapSphereNonAlloc(at, radius, overlapCache);
        aoeHitCache.Clear();

        for (int i = 0; i < count; i++) {
            // Only colliders that classify as actors are damaged; terrain and water are left
            // alone.
            if (ColliderTest(type, overlapCache[i], out Actor actor) == ProjectileHitType.Actor) {
                if (actor != ignore && actor != null && aoeHitCache.Add(actor)) {
                    float damageMod = damage;

                    switch(actor) {
                    case Foliage:
                        damageMod *= type.foliageDamageScale;
                        break;
                    case PropActor:
                        damageMod *= type.propDamageScale;
                        break;
                    }

                    // Damage is applied once per actor, even if several of its colliders are in
                    // range.
                    actor.Damage(null, damageMod);
                }
            }
        }
    }

    /// <summary>
    /// Classifies a collider by the first behaviour found in its parents. An ActorBehavior wins
    /// over terrain, and terrain is checked before water. The actor out value is set only for Actor
    /// results.
    /// </summary>
    ProjectileHitType ColliderTest(ProjectileType type, Collider collider, out Actor actor) {
        actor = null;

        //Actors
        ActorBehavior actorB = collider.GetComponentInParent<ActorBehavior>();

        if (actorB != null) {
            //Check actor
            if (actorB.actor == null) {
                return ProjectileHitType.None;
            }

            if (actorB.actor.destroyed) {
                return ProjectileHitType.None;
            }

            //Type specific checks
            switch(actorB) {
            case OutlineBehavior or ItemBehavior or BlobDebrisBehavior or CommandBehavior or ProjectileBehavior:
                //Ignore projectile collision
                return ProjectileHitType.None;
            case PortalBehavior or BreachBehavior:
                //Ignore portals unless
                if (type != null && !type.hitPortals) {
                    return ProjectileHitType.None;
                }
                break;
            case CharacterBehavior cb:
                //Dead characters are ignored
                if (type != null && cb.character.dead) {
                    return ProjectileHitType.None;
                }
                break;
            case FoliageBehavior fb:
                //No collision foliage is ignored
                if (((Foliage)fb.actor).type.noCollision) {
                    return ProjectileHitType.None;
                }
                break;
            case PropBaseBehavior pb:
                if (pb.prop == null) {
                    return ProjectileHitType.None;
                }
                //If not started build
                if (!pb.prop.buildStarted) {
                    return ProjectileHitType.None;
                }
                break;
            }

            //Actor is legitimate hit
            actor = actorB.actor;
            return ProjectileHitType.Actor;
        }

        //Terrain
        TerrainBehavior terrain = collider.GetComponentInParent<TerrainBehavior>();

        if (terrain != null) {
            //Ignore cap blocks
            if (!terrain.isCap) {
                return ProjectileHitType.Terrain;
            }
        }
        else if (collider.GetComponentInParent<WaterBehavior>() != null) {
            //Check for water
            return ProjectileHitType.Water;
        }

        return ProjectileHitType.None;
    }

    /// <summary>
    /// Sphere casts one step; the nearest accepted hit wins, since the returned array is not
    /// sorted by distance.
    /// </summary>
    public bool ProjectileHitTest(ProjectileType type, Vector3 from, Vector3 dir, float dist, out ProjectileHitResult result, Func<ProjectileHitResult, bool> filter = null) {
        //Store ray input params
        float originalDist = dist;
        // Stays None when every hit is skipped or filtered, which makes the method return false.
        result = ProjectileHitResult.None;

        float rad = Mathf.Max(type != null ? type.radius : 0f, 0.05f);
        // Unity's sphere cast fills hitCache and returns how many of its entries are valid this
        // call.
        int hitCount = Physics.SphereCastNonAlloc(from, rad, dir, hitCache, dist);

        //Ray test against environment
        if (hitCount > 0) {
            for (int i = 0; i < hitCount; i++) {
                ref RaycastHit hit = ref hitCache[i];

                //Skip hits past the ray length or without a collider
                if (hit.distance > originalDist || hit.collider == null) {
                    continue;
                }

                ProjectileHitType hitType = ColliderTest(type, hit.collider, out Actor hitActor);

                if (hitType == ProjectileHitType.None) {
                    //No hit, skip
                    continue;
                }

                //Compute hit information
                ProjectileHitResult localResult = new ProjectileHitResult();
                localResult.actor = hitActor;
                localResult.type = hitType;

                // A zero distance means the sphere started overlapping the collider, so the cast
                // origin is used as the hit point.
                if (hit.distance > 0f) {
                    // Moves the point out by the radius along the ray, toward where the sphere's
                    // centre is at contact.
                    localResult.at = hit.point + dir * rad; //Offset position by radius
                    localResult.normal = hit.normal;
                }
                else {
                    //No distance. We're starting inside of another collider, basically. Don't backtrack, use ray origin instead
                    localResult.at = from;
                    localResult.normal = -dir;
                    localResult.dist = 0f;
                }

                // Always uses the cast distance, which is 0 in the overlap case.
                localResult.dist = hit.distance;
                localResult.dir = dir;

                //Filter result
                if (filter != null && filter(localResult)) {
                    continue;
                }

                // Keeps the nearest accepted hit; a tie keeps the one found first.
                if (result.type != ProjectileHitType.None && localResult.dist >= result.dist) {
                    continue;
                }

                //Hit something that isn't us
                result = localResult;
            }
        }

        return result.type != ProjectileHitType.None;
    }
    #endregion

    #region Projectile Behavior
    /// <summary>
    /// Brings an actor's visible behaviour in line with its current prefab and visibility. A
    /// behaviour whose prefab has changed is destroyed and rebuilt. A new behaviour is placed at
    /// the actor's position and rotation, given a trail while the projectile is in flight, and
    /// tinted for instanced items. Shown or hidden state follows flight and the prop layers.
    /// </summary>
    public void RefreshProjectileBehavior(ProjectileActor actor) {
        ProjectileBehavior prefab = actor.GetPrefab();

        if (actor.behavior != null && actor.behavior.prefab != prefab) {
            //Behavior prefab changed, destroy it
            UnityEngine.Object.Destroy(actor.behavior.gameObject);
            // The behaviour is cleared so that the block below builds the replacement in this same
            // call.
            actor.SetBehavior(null);
        }

        if (actor.behavior == null && prefab != null) {
            //Create behavior
            ProjectileBehavior behavior = OctBehavior.InstantiatePrefab<ProjectileBehavior>(prefab);

            behavior.transform.SetParent(ManagerBehavior.Instance.transform, false);
            behavior.transform.position = actor.pos;
            behavior.transform.localRotation = actor.rot;

            // Trails are added only to projectiles in flight with a positive trailLength; the
            // thickness comes from the actor and the duration from trailLength.
            if (actor.inFlight && actor.type.trailLength > 0f) {
                GameObject trail = UnityEngine.Object.Instantiate(ManagerBehavior.Instance.prefabs[35]);

                trail.transform.SetParent(behavior.transform, false);
                trail.transform.localPosition = actor.type.trailOffset;

                Ara.AraTrail trailB = trail.GetComponent<Ara.AraTrail>();

                trailB.thickness = actor.TrailThickness();
                trailB.time = actor.type.trailLength;
            }

            //Instanced properties
            if (actor.itemSource.instancedItem is InstancedItem instancedItem) {
                foreach (Renderer renderer in behavior.renderers) {
                    OctBehavior.GetMatProps(renderer);

                    if (instancedItem.instancedType.colorSlots != null) {
                        for (int i = 0; i < instancedItem.instancedType.colorSlots.Count; i++) {
                            OctBehavior.matProps.SetColor("_InstanceColor" + i, instancedItem.colors[i]);
                        }
                    }

                    Material[] materials = renderer.sharedMaterials;

                    for (int i = 0; i < materials.Length; i++) {
                        // Materials whose names are listed in nonSubstanceMaterials keep their own
                        // material; all others are swapped for the substance's material instance.
                        if (!instancedItem.instancedType.nonSubstanceMaterials.Contains(materials[i].name)) {
                            materials[i] = instancedItem.substance.GetMaterialInstance(renderer, ManagerBehavior.Instance.ItemShader, materials[i]);
                        }
                    }

                    renderer.sharedMaterials = materials;
                    renderer.SetPropertyBlock(OctBehavior.matProps);
                }
            }

            actor.SetBehavior(behavior);
        }

        if (actor.behavior != null) {
            if (actor.inFlight) {
                //Show always when in flight
                if (!actor.behavior.layerVisible) {
                    actor.behavior.LayerShown();
                }
            }
            else {
                //Check for prop layers
                if (!Manager<PropManager>.Instance.LayerHidden(actor.tilePos)) {
                    if (!actor.behavior.layerVisible) {
                        actor.behavior.LayerShown();
                    }
                }
                else if (actor.behavior.layerVisible) {
                    actor.behavior.LayerHidden();
                }
            }
        }
    }
    #endregion
}

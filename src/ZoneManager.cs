/*
 * Keeps the registered zone types, the live zones and their outline behaviours, along with a
 * visibility flag per type that it reads from PropManager. Adding a zone, or any change in
 * visibility, creates or refreshes each zone's behaviour and shows or hides its layer. Behaviours
 * marked dirty, for example when a floor shifts under a zone tile, rebuild their mesh one per
 * Tick. Types must be added through AddType before BeginInitialization so they receive default
 * classes and a visibility category. SpotNearHome searches outward from the home zone in random
 * order for a walkable tile at least minDistance steps away.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneManager : Manager<ZoneManager> {
    [OctSaveIgnoreField]
    private List<ZoneType> types = new List<ZoneType>();
    /// <summary>
    /// Scratch state for SpotNearHome; it is cleared before and after each search.
    /// </summary>
    [OctSaveIgnoreField]
    private List<TilePos> openList = new List<TilePos>();
    [OctSaveIgnoreField]
    private Dictionary<TilePos, int> distance = new Dictionary<TilePos, int>();
    /// <summary>
    /// AddType gives every type an entry, so RefreshZoneBehavior's lookup succeeds for registered
    /// types.
    /// </summary>
    [OctSaveIgnoreField]
    private Dictionary<ZoneType, bool> visibility = new Dictionary<ZoneType, bool>();

    /// <summary>
    /// Unlike the other collections here, zones has no OctSaveIgnoreField attribute.
    /// </summary>
    private List<Zone> zones = new List<Zone>();
    [OctSaveIgnoreField]
    private List<ZoneBehavior> behaviors = new List<ZoneBehavior>();
    /// <summary>
    /// Queue of behaviours awaiting a mesh rebuild; it holds each behaviour at most once.
    /// </summary>
    [OctSaveIgnoreField]
    private List<ZoneBehavior> dirtyBehaviors = new List<ZoneBehavior>();

    /// <summary>
    /// Assigned in NewGame; IsAtHome and SpotNearHome read it through the singleton.
    /// </summary>
    public Zone home { get; private set; }

    public void AddType(ZoneType type) {
        types.Add(type);
        visibility[type] = false;
    }

    /// <summary>
    /// Returns the first type with a matching name, or null if there is none.
    /// </summary>
    public ZoneType GetType(string name) {
        foreach (ZoneType type in types) {
            if (type.name == name) {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns -1 for an unregistered type; InstanceBehavior uses the index to offset the height.
    /// </summary>
    public int TypeIndex(ZoneType type) {
        return types.IndexOf(type);
    }

    /// <summary>
    /// Registered as the PropManager callback; it refreshes every zone, not only zones of this
    /// type.
    /// </summary>
    public void UpdateVisibility(ZoneType type) {
        visibility[type] = Manager<PropManager>.Instance.IsVisible(type.name);
        RefreshVisible();
    }

    public void AddZone(Zone zone) {
        zones.Add(zone);
        RefreshZoneBehavior(zone);
    }

    public void RemoveZone(Zone zone) {
        zones.Remove(zone);
    }

    public void AddBehavior(ZoneBehavior beh) {
        behaviors.Add(beh);
    }

    /// <summary>
    /// Dropping the behaviour from the dirty queue as well means Tick never rebuilds a removed
    /// behaviour.
    /// </summary>
    public void RemoveBehavior(ZoneBehavior beh) {
        dirtyBehaviors.Remove(beh);
        behaviors.Remove(beh);
    }

    public void DirtyBehavior(ZoneBehavior beh) {
        if (!dirtyBehaviors.Contains(beh)) {
            dirtyBehaviors.Add(beh);
        }
    }

    public override void BeginInitialization() {
        base.BeginInitialization();

        foreach (ZoneType type in types) {
            if (type.zoneClass == null) {
                type.zoneClass = typeof(Zone);
            }

            if (type.zoneBehaviorClass == null) {
                type.zoneBehaviorClass = typeof(ZoneBehavior);
            }

            // The foreach variable is fresh on each iteration, so each callback refers to its own
            // type.
            Manager<PropManager>.Instance.AddVisibileCategory(type.name, type.defaultVisibility, () => UpdateVisibility(type));
            visibility[type] = Manager<PropManager>.Instance.IsVisible(type.name);
        }
        
    }

    public override void ResetGame() {
        base.ResetGame();

        // Walks from the end so the loop stays valid if Destroy removes the zone from this list.
        for(int i = zones.Count-1; i >= 0; --i) {
            zones[i].Destroy();
        }
    }

    public override void NewGame() {
       base.NewGame();
       
       // If no type named "Home" is registered, the zone receives a null type.
       home = new HomeZone(GetType("Home"));

       foreach(ZoneType t in types) {
            visibility[t] = Manager<PropManager>.Instance.IsVisible(t.name);
       }
    }

    public override void PostLoad() {
        base.PostLoad();

       // The visibility flags are not saved, so they are read again from PropManager after a load.
       foreach(ZoneType t in types) {
            visibility[t] = Manager<PropManager>.Instance.IsVisible(t.name);
       }

        RefreshVisible();
    }

    public override void LevelChanged() {
        base.LevelChanged();
        RefreshVisible();
    }

    public void ZoneTileAdded(Zone zone, TilePos tilePos) {
        // Only tiles added to the home zone schedule debris cleaning.
        if(zone == home) {
            Manager<DebrisManager>.Instance.ScheduleCleaning(tilePos);
        }
    }

    public override void FloorShifted(TilePos tile) {
        base.FloorShifted(tile);

        // Every zone that contains the shifted tile has its behaviour queued, not only the first
        // one found.
        foreach(Zone zone in zones) {
            if(zone.tiles.Contains(tile)) {
                if(zone.behavior is ZoneBehavior beh) {
                    DirtyBehavior(beh);
                }
            }
        }
    }

    public bool IsAtHome(TilePos tile) {
        return Manager<ZoneManager>.Instance.home.tiles.Contains(tile);
    }

    /// <summary>
    /// Returns the first zone of the given type that contains the tile, or null.
    /// </summary>
    public Zone GetZone(TilePos tile, ZoneType type) {
        foreach(Zone zone in zones) {
            if(zone.type == type && zone.tiles.Contains(tile)) {
                return zone;
            }
        }

        return null;
    }

    public TilePos SpotNearHome(Actor refActor = null, PathingManager.SpotFilter filter = null, bool includeHome=false, int minDistance = 3, int maxDistance = 5) {
        TilePos posResult = TilePos.Invalid;

        // With an empty home, the else branch searches around TilePos.Zero and returns
        // TilePos.Invalid on failure.
        if(Manager<ZoneManager>.Instance.home.tiles.Count > 0) {
            if(includeHome) {
                // includeHome starts the pathing search from one random home tile, passing the
                // filter when one is set.
                TilePos homeTile = Manager<ZoneManager>.Instance.home.tiles.ElementAt(Random.Range(0, Manager<ZoneManager>.Instance.home.tiles.Count));

                Manager<PathingManager>.Instance.FindRandomSpotNearby(refActor, homeTile, ref posResult, minDistance, maxDistance, tile => {
                    if (filter != null && !filter(tile)) {
                        return false;
                    }

                    return true;
                });
            } else {
                openList.Clear();
                distance.Clear();

                float numFound = 0;
                
                // Every home tile is a start node at distance 0.
                foreach(TilePos tilePos in Manager<ZoneManager>.Instance.home.tiles) {
                    openList.Add(tilePos);
                    distance[tilePos] = 0;
                }

                while(openList.Count > 0) {
                    // A random index is taken from the open list, so tiles are not visited in
                    // strict distance order.
                    int index = Random.Range(0, openList.Count);
                    TilePos potTile = openList[index];
                    openList.RemoveAt(index);

                    int dist = distance[potTile];

                    if(dist >= minDistance && Manager<PathingManager>.Instance.IsWalkable(refActor, potTile)) {
                        if (filter == null || filter(potTile)) {
                            numFound += 1;
                            // Random.value never exceeds 1 and numFound is at least 1 here, so
                            // each accepted tile replaces posResult.
                            if (Random.value <= numFound) {
                                posResult = potTile;
                            }

                            // Stops after maxDistance - minDistance + 1 accepted tiles; with the
                            // defaults 3 and 5, the break comes on the third.
                            if(numFound > (maxDistance - minDistance)) {
                                break;
                            }
                        }
                    }

                    // Expands one step from potTile, skipping tiles out of bounds, tiles inside
                    // home, tiles already at an equal or shorter distance, blocked steps and tiles
                    // that are not walkable and reachable.
                    void FollowStep(StepDirection step, int dist) {
                        TilePos nextTile = potTile + step;

                        if(!nextTile.IsInBounds()) {
                            return;
                        }

                        nextTile = Manager<PathingManager>.Instance.ResolveNavPos(nextTile);

                        if(Manager<ZoneManager>.Instance.home.tiles.Contains(nextTile)) {
                            return;
                        }

                        // A tile is updated only for a strictly shorter distance; for example, a
                        // known 4 and a new 3 updates it and queues it again if it is not already
                        // in the list.
                        if(distance.TryGetValue(nextTile, out int curDist) && curDist <= dist) {
                            return;
                        }
                        
                        // The last argument tells the blocking query whether potTile is the
                        // currently chosen result.
                        if(Manager<PathingManager>.Instance.IsBlocked(refActor, BlockingQuery.Nearby, potTile, step, potTile == posResult).blocked) {
                            return;
                        }
                        
                        if (Manager<PathingManager>.Instance.IsWalkableAndReachable(refActor, nextTile)) {
                            distance[nextTile] = dist;

                            if (!openList.Contains(nextTile)) {
                                openList.Add(nextTile);
                            }
                        }
                    }

                    TileIndex tileIndex = potTile;
                    // The eight horizontal directions pass through FollowRamp; the downward step
                    // below does not. Each step costs 1.
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.PosX), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.NegX), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.PosZ), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.NegZ), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.PosXPosZ), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.PosXNegZ), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.NegXPosZ), dist + 1);
                    FollowStep(Manager<PathingManager>.Instance.FollowRamp(tileIndex, StepDirection.NegXNegZ), dist + 1);

                    FollowStep(StepDirection.NegY, dist + 1);
                }

                // Clears the lists so the scratch state stays empty between searches.
                openList.Clear();
                distance.Clear();
            }
        } else {
            posResult = TilePos.Zero;

            if(!Manager<PathingManager>.Instance.FindRandomSpotNearby(refActor, posResult, ref posResult, minDistance, maxDistance, filter)) {
                posResult = TilePos.Invalid;
            }
        }

        return posResult;
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        // One rebuild per Tick spreads the mesh updates of several dirty behaviours across frames.
        if (dirtyBehaviors.Count > 0) {
            dirtyBehaviors[0].UpdateMesh();
            dirtyBehaviors.RemoveAt(0);
        }
    }

    public void RefreshVisible() {
        foreach(Zone zone in zones) {
            RefreshZoneBehavior(zone);
        }
    }

    /// <summary>
    /// An existing behaviour rebuilds its mesh. Otherwise the prefab at index 14 is instantiated
    /// under ManagerBehavior, and the type adds its component. If that component is null, the
    /// object is destroyed and the zone keeps no behaviour.
    /// </summary>
    public void RefreshZoneBehavior(Zone zone) {
        if(zone.behavior) {
            ((ZoneBehavior)zone.behavior).UpdateMesh();
        } else {
            GameObject behaviorObject = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[14]);
            behaviorObject.transform.position = Vector3.zero;
            behaviorObject.transform.parent = ManagerBehavior.Instance.transform;

            OutlineBehavior behavior = zone.type.InstanceBehavior(behaviorObject);
            if(behavior != null) {
                zone.SetBehavior(behavior);
            } else {
                GameObject.Destroy(behaviorObject);
                return;
            }
        }

        // zone.type must have been registered through AddType, or this dictionary lookup throws.
        // The layer is shown or hidden only when its state differs.
        if(visibility[zone.type]) {
            if(!zone.behavior.layerVisible) {
                zone.behavior.LayerShown();
            }
        } else if(zone.behavior.layerVisible) {
            zone.behavior.LayerHidden();
        }
    }
}

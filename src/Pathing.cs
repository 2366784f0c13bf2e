/*
 * Holds per-actor path state and the data types that a tile-based pathfinder shares with
 * PathingManager. PathingFacet records a request's endpoints and acceptable goal tiles and queues
 * itself through AddPathRequest; PathComplete, PathFailed or CancelPath then end the request. The
 * route is built front-first with InsertPathPoint and consumed front-first with Peek and Pop.
 * PathingReachabilityIsland groups tiles into islands whose links to other islands are keyed by
 * required capability bits, and CanReach uses a per-query mark to walk them without revisiting.
 * PathingIslandVisualizer outlines one island, and BlockingResult merges blocking or cost answers
 * with the | operator.
 */
using System.Collections.Generic;
using Shapes;
using UnityEngine;

/// <summary>
/// One step of a route: a tile paired with the linker recorded for that step, or null when there is
/// none.
/// </summary>
public struct PathEntry
{
    public TilePos tile;
    public INavigationCellLinker linker;

    public PathEntry(TilePos tile, INavigationCellLinker linker = null)
    {
        this.tile = tile;
        this.linker = linker;
    }
}

public class PathingFacet : Facet, IOctSavePostLoad
{
    /// <summary>
    /// The linker defaults to null so that VisitPath can call the visitor for island hops, which
    /// carry only a tile.
    /// </summary>
    public delegate void PathVisitor(TilePos tile, INavigationCellLinker linker = null);

    public TilePos pathFrom { get; private set; } = TilePos.Invalid;
    public TilePos pathTo { get; private set; } = TilePos.Invalid;
    /// <summary>
    /// Set only by PathComplete, to the tile the search reports; it can differ from pathTo when any
    /// of several acceptable tiles was allowed.
    /// </summary>
    public TilePos pathDest { get; private set; } = TilePos.Invalid;

    /// <summary>
    /// Not saved, so PostLoad rebuilds it for a path that was still pending at save time.
    /// </summary>
    [field: OctSaveIgnoreField]
    public List<TilePos> acceptablePos { get; private set; } = new List<TilePos>();

    /// <summary>
    /// Replaced by FindPath with the caller's distance, and by SetupIntermediatePath with a
    /// scale-adjusted 0.25.
    /// </summary>
    public float pathWithinDist { get; private set; } = 0.1f;
    public IPathLane lane { get; private set; } = null;
    public PathingVisualizer visualizer { get; private set; } = null;
    public IPathingTarget pathTarget { get; private set; } = null;
    public string pathInteraction { get; private set; } = null;
    public bool isIntermediatePath { get; private set; } = false;
    public float pathStart { get; private set; } = 0.0f;
    /// <summary>
    /// True from FindPath until PathComplete, PathFailed or CancelPath; while it is set the facet
    /// sits in the manager's request list.
    /// </summary>
    public bool pathing { get; private set; } = false;
    public bool pathFailed { get; private set; } = false;
    public bool hasPath { get; private set; } = false;
    public int cellsExamined { get; private set; } = 0;

    private HashSet<TilePos> pathPoints = new HashSet<TilePos>();
    /// <summary>
    /// Detailed steps, with index 0 as the next step to take; Pop removes from the front.
    /// </summary>
    private List<PathEntry> path = new List<PathEntry>();
    /// <summary>
    /// Island tiles still to be crossed after the detailed steps run out; they are listed in the
    /// same front-first order.
    /// </summary>
    private List<TilePos> remainingHops = new List<TilePos>();

    /// <summary>
    /// Visits the detailed steps first, then every remaining island hop with a null linker, so the
    /// visitor sees the whole planned route in travel order.
    /// </summary>
    public void VisitPath(PathVisitor visitor)
    {
        foreach (var e in path)
            visitor(e.tile, e.linker);
        foreach (var hop in remainingHops)
            visitor(hop);
    }

    /// <summary>
    /// Resetting the counter and the start time here means the elapsed seconds that PathFailed logs
    /// are measured from this call.
    /// </summary>
    public void SetLane(IPathLane lane)
    {
        this.lane = lane;
        this.cellsExamined = 0;
        this.pathStart = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Allocates at most one visualizer from the manager's pool while enabled, and returns it to
    /// the pool when disabled; repeated calls with the same value do nothing.
    /// </summary>
    public void EnableVisualizer(bool enabled)
    {
        if (enabled)
        {
            if (visualizer == null)
            {
                visualizer = Manager<PathingManager>.Instance.AllocVisualizer();
                visualizer.SetPather(this);
            }
        }
        else if (visualizer != null)
        {
            visualizer.SetPather(null);
            Manager<PathingManager>.Instance.FreeVisualizer(visualizer);
            visualizer = null;
        }
    }

    /// <summary>
    /// Used when loading a save; unlike the actor constructor, it does not register the facet with
    /// PathingManager.
    /// </summary>
    public PathingFacet(OctSaveInitializer initializer)
        : base(initializer)
    {
    }

    public PathingFacet(Actor actor) :
        base(actor)
    {
        Manager<PathingManager>.Instance.AddFacet(this);
    }

    /// <summary>
    /// Rebuilds the unsaved acceptablePos with the same rule FindPath uses, but only for a live
    /// facet whose request was still pending.
    /// </summary>
    public void PostLoad()
    {
        if (destroyed ||
            !pathing)
            return;
        if (pathTarget == null)
            acceptablePos.Add(pathTo);
        else
            pathTarget.GetPathingTargetPositions(this.actor, acceptablePos, pathInteraction);
    }

    /// <summary>
    /// Counts only the detailed steps; island hops in remainingHops are not included.
    /// </summary>
    public int PathRemaining()
    {
        if (path == null)
            return 0;
        return path.Count;
    }

    /// <summary>
    /// Reads the next step without removing it; on an empty path it returns false with
    /// TilePos.Invalid and a null linker.
    /// </summary>
    public bool Peek(out TilePos tile, out INavigationCellLinker linker)
    {
        if (path != null &&
            path.Count > 0)
        {
            tile = path[0].tile;
            linker = path[0].linker;
            return true;
        }

        tile = TilePos.Invalid;
        linker = null;
        return false;
    }

    public INavigationCellLinker PeekLink()
    {
        if (path != null &&
            path.Count > 0)
        {
            return path[0].linker;
        }

        return null;
    }

    /// <summary>
    /// Removes the next step and marks the visualizer dirty so the drawn route shrinks with it; on
    /// an empty path both outputs stay Invalid and null.
    /// </summary>
    public bool Pop(out TilePos tile, out INavigationCellLinker linker)
    {
        tile = TilePos.Invalid;
        linker = null;

        if (path != null &&
            path.Count > 0)
        {
            tile = path[0].tile;
            linker = path[0].linker;
            path.RemoveAt(0);

            if (visualizer != null)
                visualizer.MarkDirty();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prepends the tile, so a caller tracing back from the goal ends with the steps in forward
    /// order. A tile already in pathPoints only triggers log output; it is still inserted.
    /// </summary>
    public void InsertPathPoint(TilePos pos, INavigationCellLinker linker = null)
    {
        if (this.pathPoints.Contains(pos))
        {
            Debug.Log("Circular path!");
            Debug.Log(pos.ToString());
            foreach (var existingEntry in path)
            {
                var tilePos = existingEntry.tile;
                Debug.Log(tilePos.ToString());
            }
        }
        path.Insert(0, new PathEntry(pos, linker));
    }

    /// <summary>
    /// Also prepends, so hops must be added from last to first.
    /// </summary>
    public void InsertIslandHop(TilePos pos)
    {
        remainingHops.Insert(0, pos);
    }

    /// <summary>
    /// Cancels first so the pending request leaves the manager's queue, then releases the
    /// visualizer and unregisters the facet before the base teardown.
    /// </summary>
    public override void Destroyed()
    {
        if (pathing)
            CancelPath();
        if (visualizer)
        {
            visualizer.SetPather(null);
            Manager<PathingManager>.Instance.FreeVisualizer(visualizer);
            visualizer = null;
        }
        Manager<PathingManager>.Instance.RemoveFacet(this);
        base.Destroyed();
    }

    /// <summary>
    /// Clears the route and its result flags but keeps pathFrom, pathTo and pathTarget. The manager
    /// request is removed only while one is pending.
    /// </summary>
    public void CancelPath()
    {
        if (pathing)
        {
            pathing = false;
            Manager<PathingManager>.Instance.RemovePathRequest(this);
        }
        path.Clear();
        hasPath = false;
        pathFailed = false;
        isIntermediatePath = false;
        remainingHops.Clear();

        if (visualizer != null)
            visualizer.MarkDirty();
    }

    /// <summary>
    /// Marks the request as failed and drops the island hops; the elapsed time in the log runs from
    /// pathStart, which is then zeroed.
    /// </summary>
    public void PathFailed()
    {
        Debug.Log("Path from: " + pathFrom +
                  " to: " + pathTo +
                  " Failed in " + (Time.realtimeSinceStartup - pathStart) +
                  " seconds");
        pathStart = 0;
        pathing = false;
        pathFailed = true;
        hasPath = false;
        isIntermediatePath = false;
        remainingHops.Clear();
        Manager<PathingManager>.Instance.RemovePathRequest(this);
    }

    /// <summary>
    /// Only records the result and dequeues the request; the steps themselves are added through
    /// InsertPathPoint and InsertIslandHop.
    /// </summary>
    public void PathComplete(TilePos dest)
    {
        pathDest = dest;
        pathing = false;
        pathFailed = false;
        hasPath = true;

        if (visualizer != null)
            visualizer.MarkDirty();
        Manager<PathingManager>.Instance.RemovePathRequest(this);
    }

    /// <summary>
    /// Builds a capability bit mask for the actor; anything that is not a Character gets 0. A
    /// humanoid that is not carrying anything, has a climbing rope equipped in "Secondary", is not
    /// an enemy of the player faction and has no leaving party gets 8|4|2|1 = 15. A hostile
    /// humanoid that is carrying gets 16|2|1 = 19, a non-hostile animal gets 1, and any other genus
    /// gets 17.
    /// </summary>
    public int GetCapabilities()
    {
        int capabilities = 0;
        Character character;
        if ((character = actor as Character) != null &&
            character != null)
        {
            if (character.type.genus == CharacterType.Genus.Humanoid)
            {
                if (!(character.upperVerbs.verb is CarryUpperVerb))
                {
                    InstancedItem instancedItem;
                    if ((instancedItem = character.inventory.GetEquipped("Secondary") as InstancedItem) != null &&
                        instancedItem.instancedType is ClimbingRopeInstancedItemType)
                    {
                        capabilities |= 8;
                    }
                    capabilities |= 4;
                }

                // Bit 16 is set for enemies of the player faction and, failing that, for members
                // of a party that is leaving.
                if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
                {
                    capabilities |= 16;
                }
                else
                {
                    Pawn pawn;
                    if ((pawn = character.pawn) != null)
                    {
                        Party party;
                        if ((party = pawn.party) != null &&
                            party.leaving)
                        {
                            capabilities |= 16;
                        }
                    }
                }
                capabilities |= 2;
            }
            else if (character.type.genus == CharacterType.Genus.Animal)
            {
                if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction))
                {
                    capabilities |= 16;
                }
            }
            else
            {
                capabilities |= 16;
            }
            capabilities |= 1;
        }
        return capabilities;
    }

    /// <summary>
    /// Starts a fresh request: it cancels any current one, snaps both endpoints to navigable
    /// positions, fills acceptablePos with either the single target tile or the positions the
    /// target offers for the interaction, and queues the facet. pathStart is not changed here.
    /// </summary>
    public void FindPath(TilePos from, TilePos to, float withinDist, IPathingTarget target = null, string interaction = null)
    {
        CancelPath();
        acceptablePos.Clear();

        pathFrom = Manager<PathingManager>.Instance.ResolveNavPos(from, null, BlockingQuery.Pathing);
        pathTo = Manager<PathingManager>.Instance.ResolveNavPos(to, null, BlockingQuery.Pathing);
        pathTarget = target;
        pathInteraction = interaction;

        if (pathTarget == null)
            acceptablePos.Add(pathTo);
        else
            target.GetPathingTargetPositions(actor, acceptablePos, interaction);
        isIntermediatePath = false;
        remainingHops.Clear();

        pathWithinDist = withinDist;
        pathing = true;
        cellsExamined = 0;
        Manager<PathingManager>.Instance.AddPathRequest(this);
    }

    /// <summary>
    /// Retargets the running search at a single tile without queueing a new request or changing
    /// pathFrom. The reach distance shrinks with the character's scale; for example, scale 2 gives
    /// 0.25 / 2 = 0.125.
    /// </summary>
    public void SetupIntermediatePath(TilePos to)
    {
        acceptablePos.Clear();
        acceptablePos.Add(to);

        pathWithinDist = 0.25f;

        Character character;
        if ((character = actor as Character) != null)
        {
            pathWithinDist /= character.type.scale;
        }

        isIntermediatePath = true;
        pathTo = to;
        pathTarget = null;
    }

    public void IncrementCellsExamined()
    {
        cellsExamined++;
    }
}

/// <summary>
/// Draws the outline of one reachability island as cyan billboard lines, and redraws it whenever
/// the manager's reachability data changes.
/// </summary>
public class PathingIslandVisualizer : MonoBehaviour
{
    /// <summary>
    /// -1 means no island; GenerateLines then removes every line.
    /// </summary>
    public int island { get; private set; }
    private List<Line> lines = new List<Line>();
    private bool dirty;
    /// <summary>
    /// The manager's lastReachabilityQuery value at the last redraw; starting at -1 makes the first
    /// differing value trigger a redraw.
    /// </summary>
    private int lastReachability = -1;

    public void SetIsland(int island)
    {
        this.island = island;
        dirty = true;
    }

    /// <summary>
    /// Each island tile gets an edge line on every side where the neighbouring tile, snapped to a
    /// nav position, is not in the island. Line ends sit 0.25 above the floor height at the tile
    /// corners. Lines are reused by index, and any left over from an earlier, larger outline are
    /// destroyed at the end.
    /// </summary>
    public void GenerateLines()
    {
        var nextLine = 0;

        // Hands out existing lines in order and creates new child objects only after all of them
        // are in use.
        Line ReuseOrAllocLine()
        {
            int line;
            if ((line = nextLine++) < lines.Count)
                return lines[line];

            var go = new GameObject();
            go.transform.SetParent(transform);
            var lineComponent = go.AddComponent<Line>();
            lineComponent.Geometry = LineGeometry.Billboard;
            lineComponent.Color = Color.cyan;
            lineComponent.Thickness = 0.0625f;
            lines.Add(lineComponent);
            return lineComponent;
        }

        if (island != -1)
        {
            foreach (var t in Manager<PathingManager>.Instance.lastReachabilityIslands[island].tiles)
            {
                if (!Manager<PathingManager>.Instance.lastReachabilityIslands[island].tiles.Contains(Manager<PathingManager>.Instance.ResolveNavPos(t + TilePos.StepXNeg)))
                {
                    var start = (Vector3)t + new Vector3(-0.5f, 0.0f, -0.5f);
                    start.y = Manager<PathingManager>.Instance.GetFloorAt(null, start, out _) + 0.25f;
                    var end = (Vector3)t + new Vector3(-0.5f, 0.25f, 0.5f);
                    end.y = Manager<PathingManager>.Instance.GetFloorAt(null, end, out _) + 0.25f;
                    var line = ReuseOrAllocLine();
                    line.Start = start;
                    line.End = end;
                }
                
                if (!Manager<PathingManager>.Instance.lastReachabilityIslands[island].tiles.Contains(Manager<PathingManager>.Instance.ResolveNavPos(t + TilePos.StepXPos)))
                {
                    var start = (Vector3)t + new Vector3(0.5f, 0.0f, -0.5f);
                    start.y = Manager<PathingManager>.Instance.GetFloorAt(null, start, out _) + 0.25f;
                    var end = (Vector3)t + new Vector3(0.5f, 0.0f, 0.5f);
                    end.y = Manager<PathingManager>.Instance.GetFloorAt(null, end, out _) + 0.25f;
                    var line = ReuseOrAllocLine();
                    line.Start = start;
                    line.End = end;
                }

                if (!Manager<PathingManager>.Instance.lastReachabilityIslands[island].tiles.Contains(Manager<PathingManager>.Instance.ResolveNavPos(t + TilePos.StepZNeg)))
                {
                    var start = (Vector3)t + new Vector3(-0.5f, 0.0f, -0.5f);
                    start.y = Manager<PathingManager>.Instance.GetFloorAt(null, start, out _) + 0.25f;
                    var end = (Vector3)t + new Vector3(0.5f, 0.0f, -0.5f);
                    end.y = Manager<PathingManager>.Instance.GetFloorAt(null, end, out _) + 0.25f;
                    var line = ReuseOrAllocLine();
                    line.Start = start;
                    line.End = end;
                }

                if (!Manager<PathingManager>.Instance.lastReachabilityIslands[island].tiles.Contains(Manager<PathingManager>.Instance.ResolveNavPos(t + TilePos.StepZPos)))
                {
                    var start = (Vector3)t + new Vector3(-0.5f, 0.0f, 0.5f);
                    start.y = Manager<PathingManager>.Instance.GetFloorAt(null, start, out _) + 0.25f;
                    var end = (Vector3)t + new Vector3(0.5f, 0.0f, 0.5f);
                    end.y = Manager<PathingManager>.Instance.GetFloorAt(null, end, out _) + 0.25f;
                    var line = ReuseOrAllocLine();
                    line.Start = start;
                    line.End = end;
                }
            }
        }
        
        // Trims the lines that were not reused in this pass.
        while (nextLine < lines.Count)
        {
            Destroy(lines[nextLine].gameObject);
            lines.RemoveAt(nextLine);
        }
    }

    /// <summary>
    /// Redraws when SetIsland has marked the visualizer dirty, or when the manager has run a newer
    /// reachability query than the one last drawn.
    /// </summary>
    public void Update()
    {
        if (dirty)
        {
            dirty = false;
            lastReachability = Manager<PathingManager>.Instance.lastReachabilityQuery;
            GenerateLines();
        }
        else if (lastReachability != Manager<PathingManager>.Instance.lastReachabilityQuery)
        {
            lastReachability = Manager<PathingManager>.Instance.lastReachabilityQuery;
            GenerateLines();
        }
    }
}

/// <summary>
/// One crossing from a tile in one island to a tile in another, through an optional linker.
/// </summary>
public struct NavigationCellLink
{
    public TilePos from;
    public TilePos to;
    public INavigationCellLinker linker;

    public NavigationCellLink(TilePos from, TilePos to, INavigationCellLinker linker)
    {
        this.from = from;
        this.to = to;
        this.linker = linker;
    }
}

/// <summary>
/// Equals is not overridden, so the default value-type equality over the three ints applies; the
/// hash mixes them with a multiply-xor step.
/// </summary>
public struct PathingIslandReachabilityCapabilities
{
    public int from, to;
    public int capabilities;

    public PathingIslandReachabilityCapabilities(int from, int to, int capabilities)
    {
        this.from = from;
        this.to = to;
        this.capabilities = capabilities;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = (hash * 16777619) ^ from.GetHashCode();
            hash = (hash * 16777619) ^ to.GetHashCode();
            hash = (hash * 16777619) ^ capabilities.GetHashCode();
            return hash;
        }
    }
}

/// <summary>
/// A connected set of tiles, plus its outbound links grouped first by destination island and then
/// by the capability mask each link requires.
/// </summary>
public class PathingReachabilityIsland
{
    public HashSet<TilePos> tiles { get; private set; } = new HashSet<TilePos>();
    public Dictionary<int, Dictionary<int, List<NavigationCellLink>>> islandLinks { get; private set; } = new Dictionary<int, Dictionary<int, List<NavigationCellLink>>>();
    /// <summary>
    /// The last query id in which this island was visited; CanReach treats a match as already
    /// visited.
    /// </summary>
    private int islandLinkQuery;

    public void AddTile(TilePos tile)
    {
        tiles.Add(tile);
    }

    public int islandHoppingQuery { get; private set; }
    public int islandHoppingFromIsland { get; private set; } = -1;
    public TilePos islandHoppingEnterTile { get; private set; } = TilePos.Invalid;
    public float islandHoppingToCost { get; private set; }
    public float islandHoppingRemainingCost { get; private set; }
    public float islandHoppingTotalCost { get; private set; }

    /// <summary>
    /// A link with no linker needs capability 0, which any availCaps satisfies. The nested
    /// dictionary and list are created on first use.
    /// </summary>
    public void AddLink(int island, NavigationCellLink link)
    {
        var linkCap = 0;
        if (link.linker != null)
        {
            linkCap = link.linker.RequiredCapability(link.from, link.to);
        }

        var links = (List<NavigationCellLink>)null;
        if (islandLinks.TryGetValue(island, out var capsDict))
        {
            if (!capsDict.TryGetValue(linkCap, out links))
            {
                links = new List<NavigationCellLink>();
                capsDict[linkCap] = links;
            }
        }
        else
        {
            links = new List<NavigationCellLink>();
            capsDict = new Dictionary<int, List<NavigationCellLink>>();
            capsDict[linkCap] = links;
            islandLinks[island] = capsDict;
        }

        links.Add(link);
    }

    /// <summary>
    /// Returns false at once if this island was already visited in this query, so every search
    /// needs a new query id. Direct links to the target pass when all their required bits are
    /// present: with availCaps 7, a group keyed 4 passes (7 &amp; 4 == 4) and one keyed 8 does not.
    /// Failing a direct link, it recurses through linked islands not yet visited.
    /// </summary>
    public bool CanReach(int query, int island, out int usedCaps, int availCaps = 0)
    {
        usedCaps = 0;
        if (islandLinkQuery == query)
            return false;
        islandLinkQuery = query;

        if (islandLinks.TryGetValue(island, out var capsDict))
        {
            foreach (var capts in capsDict)
            {
                var caps = capts.Key;
                if ((availCaps & caps) != caps)
                    continue;
                usedCaps |= caps;
                return true; 
            }
        }

        foreach (var capsDict2 in islandLinks)
        {
            if (capsDict2.Key == island)
                continue;

            // Island keys index straight into the manager's island list.
            var navIsland = Manager<PathingManager>.Instance.lastReachabilityIslands[capsDict2.Key];
            if (navIsland.islandLinkQuery == query)
                continue;

            foreach (var capts in capsDict2.Value)
            {
                var caps = capts.Key;
                if ((availCaps & caps) != caps)
                    continue;

                // A failed recursive call has already marked navIsland as visited, so trying its
                // other capability groups would return false as well; the loop moves on to the
                // next island.
                if (!navIsland.CanReach(query, island, out var caps2, availCaps))
                    break;

                usedCaps |= caps2;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Records, for the hop search with this query id, which island and tile it was entered from
    /// and its costs; toCost 3 and remainingCost 5 give a total of 8.
    /// </summary>
    public void OpenForIslandHopping(int query, int fromIsland, TilePos enterTile, float toCost, float remainingCost)
    {
        islandHoppingQuery = query;
        islandHoppingFromIsland = fromIsland;
        islandHoppingEnterTile = enterTile;
        islandHoppingToCost = toCost;
        islandHoppingRemainingCost = remainingCost;
        islandHoppingTotalCost = toCost + remainingCost;
    }
}

/// <summary>
/// The answer to a blocking query: whether the tile is blocked, the cost of passing through it, and
/// the actor responsible, if any.
/// </summary>
public struct BlockingResult
{
    public bool blocked;
    public float cost;
    public Actor actor;

    public static BlockingResult Blocked = new BlockingResult(true);

    /// <summary>
    /// The cost is left at its default of 0, so IsClear is true for this value, whereas Blocked
    /// carries float.MaxValue.
    /// </summary>
    public static BlockingResult Clear = new BlockingResult { blocked = false };

    public BlockingResult(bool blocked, Actor actor = null)
    {
        this.blocked = blocked;
        this.actor = actor;
        this.cost = float.MaxValue;
    }

    public BlockingResult(bool blocked, bool open, Actor actor = null)
    {
        this.blocked = blocked;
        this.actor = actor;
        this.cost = float.MaxValue;
    }

    /// <summary>
    /// A cost result is never blocked, whatever the cost.
    /// </summary>
    public BlockingResult(float cost, Actor actor = null)
    {
        this.cost = cost;
        this.actor = actor;
        this.blocked = false;
    }

    /// <summary>
    /// A blocked side wins over an unblocked one. When both are blocked, rhs replaces an lhs that
    /// has no actor. Between unblocked results the higher cost wins and ties keep lhs: cost 2 |
    /// cost 5 gives 5.
    /// </summary>
    public static BlockingResult operator |(BlockingResult lhs, BlockingResult rhs)
    {
        if (lhs.blocked)
        {
            if (lhs.actor == null &&
                rhs.blocked)
                return rhs;
            return lhs;
        }
        if (rhs.blocked)
            return rhs;
        if (rhs.cost > lhs.cost)
            return rhs;
        return lhs;
    }

    /// <summary>
    /// Clear means unblocked with a cost of 0 or less; any positive cost, including float.MaxValue
    /// from the bool constructors, fails.
    /// </summary>
    public bool IsClear()
    {
        if (blocked)
            return false;
        if (cost > 0.0f)
            return false;
        return true;
    }
}

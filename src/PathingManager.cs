/*
 * Keeps the navigation grid for the whole map and answers movement questions against it. Three
 * arrays indexed by TileIndex hold one NavigationCell per tile and one NavigationWall per x face
 * and per z face. The Set, Add and Remove methods update these arrays and notify per-cell
 * observers, while IsBlocked, GetFloorAt, Sweep and MoveAlong read them to decide where bodies can
 * stand and move. Tick drives the slow work under per-tick budgets: PerformReachabilityQuery grows
 * islands of connected walkable cells in double-buffered lists, then two PathLane instances run
 * incremental A* searches. Island results feed reachability checks and island hopping before a
 * cell search starts, and the small flood searches near the end share the cellOpen list and
 * cellQuery stamp, so they must not interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

public partial class PathingManager : Manager<PathingManager>
{
    /// <summary>
    /// Capability flags for pathers. Walk is zero, so it adds no bit. Every other value is a
    /// distinct power of two, so a capability set is the bitwise OR of them; for example Jump |
    /// Climb is 5.
    /// </summary>
    public const int PathingCapabilities_Walk   = 0; 
    public const int PathingCapabilities_Jump   = 1; 
    public const int PathingCapabilities_Mantle = 2; 
    public const int PathingCapabilities_Climb  = 4; 
    public const int PathingCapabilities_DeployRope  = 8; 
    public const int PathingCapabilities_Bash = 16;

    // Paddings to avoid collisions
    public const float Skin = 0.01f;

    /// <summary>
    /// Upper bound on cells per reachability island. Reach stops adding plain-step neighbours once
    /// activeReachabilityIslandSize reaches it, so a connected walkable area of 1000 cells becomes
    /// at least four islands joined by island links.
    /// </summary>
    public const int IslandSize = 256;
    
    /// <summary>
    /// One cell per tile, indexed by TileIndex; the constructor stores each entry's own TilePos.
    /// Both path lanes hold this same array, so they must be pointed at it again through SetCells
    /// after a load, as Loaded does.
    /// </summary>
    [field: OctSaveIgnoreField] public NavigationCell[] cells { get; private set; }
    /// <summary>
    /// Wall slot for the face between a tile and its negative-x neighbour. IsBlocked reads the slot
    /// of the higher-x cell whether stepping +x or -x, and SetXWallBlocked notifies both cells that
    /// share the face.
    /// </summary>
    [field: OctSaveIgnoreField] public NavigationWall[] xWalls { get; private set; }
    /// <summary>
    /// Same layout for the face toward negative z. MoveAlong and Sweep also read these while moving
    /// along x, because a body whose extent covers two z rows straddles the z face inside the
    /// column ahead.
    /// </summary>
    [field: OctSaveIgnoreField] public NavigationWall[] zWalls { get; private set; }

    /// <summary>
    /// Number of the last finished reachability pass; zero until the first pass completes.
    /// SetWalkableTerrain does no island patching while it is zero.
    /// </summary>
    [field: OctSaveIgnoreField] public int lastReachabilityQuery { get; private set; }
    /// <summary>
    /// Number of the pass in progress. It equals lastReachabilityQuery when no pass is running,
    /// which is how PerformReachabilityQuery knows to start a new one; while a pass runs it is one
    /// higher.
    /// </summary>
    [field: OctSaveIgnoreField] public int activeReachabilityQuery { get; private set; }
    /// <summary>
    /// Cells placed in islands by the last finished pass. CloseNavSpot fails at once for reachable
    /// searches while this is zero.
    /// </summary>
    [field: OctSaveIgnoreField] public int lastReachableCount { get; private set; }
    /// <summary>
    /// Running count for the pass in progress, copied to lastReachableCount when the pass
    /// completes.
    /// </summary>
    [field: OctSaveIgnoreField] public int activeReachableCount { get; private set; }
    /// <summary>
    /// Cells added so far to the island being filled; compared against IslandSize and reset to zero
    /// for each new island.
    /// </summary>
    [field: OctSaveIgnoreField] public int activeReachabilityIslandSize { get; private set; }
    /// <summary>
    /// Cells waiting to start new islands: the surface cell of each interior column, plus far ends
    /// of links met during the pass. Entries are taken from the end, so link ends pushed during a
    /// pass are used before the remaining column seeds.
    /// </summary>
    [OctSaveIgnoreField] private List<TilePos> reachabilitySeeds = new List<TilePos>();
    /// <summary>
    /// Cells of the current island whose neighbours have not been stepped yet; removed from the
    /// front, so islands grow breadth first.
    /// </summary>
    [OctSaveIgnoreField] private List<TilePos> reachabilityQueue = new List<TilePos>();
    /// <summary>
    /// Cells reached by a plain step while the island was full, plus cells put here by
    /// SetWalkableTerrain. A cell leaves the set when Join places it in an island.
    /// </summary>
    [OctSaveIgnoreField] private HashSet<TilePos> reachabilityOpen = new HashSet<TilePos>();
    /// <summary>
    /// Links whose far cell had no island when they were seen; they are resolved into island links
    /// when the pass completes and the list is cleared.
    /// </summary>
    [OctSaveIgnoreField] private List<NavigationCellLink> reachabilityLinks = new List<NavigationCellLink>();
    /// <summary>
    /// Answers of CanReachIsland keyed by source island, target island and capabilities. Island
    /// numbers are only meaningful for one pass, so the cache is emptied when a pass completes and
    /// in ClearMap.
    /// </summary>
    [OctSaveIgnoreField] public Dictionary<PathingIslandReachabilityCapabilities, bool> reachabilityCache = new Dictionary<PathingIslandReachabilityCapabilities, bool>();

    /// <summary>
    /// Indexed by query number modulo 2. After a pass completes both properties below name the same
    /// list; starting a pass increments activeReachabilityQuery, so active switches to the other
    /// list and clears it, while lastReachabilityIslands keeps serving the finished islands.
    /// </summary>
    [OctSaveIgnoreField] private List<PathingReachabilityIsland>[] reachabilityIslands = new List<PathingReachabilityIsland>[2]; // Double buffer so we can look repeatedly for paths without dirtying reachability
    /// <summary>
    /// Gates the reachability step in Tick.
    /// </summary>
    [OctSaveIgnoreField] private bool performReachability = true;

    /// <summary>
    /// Stamp for island searches, advanced by CanReachIsland and SetupIntermediatePath before each
    /// search and handed to the islands, so hopping state left on an island by an earlier search
    /// counts as stale.
    /// </summary>
    [OctSaveIgnoreField] private int islandLinkQueries;
    
    /// <summary>
    /// Islands of the last finished pass; each cell's lastReachabilityIsland indexes into this
    /// list.
    /// </summary>
    public List<PathingReachabilityIsland> lastReachabilityIslands => reachabilityIslands[lastReachabilityQuery % 2];
    /// <summary>
    /// Islands of the pass being built; each cell's activeReachabilityIsland indexes into this list
    /// while its activeReachabilityQuery matches the pass.
    /// </summary>
    public List<PathingReachabilityIsland> activeReachabilityIslands => reachabilityIslands[activeReachabilityQuery % 2];

    /// <summary>
    /// Tiles visited by the latest IsEnclosed call, cleared at the start of each call. After an
    /// early false for a blocked or solid start it holds only that tile.
    /// </summary>
    [field: OctSaveIgnoreField] public HashSet<TilePos> enclosedWorkspace { get; private set; } = new HashSet<TilePos>();
    /// <summary>
    /// Every registered facet. Unlike the fields marked OctSaveIgnoreField it is saved with the
    /// manager, and ClearMap destroys everything in it.
    /// </summary>
    public List<PathingFacet> facets { get; private set; } = new List<PathingFacet>();

    /// <summary>
    /// Visualizers waiting to redraw. Tick redraws only the first one per tick, spreading redraws
    /// over frames, and DirtyVisualizer keeps the entries unique.
    /// </summary>
    [field: OctSaveIgnoreField] public List<PathingVisualizer> dirtyVisualizers { get; private set; } = new List<PathingVisualizer>();
    /// <summary>
    /// Freed visualizers kept for reuse by AllocVisualizer.
    /// </summary>
    [field: OctSaveIgnoreField] public List<PathingVisualizer> visualizerPool { get; private set; } = new List<PathingVisualizer>();
    /// <summary>
    /// Pool of cleared actor lists handed out by AllocBlockerList, so a line-of-sight test with an
    /// allowed target does not allocate a list each time.
    /// </summary>
    [OctSaveIgnoreField] private List<List<Actor>> blockerLists = new List<List<Actor>>();

    /// <summary>
    /// Debug island view, present only while the Islands debug entry is toggled on; Tick feeds it
    /// the island under the cursor.
    /// </summary>
    private PathingIslandVisualizer visualizer;

    // Path request lanes for long paths and short ones
    private PathLane fastLane;
    /// <summary>
    /// Receives requests whose straight distance exceeds 25 tiles, and fast-lane searches that did
    /// not finish within one 20-cell slice.
    /// </summary>
    private PathLane slowLane;
    /// <summary>
    /// Set once a map exists, generated or loaded, and cleared by ClearMap; Tick returns at once
    /// while it is false.
    /// </summary>
    private bool haveMap;

    /// <summary>
    /// Visit stamp for the flood searches near the end. Each search increments it and marks cells
    /// by writing it to cell.query, so marks from earlier searches become stale without clearing
    /// the array.
    /// </summary>
    [OctSaveIgnoreField] private int cellQuery = 0;
    
    /// <summary>
    /// Allocates the three per-tile arrays and writes each entry's position once, so later code can
    /// recover a tile from any slot. The lanes are created last because their constructors keep a
    /// reference to the filled cells array.
    /// </summary>
    public PathingManager()
    {
        this.cells = new NavigationCell[TileIndex.IndexCount];
        this.xWalls = new NavigationWall[TileIndex.IndexCount];
        this.zWalls = new NavigationWall[TileIndex.IndexCount];

        // Setup positions for every index
        for (int ix = 0; ix < TileIndex.IxCount; ++ix)
        {
            for (int iz = 0; iz < TileIndex.IzCount; ++iz)
            {
                for (int iy = 0; iy < TileIndex.IyCount; ++iy)
                {
                    // Each TileIndex maps to exactly one TilePos, and a tile's two wall slots take
                    // the same position as its cell.
                    TileIndex index = new TileIndex(ix, iy, iz);
                    TilePos tile = (TilePos) index;
                    cells[index].tile = tile;
                    xWalls[index].pos = tile;
                    zWalls[index].pos = tile;
                }
            }
        }

        // Both lanes search the same cells but each owns its own pathNodes, so a fast and a slow
        // search can be in progress at the same time without sharing node state.
        fastLane = new PathLane(cells);
        slowLane = new PathLane(cells);
        
        // Both island buffers are created up front because the active and last properties index
        // into them by query parity from the first call on.
        reachabilityIslands[0] = new List<PathingReachabilityIsland>();
        reachabilityIslands[1] = new List<PathingReachabilityIsland>();
    }

    /// <summary>
    /// Runs one incremental A* search at a time over the shared cells. Requests queue in
    /// pathRequests; Tick calls NewPather with the front request and then ProcessPath with a cell
    /// budget until the pather completes or fails. Node state lives in pathNodes and is stamped
    /// with pathQuery, so each search starts clean without clearing the array.
    /// </summary>
    private class PathLane : IPathLane, IOctSaveLoaded
    {
        /// <summary>
        /// Incremented by NewPather; a node whose query differs from it counts as unvisited in the
        /// current search.
        /// </summary>
        [OctSaveIgnoreField] public int pathQuery = 0;
        /// <summary>
        /// Pending pathers in arrival order; the front one is started when currentPather is empty.
        /// Saved with the lane, unlike the ignored fields.
        /// </summary>
        public List<PathingFacet> pathRequests { get; private set; } = new List<PathingFacet>();
        /// <summary>
        /// Cells expanded by the current search across all ProcessPath calls; reset when a search
        /// starts or its pather is removed.
        /// </summary>
        [OctSaveIgnoreField] public int totalCellsExamined;
        [OctSaveIgnoreField] private StreamWriter pathLog;
        [OctSaveIgnoreField] private Texture2D pathTex;

        /// <summary>
        /// Pather whose search is in progress, or null when the lane is idle. Tick starts the next
        /// request only while this is null.
        /// </summary>
        public PathingFacet currentPather;
        /// <summary>
        /// Not saved; PathingManager.Loaded restores it through SetCells.
        /// </summary>
        [OctSaveIgnoreField] public NavigationCell[] cells;
        
        public void SetCells(NavigationCell[] cells)
        {
            this.cells = cells;
        }
        
        /// <summary>
        /// Queues the facet and records this lane on it, which is how
        /// PathingManager.RemovePathRequest later finds the right lane.
        /// </summary>
        public void AddPathRequest(PathingFacet facet)
        {
            this.pathRequests.Add(facet);
            facet.SetLane(this);
        }

        /// <summary>
        /// Removing the pather being searched abandons its search: the counters, currentPather and
        /// the open list are reset so the next NewPather starts from nothing. Removing a pather
        /// that is only queued just drops it from the queue.
        /// </summary>
        public void RemovePathRequest(PathingFacet facet)
        {
            if (currentPather == facet)
            {
                totalCellsExamined = 0;
                currentPather = null;
                pathOpen.Clear();
            }

            this.pathRequests.Remove(facet);
            facet.SetLane(null);
        }

        /// <summary>
        /// Open set kept as a plain list and scanned linearly for the lowest total cost, so each
        /// expansion takes time in proportion to its length.
        /// </summary>
        [OctSaveIgnoreField] public List<TileIndex> pathOpen = new List<TileIndex>();
        /// <summary>
        /// One node per tile holding costs, parent, link used, open flag and visit stamp for this
        /// lane's search.
        /// </summary>
        [OctSaveIgnoreField] public PathNode[] pathNodes = new PathNode[TileIndex.IndexCount];

        /// <summary>
        /// Fills node positions once so pathNodes[i].pos always names the tile of slot i; the
        /// stored positions are what ProcessPath inserts as path points.
        /// </summary>
        public PathLane(NavigationCell[] cells)
        {
            this.cells = cells;
            
            // Setup positions for every index
            for (int ix = 0; ix < TileIndex.IxCount; ++ix)
            {
                for (int iz = 0; iz < TileIndex.IzCount; ++iz)
                {
                    for (int iy = 0; iy < TileIndex.IyCount; ++iy)
                    {
                        TileIndex index = new TileIndex(ix, iy, iz);
                        TilePos pos = (TilePos)index;
                        pathNodes[index].pos = pos;
                    }
                }
            }
        }
        
        /// <summary>
        /// Constructor used while loading; node positions are filled in Loaded instead.
        /// </summary>
        public PathLane(OctSaveInitializer initializer)
        {
        }

        /// <summary>
        /// Restores node positions after loading, the same way the main constructor does.
        /// </summary>
        public void Loaded()
        {
            // Setup positions for every index
            for (int ix = 0; ix < TileIndex.IxCount; ++ix)
            {
                for (int iz = 0; iz < TileIndex.IzCount; ++iz)
                {
                    for (int iy = 0; iy < TileIndex.IyCount; ++iy)
                    {
                        TileIndex index = new TileIndex(ix, iy, iz);
                        TilePos pos = (TilePos)index;
                        pathNodes[index].pos = pos;
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts a search for the pather. It finishes at once when start and goal tile match,
        /// fails at once when the start cell is in no island, unwalkable or blocked, and otherwise
        /// seeds the open list with the start node. Tick reads currentPather afterwards to tell
        /// whether a search is still running.
        /// </summary>
        public void NewPather(PathingFacet pather)
        {
            currentPather = pather;
            totalCellsExamined = 0;

            // Goal equals start: the single path point is the goal itself and no cells are
            // searched.
            if (currentPather.pathFrom == currentPather.pathTo)
            {
                currentPather.InsertPathPoint(currentPather.pathTo, null);
                currentPather.PathComplete(currentPather.pathTo);
                return;
            }

            TileIndex fromIndex = (TileIndex) currentPather.pathFrom;
            ref NavigationCell fromCell = ref cells[fromIndex];
            // Each of the three start checks ends the request with PathFailed before any node is
            // opened.
            if (fromCell.IsUnreachable())
            {
                currentPather.PathFailed();
                return;
            }
            
            if (!fromCell.IsWalkable(pather.actor, BlockingQuery.Movement))
            {
                currentPather.PathFailed();
                return;
            }
            
            if (fromCell.IsBlocked(pather.actor, BlockingQuery.Pathing, currentPather.pathFrom, TilePos.Zero, true).blocked)
            {
                currentPather.PathFailed();
                return;
            }

            // Only searches that must end on a listed tile, with pathWithinDist below 0.75, check
            // the goal in advance. The first acceptable tile that is walkable and reachable
            // decides: if none is, the request fails here; if it lies on another island,
            // SetupIntermediatePath plans island hops before the cell search starts.
            bool needIntermediatePath = true;
            int fromIsland = Manager<PathingManager>.Instance.GetPathingIsland(currentPather.pathFrom);
            if (currentPather.pathWithinDist < 0.75f)
            {
                bool acceptableReachable = false;
                // The loop stops at the first walkable and reachable tile, so later acceptable
                // tiles are never compared with the start island even if one of them shares it.
                for (int i = 0; i < currentPather.acceptablePos.Count; ++i)
                {
                    TilePos acceptablePos = currentPather.acceptablePos[i];
                    if (Manager<PathingManager>.Instance.IsWalkableAndReachable(currentPather.actor, acceptablePos))
                    {
                        
                        int acceptableIsland = Manager<PathingManager>.Instance.GetPathingIsland(acceptablePos);
                        if (fromIsland == acceptableIsland)
                        {
                            needIntermediatePath = false;
                        }
                        acceptableReachable = true;
                        break;
                    }
                }
                if (!acceptableReachable)
                {
                    currentPather.PathFailed();
                    return;
                }

                if (needIntermediatePath)
                {
                    // Island hopping is planned toward pather.pathTo, not toward the acceptable
                    // tile found above.
                    Manager<PathingManager>.Instance.SetupIntermediatePath(currentPather);
                }
            }
            
            // Clearing the open list and bumping pathQuery discards every node left by an earlier
            // search on this lane.
            pathOpen.Clear();

            ++pathQuery;
            // The start node is opened as its own parent, so from equals pos, which is how
            // ProcessPath recognises the end of the parent chain. Its cost so far is zero and its
            // estimate is ComputeFromCost to the goal.
            pathNodes[fromIndex].Open(currentPather.pathFrom, 0, PathingManager.ComputeFromCost(currentPather.pathFrom, currentPather.pathTo), pathQuery);
            pathOpen.Add((TileIndex)currentPather.pathFrom);
        }

        /// <summary>
        /// Expands up to cellLimit nodes of the current search and returns how many it expanded.
        /// The search ends inside this call when a finishing node is taken from the open list
        /// (PathComplete) or when the open list runs dry (PathFailed); otherwise its state stays in
        /// pathOpen and pathNodes for the next call.
        /// </summary>
        public int ProcessPath(int cellLimit)
        {
            int cellsExamined = 0;
            while (cellsExamined < cellLimit)
            {
                // Find open cell with smallest total cost
                if (pathOpen.Count == 0)
                {
                    // An empty open list with no pather means the lane is idle; with a pather it
                    // means every node reachable from the start was expanded without finishing.
                    if (currentPather == null)
                    {
                        break;
                    }
                    currentPather.PathFailed();
                    break;
                }
                
                TileIndex bestIndex = TileIndex.Invalid;
                int bestOpen = -1;
                float bestCost = float.MaxValue;
                // Linear scan for the lowest totalCost. Because the test is <=, a tie goes to the
                // later entry in the list. The chosen entry is removed from pathOpen here.
                void FindBest()
                {
                    for (int i = 0; i < pathOpen.Count; ++i)
                    {
                        TileIndex open = pathOpen[i];
                        ref PathNode openNode = ref pathNodes[open];
                        if (openNode.totalCost <= bestCost)
                        {
                            bestIndex = open;
                            bestOpen = i;
                            bestCost = openNode.totalCost;
                        }
                    }

                    pathOpen.RemoveAt(bestOpen);
                }
                
                FindBest();
                
                ref PathNode bestNode = ref pathNodes[bestIndex];

                ++cellsExamined;
                ++totalCellsExamined;
                // Each expansion is counted on the pather as well as in the lane totals.
                currentPather.IncrementCellsExamined();

                // A node finishes the search if it is one of the acceptable tiles, or if its
                // estimate to the goal (fromCost, the ComputeFromCost value) is within
                // pathWithinDist and a line-of-sight sweep from it reaches pathTo, with the target
                // actor not counting as an obstruction. With pathWithinDist 3, a node two tiles
                // straight along x from the goal has fromCost 2.4 and qualifies if the sweep is
                // clear.
                bool reachedTo = currentPather.acceptablePos.Contains(bestNode.pos);
                bool within = bestNode.fromCost <= currentPather.pathWithinDist;
                if (within)
                {
                    bool los = Manager<PathingManager>.Instance.LineOfSight(currentPather.actor, bestNode.pos, currentPather.pathTo, currentPather.pathTarget as Actor);
                    if (!los)
                    {
                        within = false;
                    }
                }
                if (reachedTo || within)
                {
                    // Points are inserted walking from the finishing node back toward the start.
                    // When finishing by distance rather than on an acceptable tile, pathTo goes in
                    // first and becomes the completion point.
                    TilePos completeTo = bestNode.pos;
                    if (!reachedTo)
                    {
                        currentPather.InsertPathPoint(currentPather.pathTo, null);
                        completeTo = currentPather.pathTo;
                    }
                    // Each node inserts its own tile with the link used to enter it, then moves to
                    // its parent. The start node is recognised by from == pos and is not inserted.
                    while (true)
                    {
                        if (bestNode.from == bestNode.pos)
                        {
                            break;
                        }

                        currentPather.InsertPathPoint(bestNode.pos, bestNode.linker);
                        TileIndex parentIndex = (TileIndex) bestNode.from;
                        bestNode = ref pathNodes[parentIndex];
                    }
                    // PathComplete is skipped if currentPather was cleared while the points were
                    // inserted.
                    if (currentPather == null)
                    {
                        break;
                    }
                    
                    currentPather.PathComplete(completeTo);
                    break;
                }

                // The eight horizontal neighbours are tried first, each step adjusted by
                // FollowRamp for a ramp in this cell, then the cell's links.
                ref NavigationCell bestCell = ref cells[bestIndex];
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.PosX));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.NegX));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.PosZ));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.NegZ));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.PosXPosZ));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.PosXNegZ));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.NegXPosZ));
                TrySearch(ref bestNode, bestCell.FollowRamp(StepDirection.NegXNegZ));
                if (bestCell.links != null)
                {
                    // Links are followed unless the far cell is blocked for this pather. The
                    // linker prices the move for this pather, and a price of float.MaxValue means
                    // the pather cannot use the link.
                    foreach (NavigationCellLink link in bestCell.links)
                    {
                        TileIndex linkedIndex = (TileIndex) link.to;
                        ref NavigationCell linkedCell = ref cells[linkedIndex];
                        
                        if (linkedCell.IsBlocked(currentPather.actor, BlockingQuery.Pathing, bestNode.pos, TilePos.Zero, true).blocked)
                        {
                            continue;
                        }

                        float cost = link.linker.LinkCost(currentPather, bestNode.pos, (TilePos)linkedIndex);
                        if (cost >= float.MaxValue)
                        {
                            continue;
                        }
                        TrySearch(ref bestNode, (TilePos)linkedIndex, cost, link.linker);
                    }
                }
                // Marks the node closed; TrySearch reopens it if a cheaper route reaches it later.
                bestNode.open = false;
            }

            return cellsExamined;
        }
        
        /// <summary>
        /// Tries a grid step from parent. Blocking is tested from the parent with ignoreFrom set,
        /// so the parent's own cell is not tested again, and the target is lowered by ResolveNavPos
        /// when it is the marker cell above a ramp. The step cost is its horizontal length, 1 along
        /// an axis and about 1.414 diagonally, plus any cost carried by the non-blocking result;
        /// climbing a level adds nothing.
        /// </summary>
        private void TrySearch(ref PathNode parent, StepDirection step)
        {
            var deltaPos = (TilePos)step;
            TilePos nextPos = parent.pos + deltaPos;
            // A step off the map is skipped before any blocking test.
            if (!nextPos.IsInBounds())
            {
                return;
            }

            BlockingResult blocked = Manager<PathingManager>.Instance.IsBlocked(currentPather.actor, BlockingQuery.Pathing, parent.pos, step, true, false, true);
            if (blocked.blocked)
            {
                return;
            }

            nextPos = Manager<PathingManager>.Instance.ResolveNavPos(nextPos, null);

            deltaPos.y = 0;
            float cost = deltaPos.magnitude + blocked.cost;
            TrySearch(ref parent, nextPos, cost, null);
        }

        /// <summary>
        /// Relaxes one edge. A node not yet touched in this search is opened with the parent's cost
        /// plus the edge cost and its estimate to the goal. A node already touched is updated only
        /// if the new cost is lower, and goes back on the open list if it had been closed; its
        /// estimate is kept. With parent cost 4, edge 1.414 and node cost 6, the node takes this
        /// parent at 5.414.
        /// </summary>
        private void TrySearch(ref PathNode parent, TilePos pos, float cost, INavigationCellLinker linker)
        {
            // The position is resolved again so every route into a ramp top lands on the same
            // node.
            TileIndex nextIndex = (TileIndex) Manager<PathingManager>.Instance.ResolveNavPos(pos, null);
            ref PathNode nextNode = ref pathNodes[nextIndex];
            if (nextNode.query == pathQuery)
            {
                // Better path existing
                if (parent.toCost + cost < nextNode.toCost)
                {
                    if (!nextNode.open)
                    {
                        pathOpen.Add(nextIndex);
                    }
                    nextNode.Open(parent.pos, parent.toCost + cost, nextNode.fromCost, pathQuery, linker);
                }
            }
            else
            {
                nextNode.Open(parent.pos, parent.toCost + cost, PathingManager.ComputeFromCost(pos, currentPather.pathTo), pathQuery, linker);
                pathOpen.Add(nextIndex);
            }
        }
    }

    /// <summary>
    /// Queues a visualizer for redraw at most once; Tick redraws one queued visualizer per tick.
    /// </summary>
    public void DirtyVisualizer(PathingVisualizer visualizer)
    {
        if (!this.dirtyVisualizers.Contains(visualizer))
        {
            this.dirtyVisualizers.Add(visualizer);
        }
    }

    /// <summary>
    /// Takes the first pooled visualizer or, when the pool is empty, creates a new PathVis object
    /// at the origin under the manager's transform.
    /// </summary>
    public PathingVisualizer AllocVisualizer()
    {
        if (this.visualizerPool.Count == 0)
        {
            PathingVisualizer visualizer = new GameObject("PathVis")
            {
                transform =
                {
                    position = Vector3.zero,
                    parent = ManagerBehavior.Instance.transform,
                }
            }.AddComponent<PathingVisualizer>();

            return visualizer;
        }

        PathingVisualizer poolVis = this.visualizerPool[0];
        this.visualizerPool.RemoveAt(0);
        return poolVis;
    }

    /// <summary>
    /// Returns a visualizer to the pool and drops any redraw still pending for it.
    /// </summary>
    public void FreeVisualizer(PathingVisualizer vis)
    {
        this.dirtyVisualizers.Remove(vis);
        this.visualizerPool.Add(vis);
    }

    /// <summary>
    /// Hands out a pooled list or a new one. Pooled lists are empty because FreeBlockerList clears
    /// them before storing them.
    /// </summary>
    public List<Actor> AllocBlockerList()
    {
        if (this.blockerLists.Count > 0)
        {
            List<Actor> result = this.blockerLists[0];
            this.blockerLists.RemoveAt(0);
            return result;
        }
        return new List<Actor>();
    }

    public void FreeBlockerList(List<Actor> blockerList)
    {
        blockerList.Clear();
        this.blockerLists.Add(blockerList);
    }

    public void AddFacet(PathingFacet facet)
    {
        this.facets.Add(facet);
    }

    public void RemoveFacet(PathingFacet facet)
    {
        this.facets.Remove(facet);
    }

    /// <summary>
    /// Routes a request by straight distance between pathFrom and pathTo: more than 25 tiles goes
    /// to the slow lane, the rest to the fast lane. From (0,0,0), a goal at (20,0,20) is about 28.3
    /// away and goes slow, while (15,0,15) is about 21.2 away and goes fast.
    /// </summary>
    public void AddPathRequest(PathingFacet facet)
    {
        bool isLong = (facet.pathTo - facet.pathFrom).magnitude > 25f;
        if (isLong)
        {
            this.slowLane.AddPathRequest(facet);
            return;
        }
        
        this.fastLane.AddPathRequest(facet);
    }

    /// <summary>
    /// Removes the request from whichever lane AddPathRequest recorded on the facet.
    /// </summary>
    public void RemovePathRequest(PathingFacet facet)
    {
        ((PathLane) facet.lane).RemovePathRequest(facet);
    }

    /// <summary>
    /// Registers the Paths visibility category, whose callback refreshes selected characters, and a
    /// Pathing debug tab with a non-modal Islands entry that toggles the island visualizer.
    /// </summary>
    public override void BeginInitialization()
    {
        base.BeginInitialization();
        
        Manager<PropManager>.Instance.AddVisibileCategory("Paths", true, UpdatePathVisualizationForSelected);
        TabToolEntry debugTab = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Pathing", null);
        new TabToolEntry(Manager<ToolsManager>.Instance.debug, debugTab, null, "Islands", null).SetModal(false).AddActivatedCallback(ToggleIslands);
    }

    /// <summary>
    /// Marks the map present so Tick starts reachability and path work.
    /// </summary>
    public override void GenerateMap()
    {
        base.GenerateMap();
        this.haveMap = true;
    }

    /// <summary>
    /// Destroys all facets, resets every cell and all reachability state, then marks the map absent
    /// so Tick stops.
    /// </summary>
    public override void ClearMap()
    {
        // Runs from the end so facets that leave the list while being destroyed do not shift
        // entries still to be visited.
        for (int i = this.facets.Count - 1; i >= 0; --i)
        {
            this.facets[i].Destroy();
        }

        for (int ix = 0; ix < TileIndex.IxCount; ++ix)
        {
            for (int iz = 0; iz < TileIndex.IzCount; ++iz)
            {
                for (int iy = 0; iy < TileIndex.IyCount; ++iy)
                {
                    TileIndex index = new TileIndex(ix, iy, iz);
                    this.cells[index].Reset();
                }
            }
        }
        // Setting both query numbers to zero makes them equal, so the next
        // PerformReachabilityQuery starts a fresh pass, and SetWalkableTerrain skips island
        // patching until that pass completes.
        this.lastReachableCount = this.activeReachableCount = 0;
        this.lastReachabilityQuery = this.activeReachabilityQuery = 0;
        this.activeReachabilityIslandSize = 0;
        this.reachabilityIslands[0].Clear();
        this.reachabilityIslands[1].Clear();
        this.reachabilitySeeds.Clear();
        this.reachabilityQueue.Clear();
        this.reachabilityOpen.Clear();
        this.reachabilityLinks.Clear();
        this.reachabilityCache.Clear();

        this.haveMap = false;
        base.ResetGame();
    }

    /// <summary>
    /// After a load the map exists again, and the lanes, whose cells field is not saved, are
    /// pointed back at this manager's cells.
    /// </summary>
    public override void Loaded()
    {
        base.Loaded();

        this.haveMap = true;
        
        fastLane.SetCells(cells);
        slowLane.SetCells(cells);
    }

    /// <summary>
    /// Creates the island visualizer under the manager object, or destroys the existing one.
    /// </summary>
    private void ToggleIslands()
    {
        if (this.visualizer == null)
        {
            GameObject obj = new GameObject();
            obj.transform.SetParent(ManagerBehavior.Instance.transform, false);
            this.visualizer = obj.AddComponent<PathingIslandVisualizer>();
        }
        else
        {
            UnityEngine.Object.Destroy(visualizer.gameObject);
            this.visualizer = null;
        }
    }

    /// <summary>
    /// Distance estimate used as the A* heuristic and in island hopping. The shorter horizontal
    /// axis is priced as diagonal steps at 1.4, the rest of the longer axis as straight steps at
    /// 1.2, and each level of height at 1.4. Delta (5, 2, 3) gives 1.4*3 + 1.2*2 + 1.4*2 = 9.4. A
    /// straight step costs 1 in the lanes, so the estimate can exceed the true remaining cost,
    /// which draws the search toward the goal.
    /// </summary>
    public static float ComputeFromCost(TilePos from, TilePos to)
    {
        TilePos delta = to - from;
        float dx = Mathf.Abs(delta.x);
        float dz = Mathf.Abs(delta.z);
        if (dx > dz)
        {
            return 1.4f * dz + 1.2f * (dx - dz) + 1.4f * Mathf.Abs(delta.y);
        }

        return 1.4f * dx + 1.2f * (dz - dx) + 1.4f * Mathf.Abs(delta.y);
    }

    /// <summary>
    /// Refreshes the UI of every selected actor, but only when the first selected object is a
    /// character; each selection is cast to ActorBehavior by the loop.
    /// </summary>
    public void UpdatePathVisualizationForSelected()
    {
        if (SelectionManager.Instance.selected.Count > 0 && SelectionManager.Instance.selected[0] is CharacterBehavior)
        {
            foreach (ActorBehavior character in SelectionManager.Instance.selected)
            {
                character.RefreshUI();
            }
        }
    }

    /// <summary>
    /// Line of sight in which toActor, if given, does not count as an obstruction. The temporary
    /// list comes from the pool and goes back before the result is returned.
    /// </summary>
    public bool LineOfSight(Actor actor, Vector3 from, Vector3 to, Actor toActor = null)
    {
        List<Actor> blockerList = AllocBlockerList();
        if (toActor != null)
        {
            blockerList.Add(toActor);
        }
        bool result = LineOfSight(actor, from, to, blockerList);
        FreeBlockerList(blockerList);
        return result;
    }
    
    /// <summary>
    /// Sweeps a probe of radius 0.1 from from toward to with the LineOfSight query. Sight holds
    /// when the sweep ends within Skin of the target, or when the first actor that stopped it is in
    /// blockerList.
    /// </summary>
    public bool LineOfSight(Actor actor, Vector3 from, Vector3 to, List<Actor> blockerList)
    {
        if (Sweep(actor, from, ref to, 0.1f, out Actor blocker, BlockingQuery.LineOfSight, Skin))
        {
            return true;
        }
        
        if (blockerList != null && blockerList.Contains(blocker))
        {
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Finds the floor at or below pos, descending one unit per recursive call until something
    /// supports the position. Within a tile it checks water, blocking actors, quarter-tile props,
    /// props, hollow terrain below, then any non-empty terrain tile, and result reports what was
    /// hit.
    /// </summary>
    public float GetFloorBelow(Actor actor, Vector3 pos, BlockingQuery query, out BlockingResult result)
    {
        result = BlockingResult.Clear;
        int floor = OctoberMath.FloorToInt(pos.y);
        // At or above the top of the map no checks are made and the search just descends.
        if (floor < TilePos.MaxY)
        {
            // Bottom limit of the recursion below y = -16: the integer height is returned with a
            // blocked result rather than a surface.
            if (floor < -16)
            {
                result = BlockingResult.Blocked;
                return floor;
            }
            TilePos posTile = (TilePos) ResolveNavPos(pos, null, BlockingQuery.Pathing);
            // Water counts as a floor 0.75 above the tile base.
            if (Manager<WaterManager>.Instance.WaterAt((TileIndex)posTile))
            {
                result = BlockingResult.Blocked;
                pos = posTile;
                pos.y += 0.75f;
                return pos.y;
            }

            TileIndex index = (TileIndex) posTile;
            ref NavigationCell cell = ref cells[index];

            // Blocking actors count only when the actor asks for them, which a null actor always
            // does. Results accumulate with |=, and the first actor that blocks supplies the
            // height.
            if (actor == null || actor.FloorHeightIncludeBlockers)
            {
                if (cell.blocked > 0)
                {
                    foreach (Actor blocker in cell.blockers)
                    {
                        result |= blocker.IsBlocking(actor, query, posTile, TilePos.StepYNeg);
                        if (result.blocked)
                        {
                            return blocker.FloorHeight(pos);
                        }
                    }
                }
            }
            
            if (actor == null || actor.FloorHeightIncludeQtrProps)
            {
                // The quarter of the tile under pos selects which quarter-prop list is checked.
                QtrTilePos qtrPos = (QtrTilePos) pos;

                if (cell.qtrProps != null)
                {
                    List<QtrTilePropActor> qtrTileBlockers = cell.qtrProps[qtrPos.qtr];
                    if (qtrTileBlockers != null)
                    {
                        foreach (QtrTilePropActor blocker in qtrTileBlockers)
                        {
                            result |= blocker.IsBlocking(actor, query, posTile, TilePos.StepYNeg);
                            if (result.blocked)
                            {
                                return blocker.FloorHeight(pos);
                            }
                        }
                    }
                }
            }

            // Camera queries pass includeProps false and report the tile base height instead of
            // the prop's own floor height.
            if (query == BlockingQuery.Camera)
            {
                PropActor floorProp = cell.Prop(actor, query, posTile, TilePos.StepYNeg, false, true, true);
                if (floorProp != null)
                {
                    result = new BlockingResult(true, floorProp);
                    return posTile.y;
                }
            }
            else
            {
                PropActor floorProp = cell.Prop(actor, query, posTile, TilePos.StepYNeg, actor == null || actor.FloorHeightIncludeProps, true, true);
                if (floorProp != null)
                {
                    result = new BlockingResult(true, floorProp);
                    return floorProp.FloorHeight(pos);
                }
            }

            // When the tile below pos is hollow, the terrain floor of this tile is used.
            TilePos belowPos = (TilePos) pos;
            belowPos.y -= 1;
            if (Manager<TerrainManager>.Instance.TileType(belowPos) == TerrainTileType.Hollow)
            {
                float terrainFloorHeight = Manager<TerrainManager>.Instance.FloorHeight(posTile, query == BlockingQuery.Camera);
                return terrainFloorHeight;
            }
            
            // Solid terrain in this tile caps the floor at the tile top: in tile y = 4 a terrain
            // floor of 4.6 is returned as is, while anything above 5 is cut to 5.
            if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow(posTile))
            {
                float terrainFloorHeight = Manager<TerrainManager>.Instance.FloorHeight(posTile, query == BlockingQuery.Camera);
                float terrainPosHeight = (float) (posTile.y + 1);
                float floorHeight = Mathf.Min(terrainFloorHeight, terrainPosHeight);
                return floorHeight;
            }
        }

        // Nothing supports the position in this tile, so the search repeats one unit lower.
        return this.GetFloorBelow(actor, pos - Vector3.up, query, out result);
    }

    /// <summary>
    /// Floor height within the single tile holding pos, without descending. Checks run in the order
    /// blocking actors, quarter props, props, water, walkable terrain, then terrain tiles. If none
    /// applies, the integer height is returned with a clear result; below y = -16 it returns -16
    /// clear.
    /// </summary>
    public float GetFloorAt(Actor actor, Vector3 pos, out BlockingResult result, BlockingQuery query = BlockingQuery.Movement)
    {
        int floor = OctoberMath.FloorToInt(pos.y);
        if (floor < -16)
        {
            result = BlockingResult.Clear;
            return -16;
        }
        // Unlike GetFloorBelow, the position is resolved with the caller's actor and query, so a
        // ramp-top marker moves the lookup to the ramp cell below.
        TilePos posTile = (TilePos) ResolveNavPos(pos, actor, query);

        TileIndex index = (TileIndex) posTile;
        ref NavigationCell cell = ref cells[index];

        if (actor == null || actor.FloorHeightIncludeBlockers)
        {
            if (cell.blocked > 0)
            {
                foreach (Actor blocker in cell.blockers)
                {
                    if (blocker.IsBlocking(actor, query, posTile, TilePos.StepYNeg).blocked)
                    {
                        result = new BlockingResult(true, blocker);
                        return blocker.FloorHeight(pos);
                    }
                }
            }
        }
        
        if (actor == null || actor.FloorHeightIncludeQtrProps)
        {
            QtrTilePos qtrPos = (QtrTilePos) pos;

            if (cell.qtrProps != null)
            {
                List<QtrTilePropActor> qtrTileBlockers = cell.qtrProps[qtrPos.qtr];
                if (qtrTileBlockers != null)
                {
                    foreach (QtrTilePropActor blocker in qtrTileBlockers)
                    {
                        // This test passes the tile of pos directly rather than the resolved tile.
                        if (blocker.IsBlocking(actor, query, (TilePos) pos, TilePos.StepYNeg).blocked)
                        {
                            result = new BlockingResult(true, blocker);
                            return blocker.FloorHeight(pos);
                        }
                    }
                }
            }
        }

        PropActor floorProp = cell.Prop(actor, query, posTile, TilePos.StepYNeg, actor == null || actor.FloorHeightIncludeProps, true, true);
        if (floorProp != null)
        {
            result = new BlockingResult(true, floorProp);
            return floorProp.FloorHeight(pos);
        }
        
        if (Manager<WaterManager>.Instance.WaterAt((TileIndex) posTile))
        {
            result = BlockingResult.Blocked;
            pos = posTile;
            pos.y += 0.75f;
            return pos.y;
        }
        
        // Walkable terrain reports the terrain surface at pos as a blocking floor.
        if (cell.walkableTerrain)
        {
            result = BlockingResult.Blocked;
            return Manager<TerrainManager>.Instance.FloorHeight(pos, false);
        }
        
        // For terrain tiles other than the default type, a hollow tile takes its floor from the
        // tile below and a non-empty one from the surface at pos.
        if (Manager<TerrainManager>.Instance.TileType(posTile) != default(TerrainTileType))
        {
            TilePos belowPos = (TilePos) pos;
            belowPos.y -= 1;
            if (Manager<TerrainManager>.Instance.TileType(posTile) == TerrainTileType.Hollow)
            {
                float terrainFloorHeight = Manager<TerrainManager>.Instance.FloorHeight(belowPos, false);
                result = BlockingResult.Blocked;
                return terrainFloorHeight;
            }
            
            if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow(posTile))
            {
                float terrainFloorHeight = Manager<TerrainManager>.Instance.FloorHeight(pos, false);
                result = BlockingResult.Blocked;
                return terrainFloorHeight;
            }
        }
        
        // No floor in this tile: the integer part of pos.y comes back with a clear result, so
        // callers must check result to know whether a floor was found.
        result = BlockingResult.Clear;
        return floor;
    }

    /// <summary>
    /// Surface normal at pos for sloped cells. A cell with no high corners is flat and gets
    /// straight up. Otherwise each corner is lifted by one where the cell marks it high, a normal
    /// is taken at each corner from the two edges leaving it, and the four normals are blended by
    /// pos's offset within the tile.
    /// </summary>
    public Vector3 FloorNormalAt(Vector3 pos)
    {
        TilePos cornerPos = (TilePos) ResolveNavPos(pos, null, BlockingQuery.Pathing);

        TileIndex index = (TileIndex) cornerPos;
        ref NavigationCell cell = ref cells[index];

        if (cell.highCorners == 0)
        {
            return Vector3.up;
        }
        
        // Cross product of the two normalised edges leaving pt0; the order of the arguments passed
        // below decides which way it points.
        Vector3 CornerNormal(Vector3 pt0, Vector3 pt1, Vector3 pt2)
        {
            Vector3 c1 = (pt2 - pt0).normalized;
            return Vector3.Cross((pt1 - pt0).normalized, c1);
        }

        // Each byte mask passed to CornerHigh selects the corner named by the variable it fills.
        Vector3 cornerNegNeg = OctoberUtils.WithY(OctoberUtils.NegXNegZ(pos), cornerPos.y + (cell.CornerHigh(0b11000000) == NavigationCell.Corner.High ? 1 : 0));
        Vector3 cornerNegPos = OctoberUtils.WithY(OctoberUtils.NegXPosZ(pos), cornerPos.y + (cell.CornerHigh(0b00001100) == NavigationCell.Corner.High ? 1 : 0));
        Vector3 cornerPosNeg = OctoberUtils.WithY(OctoberUtils.PosXNegZ(pos), cornerPos.y + (cell.CornerHigh(0b00110000) == NavigationCell.Corner.High ? 1 : 0));
        Vector3 cornerPosPos = OctoberUtils.WithY(OctoberUtils.PosXPosZ(pos), cornerPos.y + (cell.CornerHigh(0b00000011) == NavigationCell.Corner.High ? 1 : 0));

        Vector3 normalNegNeg = CornerNormal(cornerNegNeg, cornerNegPos, cornerPosNeg);
        Vector3 normalPosNeg = CornerNormal(cornerPosNeg, cornerNegNeg, cornerPosPos);
        Vector3 normalNegPos = CornerNormal(cornerNegPos, cornerPosPos, cornerNegNeg);
        Vector3 normalPosPos = CornerNormal(cornerPosPos, cornerPosNeg, cornerNegPos);

        // Offsets of pos inside its tile, 0 to 1 on each axis, used as the blend weights.
        float cellUnitX = pos.x - cornerPos.x;
        float cellUnitZ = pos.z - cornerPos.z;

        Vector3 normalX = Vector3.Lerp(normalNegNeg, normalPosNeg, cellUnitX);
        Vector3 normalZ = Vector3.Lerp(normalNegPos, normalPosPos, cellUnitX);
        return Vector3.Lerp(normalX, normalZ, cellUnitZ);
    }

    /// <summary>
    /// Reads the island state of the cell nearest tilePos inside the map, each coordinate clamped
    /// to one inside the bounds. A position with x = MinX - 5 reads the cell at MinX + 1, so
    /// callers may pass positions off the map.
    /// </summary>
    public bool IsUnreachable(TilePos tilePos)
    {
        if (tilePos.x <= TilePos.MinX)
        {
            tilePos.x = TilePos.MinX + 1;
        }

        if (tilePos.x >= TilePos.MaxX)
        {
            tilePos.x = TilePos.MaxX - 1;
        }

        if (tilePos.z <= TilePos.MinZ)
        {
            tilePos.z = TilePos.MinZ + 1;
        }

        if (tilePos.z >= TilePos.MaxZ)
        {
            tilePos.z = TilePos.MaxZ - 1;
        }
        
        if (tilePos.y <= TilePos.MinY)
        {
            tilePos.y = TilePos.MinY + 1;
        }

        if (tilePos.y >= TilePos.MaxY)
        {
            tilePos.y = TilePos.MaxY - 1;
        }
        
        TileIndex index = (TileIndex) tilePos;
        return this.cells[index].IsUnreachable();
    }
    
    /// <summary>
    /// Height of the walking surface at pos as tile base plus 0 to 1. Eight specific corner
    /// patterns use a curved profile; every other pattern, flat cells included, uses bilinear
    /// interpolation of the corner heights.
    /// </summary>
    public float InterpRamp(Vector3 pos)
    {
        TilePos tilePos = (TilePos) pos;
        TileIndex index = (TileIndex) tilePos;
        
        ref NavigationCell cell = ref this.cells[index];

        // In the curved cases atan2 of the two in-tile offsets gives an angle from 0 to π/2, which
        // is scaled to 0..1, raised by 0.1 and capped at 1. For case 0b01001100 at offsets (0.5,
        // 0.5), atan2(0.5, 0.5) is π/4, giving 0.5 + 0.1 = 0.6 above the tile base.
        switch (cell.highCorners)
        {
            case 0b11100000:
            {
                float angle = Mathf.Atan2(1f - (pos.x - tilePos.x), (pos.z - tilePos.z));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b01001100:
            {
                float angle = Mathf.Atan2((pos.z - tilePos.z), (pos.x - tilePos.x));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b00001011:
            {
                float angle = Mathf.Atan2((pos.x - tilePos.x), 1f - (pos.z - tilePos.z));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b00110001:
            {
                float angle = Mathf.Atan2(1f - (pos.z - tilePos.z), 1f - (pos.x - tilePos.x));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b10110000:
            {
                float angle = Mathf.Atan2((pos.x - tilePos.x), (pos.z - tilePos.z));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b11000100:
            {
                float angle = Mathf.Atan2(1 - (pos.z - tilePos.z), (pos.x - tilePos.x));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b00001110:
            {
                float angle = Mathf.Atan2(1f - (pos.x - tilePos.x), 1f - (pos.z - tilePos.z));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            case 0b00010011:
            {
                float angle = Mathf.Atan2((pos.z - tilePos.z), 1f - (pos.x - tilePos.x));
                return tilePos.y + Mathf.Min(angle / (Mathf.PI/2f) + 0.1f, 1.0f);
            }
            // Bilinear blend: negN runs along the low-z edge and posN along the high-z edge, both
            // by the x offset, then the two are blended by the z offset. If only the corner
            // selected by 0b00000011 reads high, offsets (0.5, 0.5) give negN 0, posN 0.5 and a
            // height of 0.25.
            default:
            {
                float horizontal = pos.x - tilePos.x;
                float vertical = pos.z - tilePos.z;
                float negN = Mathf.Lerp((cell.CornerHigh(0b11000000) == NavigationCell.Corner.High ? 1 : 0), (cell.CornerHigh(0b00110000) == NavigationCell.Corner.High ? 1 : 0), horizontal);
                float posN = Mathf.Lerp((cell.CornerHigh(0b00001100) == NavigationCell.Corner.High ? 1 : 0), (cell.CornerHigh(0b00000011) == NavigationCell.Corner.High ? 1 : 0), horizontal);
                float lerp = Mathf.Lerp(negN, posN, vertical);
                return tilePos.y + lerp;
            }
        }
    }

    /// <summary>
    /// Slides a round body of the given radius horizontally from from by delta, stopping at blocked
    /// cell edges and walls, and returns whether it arrived within Skin of the request. Motion is
    /// taken one axis and at most one tile at a time, the axis with more remaining distance first;
    /// a blocked axis is pinned while the other keeps sliding and is retried after the body enters
    /// a new tile. delta becomes the actual movement and blocker the first actor met on the axis
    /// that stopped last.
    /// </summary>
    public bool MoveAlong(Actor actor, Vector3 from, float radius, float walkableRadius, ref Vector3 delta, out Actor blocker, BlockingQuery query = BlockingQuery.Movement)
    {
        blocker = null;

        // Only whole levels of height change are requested: delta.y becomes the difference of
        // integer floors, so from y 2.8 with delta.y 0.5 it becomes 1. The actual height along the
        // way comes from InterpRamp.
        delta.y = OctoberMath.FloorToInt(from.y + delta.y) - OctoberMath.FloorToInt(from.y);
        
        Vector3 originalDelta = delta;
        Vector3 goalPos = from + delta;
        Vector3 mePos = from;
        // Body height in tiles; a character of scale 1.6 rounds to 2 and is tested across two
        // levels.
        int height = 1;
        if (actor is Character character)
        {
            height = Mathf.RoundToInt(character.type.scale);
        }

        bool xCollided = false;
        bool zCollided = false;
        // Each pass moves one axis; the loop ends when both axes are pinned or no horizontal
        // distance remains.
        while (!xCollided || !zCollided)
        {
            // Recomputed every pass because the previous pass may have moved the body into another
            // tile.
            TilePos originalTilePos = (TilePos) mePos;

            Vector3 mePosDelta = goalPos - mePos;
            mePosDelta.y = 0;
            if (xCollided)
            {
                mePosDelta.x = 0;
            }

            if (zCollided)
            {
                mePosDelta.z = 0;
            }

            if (mePosDelta.magnitude == 0)
            {
                break;
            }
            
            float absX = Mathf.Abs(mePosDelta.x);
            float absZ = Mathf.Abs(mePosDelta.z);
            if (absX > absZ)
            {
                if (mePosDelta.x > 0)
                {
                    // The leading edge plus Skin tells whether this move reaches the next x
                    // column. Radius 0.3 at x 4.5 moving 0.25 gives floor(5.06) = 5, so the column
                    // at x = 5 is tested.
                    int crossedXCell = OctoberMath.FloorToInt(mePos.x + mePosDelta.x + radius + Skin);
                    if (crossedXCell > originalTilePos.x)
                    {
                        // Rows covered by the body's extent in z; a body near a z edge spans two
                        // rows, and each one is tested.
                        int minZ = OctoberMath.FloorToInt(mePos.z - radius);
                        int maxZ = OctoberMath.FloorToInt(mePos.z + radius);
                        for (int iz = minZ; iz <= maxZ; ++iz)
                        {
                            // A row beside the current one is tested one level up when the current
                            // cell ramps up toward it, using the RampFromDelta bits 0b00001000 for
                            // negative z and 0b00000100 for positive z.
                            int y = originalTilePos.y;
                            if (iz < originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00001000))
                                {
                                    ++y;
                                }
                            }
                            else if (iz > originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00000100))
                                {
                                    ++y;
                                }
                            }
                            
                            TilePos nextTilePos = new TilePos(originalTilePos.x, y, iz);
                            // Walkability is tested here only when walkableRadius is at least the
                            // body radius; otherwise a smaller walkable circle is tested
                            // separately below, so the body may overhang unwalkable ground by
                            // radius minus walkableRadius.
                            BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.PosX, false, true, walkableRadius >= radius);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                xCollided = true;
                                // Pins the leading edge Skin short of the next column: with radius
                                // 0.3 in the tile at x 4 the body stops at x 4.69.
                                mePos.x = originalTilePos.x + (1f - radius - Skin);
                                mePos.y = InterpRamp(mePos);
                                break;
                            }
                        }

                        // A body spanning two rows also straddles the z-facing wall between them
                        // in the column ahead; that wall is checked at every level of the body's
                        // height.
                        if (!xCollided && minZ != maxZ)
                        {
                            for (int h = 0; h < height; ++h)
                            {
                                var testPos2 = new TilePos(originalTilePos.x, originalTilePos.y + h, maxZ);
                                TileIndex testIndex2 = (TileIndex) (testPos2 + TilePos.StepXPos);
                                BlockingResult result2 = zWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepXPos);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }
                                    xCollided = true;
                                    mePos.x = originalTilePos.x + (1f - radius - Skin);
                                    mePos.y = InterpRamp(mePos);
                                }
                            }
                        }

                        // Second test for the walkable core: a circle of walkableRadius must not
                        // cross into a blocked or unwalkable column, and on a hit it stops Skin
                        // short using the smaller radius.
                        if (!xCollided && walkableRadius < radius)
                        {
                            crossedXCell = OctoberMath.FloorToInt(mePos.x + mePosDelta.x + walkableRadius + Skin);
                            if (crossedXCell > originalTilePos.x)
                            {
                                minZ = OctoberMath.FloorToInt(mePos.z - walkableRadius);
                                maxZ = OctoberMath.FloorToInt(mePos.z + walkableRadius);
                                for (int iz = minZ; iz <= maxZ; ++iz)
                                {
                                    int y = originalTilePos.y;
                                    if (iz < originalTilePos.z)
                                    {
                                        if (IsRamp(originalTilePos, 0b00001000))
                                        {
                                            ++y;
                                        }
                                    }
                                    else if (iz > originalTilePos.z)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000100))
                                        {
                                            ++y;
                                        }
                                    }
                            
                                    TilePos nextTilePos = new TilePos(originalTilePos.x, y, iz);
                                    BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.PosX, false, true);

                                    if (result.blocked)
                                    {
                                        if (blocker == null)
                                        {
                                            blocker = result.actor;
                                        }
                                        xCollided = true;
                                        mePos.x = originalTilePos.x + (1f - walkableRadius - Skin);
                                        mePos.y = InterpRamp(mePos);
                                        break;
                                    }
                                }
                            }
                        }
                        
                        // Clear to advance: the move is limited to one tile per pass so every
                        // column crossed gets tested.
                        if (!xCollided)
                        {
                            mePos.x += Mathf.Min(1, mePosDelta.x);
                            TilePos testPos = (TilePos) mePos;
                            // On entering a new column, leaving a cell that ramps up toward +x
                            // lifts the body a level, while entering a ramp-top marker cell with
                            // no floor prop drops it onto the ramp below. InterpRamp then sets the
                            // exact surface height.
                            if (testPos.x != originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000001))
                                {
                                    mePos.y = originalTilePos.y + 1;
                                }
                                else if (IsRamp(testPos, 0b10000000) && GetFloorProp(actor, testPos, query) == null)
                                {
                                    mePos.y = testPos.y - 1;
                                }
                            }
                            mePos.y = InterpRamp(mePos);

                            // A new tile may free the other axis, so its collision flag and the
                            // reported blocker are cleared.
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        // Moving within the tile. While the body still reaches past the negative-x
                        // edge, x below tile + radius + Skin, the z axis is unpinned so it is
                        // retried after this move.
                        if (mePos.x < originalTilePos.x + Skin + radius)
                        {
                            zCollided = false;
                            blocker = null;
                        }
                        mePos.x += mePosDelta.x;
                        mePos.y = InterpRamp(mePos);
                    }
                }
                else
                {
                    // Negative x mirrors the positive branch: the leading edge is x - radius -
                    // Skin, and a hit pins the body at tile + radius + Skin.
                    int crossedXCell = OctoberMath.FloorToInt(mePos.x + mePosDelta.x - radius - Skin);
                    if (crossedXCell < originalTilePos.x)
                    {
                        int minZ = OctoberMath.FloorToInt(mePos.z - radius);
                        int maxZ = OctoberMath.FloorToInt(mePos.z + radius);
                        for (int iz = minZ; iz <= maxZ; ++iz)
                        {
                            int y = originalTilePos.y;
                            if (iz < originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00001000))
                                {
                                    ++y;
                                }
                            }
                            else if (iz > originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00000100))
                                {
                                    ++y;
                                }
                            }
                            
                            TilePos nextTilePos = new TilePos(originalTilePos.x, y, iz);
                            BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.NegX, false, true, walkableRadius >= radius);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                xCollided = true;
                                mePos.x = originalTilePos.x + radius + Skin;
                                mePos.y = InterpRamp(mePos);
                                break;
                            }
                        }

                        // Same straddle check, against the z-facing wall of the column behind.
                        if (!xCollided && minZ != maxZ)
                        {
                            for (int h = 0; h < height; ++h)
                            {
                                var testPos2 = new TilePos(originalTilePos.x, originalTilePos.y + h, maxZ);
                                TileIndex testIndex2 = (TileIndex) (testPos2 + TilePos.StepXNeg);
                                BlockingResult result2 = zWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepXNeg);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }
                                    xCollided = true;
                                    mePos.x = originalTilePos.x + radius + Skin;
                                    mePos.y = InterpRamp(mePos);
                                }
                            }
                        }
                        
                        if (!xCollided && walkableRadius < radius)
                        {
                            crossedXCell = OctoberMath.FloorToInt(mePos.x + mePosDelta.x - walkableRadius - Skin);
                            if (crossedXCell < originalTilePos.x)
                            {
                                minZ = OctoberMath.FloorToInt(mePos.z - walkableRadius);
                                maxZ = OctoberMath.FloorToInt(mePos.z + walkableRadius);
                                for (int iz = minZ; iz <= maxZ; ++iz)
                                {
                                    int y = originalTilePos.y;
                                    if (iz < originalTilePos.z)
                                    {
                                        if (IsRamp(originalTilePos, 0b00001000))
                                        {
                                            ++y;
                                        }
                                    }
                                    else if (iz > originalTilePos.z)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000100))
                                        {
                                            ++y;
                                        }
                                    }
                            
                                    TilePos nextTilePos = new TilePos(originalTilePos.x, y, iz);
                                    BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.NegX, false, true, true);

                                    if (result.blocked)
                                    {
                                        if (blocker == null)
                                        {
                                            blocker = result.actor;
                                        }
                                        xCollided = true;
                                        mePos.x = originalTilePos.x + walkableRadius + Skin;
                                        mePos.y = InterpRamp(mePos);
                                        break;
                                    }
                                }
                            }
                        }

                        if (!xCollided)
                        {
                            // Advance at most one tile; leaving a cell that ramps up toward -x
                            // lifts the body a level.
                            mePos.x += Mathf.Max(-1, mePosDelta.x);
                            TilePos testPos = (TilePos) mePos;
                            if (testPos.x != originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000010))
                                {
                                    mePos.y = originalTilePos.y + 1;
                                }
                                else if (IsRamp(testPos, 0b10000000) && GetFloorProp(actor, testPos, query) == null)
                                {
                                    mePos.y = testPos.y - 1;
                                }
                            }
                            mePos.y = InterpRamp(mePos);
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        // Unpins z while the body still reaches past the positive-x edge of its
                        // tile.
                        if (mePos.x > originalTilePos.x + 1 - Skin - radius)
                        {
                            zCollided = false;
                            blocker = null;
                        }
                        mePos.x += mePosDelta.x;
                        mePos.y = InterpRamp(mePos);
                    }
                }
            }
            else if (!zCollided)
            {
                // The z axis mirrors the x axis with roles swapped: columns beside the current one
                // are tested a level up beside an x ramp (0b00000010 for negative x, 0b00000001
                // for positive x), and the straddle check uses the x-facing walls.
                if (mePosDelta.z > 0)
                {
                    int crossedZCell = OctoberMath.FloorToInt(mePos.z + mePosDelta.z + radius + Skin);
                    if (crossedZCell > originalTilePos.z)
                    {
                        int minX = OctoberMath.FloorToInt(mePos.x - radius);
                        int maxX = OctoberMath.FloorToInt(mePos.x + radius);
                        for (int ix = minX; ix <= maxX; ++ix)
                        {
                            int y = originalTilePos.y;
                            if (ix < originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000010))
                                {
                                    ++y;
                                }
                            }
                            else if (ix > originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000001))
                                {
                                    ++y;
                                }
                            }
                            
                            TilePos nextTilePos = new TilePos(ix, y, originalTilePos.z);
                            BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.PosZ, false, true, walkableRadius >= radius);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                zCollided = true;
                                mePos.z = originalTilePos.z + (1f - radius - Skin);
                                mePos.y = InterpRamp(mePos);
                                break;
                            }
                        }
                        
                        // Straddle check for a body spanning two columns: the x-facing wall
                        // between them in the row ahead, at every level of the body.
                        if (!zCollided && minX != maxX)
                        {
                            for (int h = 0; h < height; ++h)
                            {
                                var testPos2 = new TilePos(maxX, originalTilePos.y + h, originalTilePos.z);
                                TileIndex testIndex2 = (TileIndex) (testPos2 + TilePos.StepZPos);
                                BlockingResult result2 = xWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepZPos);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }
                                    zCollided = true;
                                    mePos.z = originalTilePos.z + (1f - radius - Skin);
                                    mePos.y = InterpRamp(mePos);
                                }
                            }
                        }
                        if (!zCollided && walkableRadius < radius)
                        {
                            crossedZCell = OctoberMath.FloorToInt(mePos.z + mePosDelta.z + walkableRadius + Skin);
                            if (crossedZCell > originalTilePos.z)
                            {
                                minX = OctoberMath.FloorToInt(mePos.x - walkableRadius);
                                maxX = OctoberMath.FloorToInt(mePos.x + walkableRadius);
                                for (int ix = minX; ix <= maxX; ++ix)
                                {
                                    int y = originalTilePos.y;
                                    if (ix < originalTilePos.x)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000010))
                                        {
                                            ++y;
                                        }
                                    }
                                    else if (ix > originalTilePos.x)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000001))
                                        {
                                            ++y;
                                        }
                                    }
                            
                                    TilePos nextTilePos = new TilePos(ix, y, originalTilePos.z);
                                    BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.PosZ, false, true, true);

                                    if (result.blocked)
                                    {
                                        if (blocker == null)
                                        {
                                            blocker = result.actor;
                                        }
                                        zCollided = true;
                                        mePos.z = originalTilePos.z + (1f - walkableRadius - Skin);
                                        mePos.y = InterpRamp(mePos);
                                        break;
                                    }
                                }
                            }
                        }

                        if (!zCollided)
                        {
                            // Advance at most one tile; leaving a cell that ramps up toward +z
                            // lifts the body a level.
                            mePos.z += Mathf.Min(1, mePosDelta.z);
                            TilePos testPos = (TilePos) mePos;
                            if (testPos.z != originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00000100))
                                {
                                    mePos.y = originalTilePos.y + 1;
                                }
                                else if (IsRamp(testPos, 0b10000000) && GetFloorProp(actor, testPos, query) == null)
                                {
                                    mePos.y = testPos.y - 1;
                                }
                            }
                            mePos.y = InterpRamp(mePos);
                            xCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        if (mePos.z < originalTilePos.z + Skin + radius)
                        {
                            xCollided = false;
                            blocker = null;
                        }
                        mePos.z += mePosDelta.z;
                        mePos.y = InterpRamp(mePos);
                    }
                }
                else
                {
                    // Negative z mirrors the positive branch: leading edge z - radius - Skin,
                    // pinned at tile + radius + Skin.
                    int crossedZCell = OctoberMath.FloorToInt(mePos.z + mePosDelta.z - radius - Skin);
                    if (crossedZCell < originalTilePos.z)
                    {
                        int minX = OctoberMath.FloorToInt(mePos.x - radius);
                        int maxX = OctoberMath.FloorToInt(mePos.x + radius);
                        for (int ix = minX; ix <= maxX; ++ix)
                        {
                            int y = originalTilePos.y;
                            if (ix < originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000010))
                                {
                                    ++y;
                                }
                            }
                            else if (ix > originalTilePos.x)
                            {
                                if (IsRamp(originalTilePos, 0b00000001))
                                {
                                    ++y;
                                }
                            }
                            
                            TilePos nextTilePos = new TilePos(ix, y, originalTilePos.z);
                            BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.NegZ, false, true, walkableRadius >= radius);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                zCollided = true;
                                mePos.z = originalTilePos.z + radius + Skin;
                                mePos.y = InterpRamp(mePos);
                                break;
                            }
                        }
                        
                        if (!zCollided && minX != maxX)
                        {
                            for (int h = 0; h < height; ++h)
                            {
                                var testPos2 = new TilePos(maxX, originalTilePos.y + h, originalTilePos.z);
                                TileIndex testIndex2 = (TileIndex) (testPos2 + TilePos.StepZNeg);
                                BlockingResult result2 = xWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepZNeg);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }
                                    zCollided = true;
                                    mePos.z = originalTilePos.z + radius + Skin;
                                    mePos.y = InterpRamp(mePos);
                                }
                            }
                        }
                        if (!zCollided && walkableRadius < radius)
                        {
                            crossedZCell = OctoberMath.FloorToInt(mePos.z + mePosDelta.z - walkableRadius - Skin);
                            if (crossedZCell < originalTilePos.z)
                            {
                                minX = OctoberMath.FloorToInt(mePos.x - walkableRadius);
                                maxX = OctoberMath.FloorToInt(mePos.x + walkableRadius);
                                for (int ix = minX; ix <= maxX; ++ix)
                                {
                                    int y = originalTilePos.y;
                                    if (ix < originalTilePos.x)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000010))
                                        {
                                            ++y;
                                        }
                                    }
                                    else if (ix > originalTilePos.x)
                                    {
                                        if (IsRamp(originalTilePos, 0b00000001))
                                        {
                                            ++y;
                                        }
                                    }
                            
                                    TilePos nextTilePos = new TilePos(ix, y, originalTilePos.z);
                                    BlockingResult result = IsBlocked(actor, height, query, nextTilePos, StepDirection.NegZ, false, true, true);

                                    if (result.blocked)
                                    {
                                        if (blocker == null)
                                        {
                                            blocker = result.actor;
                                        }
                                        zCollided = true;
                                        mePos.z = originalTilePos.z + walkableRadius + Skin;
                                        mePos.y = InterpRamp(mePos);
                                        break;
                                    }
                                }
                            }
                        }

                        if (!zCollided)
                        {
                            // Leaving a cell that ramps up toward -z lifts the body a level.
                            mePos.z += Mathf.Max(-1, mePosDelta.z);
                            TilePos testPos = (TilePos) mePos;
                            if (testPos.z != originalTilePos.z)
                            {
                                if (IsRamp(originalTilePos, 0b00001000))
                                {
                                    mePos.y = originalTilePos.y + 1;
                                }
                                else if (IsRamp(testPos, 0b10000000) && GetFloorProp(actor, testPos, query) == null)
                                {
                                    mePos.y = testPos.y - 1;
                                }
                            }
                            mePos.y = InterpRamp(mePos);
                            xCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        if (mePos.z > originalTilePos.z + 1 - Skin - radius)
                        {
                            xCollided = false;
                            blocker = null;
                        }
                        mePos.z += mePosDelta.z;
                        mePos.y = InterpRamp(mePos);
                    }
                }
            }
        }

        // delta becomes the movement actually made. Arrival is judged with the height change
        // reduced to whole levels, as delta.y was at the start, so ramp heights along the way do
        // not count against it.
        delta = mePos - from;
        Vector3 overshootDelta = delta;
        overshootDelta.y = (OctoberMath.FloorToInt(mePos.y) - OctoberMath.FloorToInt(from.y));
        return (overshootDelta - originalDelta).magnitude < Skin;
    }

    /// <summary>
    /// Sweep without reporting the blocker.
    /// </summary>
    public bool Sweep(Actor actor, Vector3 from, ref Vector3 to, float radius, BlockingQuery query = BlockingQuery.Movement, float threshold = 0.01f)
    {
        return Sweep(actor, from, ref to, radius, out Actor _, query, threshold);
    }
    
    /// <summary>
    /// Moves a small probe from from toward to through the grid, vertical motion included, stopping
    /// at blocked cells and walls. Like MoveAlong it moves the axis with the most remaining
    /// distance, at most one tile per pass, and keeps blocked axes pinned until the probe enters a
    /// new tile. to is overwritten with where the probe stopped, and the result says whether that
    /// is within threshold of the target.
    /// </summary>
    public bool Sweep(Actor actor, Vector3 from, ref Vector3 to, float radius, out Actor blocker, BlockingQuery query = BlockingQuery.Movement, float threshold = 0.01f)
    {
        Vector3 me = from;
        blocker = null;

        bool xCollided = false;
        bool yCollided = false;
        bool zCollided = false;
        // Ends when all three axes are pinned or no distance remains.
        while (!xCollided || !yCollided || !zCollided)
        {
            TilePos originalTilePos = (TilePos) me;

            Vector3 meDelta = to - me;
            if (xCollided)
            {
                meDelta.x = 0;
            }

            if (yCollided)
            {
                meDelta.y = 0;
            }

            if (zCollided)
            {
                meDelta.z = 0;
            }

            if (meDelta.magnitude == 0)
            {
                break;
            }
            
            float absX = Mathf.Abs(meDelta.x);
            float absY = Mathf.Abs(meDelta.y);
            float absZ = Mathf.Abs(meDelta.z);
            // Vertical motion goes first when it is larger than both horizontal components.
            if (absY > absX && absY > absZ)
            {
                if (meDelta.y > 0)
                {
                    int crossedYCell = OctoberMath.FloorToInt(me.y + meDelta.y + radius + Skin);
                    if (crossedYCell > originalTilePos.y)
                    {
                        // Every column under the probe's x and z extent is tested for a step up;
                        // one blocked column pins y.
                        int minX = OctoberMath.FloorToInt(me.x - radius);
                        int maxX = OctoberMath.FloorToInt(me.x + radius);
                        // The loops stop as soon as y is pinned.
                        for (int ix = minX; ix <= maxX && !yCollided; ++ix)
                        {
                            int minZ = OctoberMath.FloorToInt(me.z - radius);
                            int maxZ = OctoberMath.FloorToInt(me.z + radius);
                            for (int iz = minZ; iz <= maxZ && !yCollided; ++iz)
                            {
                                var testPos = new TilePos(ix, originalTilePos.y, iz);
                                BlockingResult result = this.IsBlocked(actor, query, testPos, StepDirection.PosY, false, false, true);

                                if (result.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result.actor;
                                    }
                                    yCollided = true;
                                    // Keeps the probe below the ceiling of this tile, allowing for
                                    // two radii and Skin.
                                    me.y = originalTilePos.y + (1f - radius - radius - Skin);
                                }
                            }
                        }
                        
                        if (!yCollided)
                        {
                            // Crossing a level frees both horizontal axes again.
                            me.y += Mathf.Min(1, meDelta.y);
                            xCollided = false;
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        me.y += meDelta.y;
                    }
                }
                else
                {
                    // Moving down: the probe's lower edge is tested against the floor of this
                    // tile.
                    int crossedYCell = OctoberMath.FloorToInt(me.y + meDelta.y - radius - Skin);
                    if (crossedYCell < originalTilePos.y)
                    {
                        int minX = OctoberMath.FloorToInt(me.x - radius);
                        int maxX = OctoberMath.FloorToInt(me.x + radius);
                        for (int ix = minX; ix <= maxX && !yCollided; ++ix) {
                            int minZ = OctoberMath.FloorToInt(me.z - radius);
                            int maxZ = OctoberMath.FloorToInt(me.z + radius);
                            for (int iz = minZ; iz <= maxZ && !yCollided; ++iz)
                            {
                                var testPos = new TilePos(ix, originalTilePos.y, iz);
                                var result = this.IsBlocked(actor, query, testPos, StepDirection.NegY, false, false, true);

                                if (result.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result.actor;
                                    }
                                    yCollided = true;
                                    // Rests the probe Skin above the tile base.
                                    me.y = originalTilePos.y + Skin;
                                }
                            }
                        }

                        if (!yCollided)
                        {
                            me.y += Mathf.Max(-1, meDelta.y);
                            xCollided = false;
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        me.y += meDelta.y;
                    }
                }
            }
            else if (absX > absZ)
            {
                // X motion follows MoveAlong's scheme without ramps: the rows under the probe's z
                // extent are tested, then the z-facing wall it straddles.
                if (meDelta.x > 0)
                {
                    int crossedXCell = OctoberMath.FloorToInt(me.x + meDelta.x + radius + Skin);
                    if (crossedXCell > originalTilePos.x)
                    {
                        int minZ = OctoberMath.FloorToInt(me.z - radius);
                        int maxZ = OctoberMath.FloorToInt(me.z + radius);
                        for (int iz = minZ; iz <= maxZ; ++iz)
                        {
                            var testPos = new TilePos(originalTilePos.x, originalTilePos.y, iz);
                            BlockingResult result = this.IsBlocked(actor, query, testPos, StepDirection.PosX, false, false, true);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                xCollided = true;
                                break;
                            }
                        }
                        
                        if (!xCollided && minZ != maxZ)
                        {
                            var testPos2 = new TilePos(originalTilePos.x, originalTilePos.y, maxZ) + TilePos.StepXPos;
                            TileIndex testIndex2 = (TileIndex) testPos2;
                            BlockingResult result2 = this.zWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepXPos);
                            if (result2.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result2.actor;
                                }
                                xCollided = true;
                                me.x = originalTilePos.x + (1f - radius - Skin);
                            }
                        }
                        if (!xCollided)
                        {
                            me.x += Mathf.Min(1, meDelta.x);
                            yCollided = false;
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        // Unpins the other axes while the probe still reaches past the negative-x
                        // edge of its tile.
                        if (me.x < originalTilePos.x + Skin + radius)
                        {
                            yCollided = false;
                            zCollided = false;
                            blocker = null;
                        }

                        me.x += meDelta.x;
                    }
                }
                else
                {
                    int crossedXCell = OctoberMath.FloorToInt(me.x + meDelta.x - radius - Skin);
                    if (crossedXCell < originalTilePos.x)
                    {
                        int minZ = OctoberMath.FloorToInt(me.z - radius);
                        int maxZ = OctoberMath.FloorToInt(me.z + radius);
                        for (int iz = minZ; iz <= maxZ; ++iz)
                        {
                            var testPos = new TilePos(originalTilePos.x, originalTilePos.y, iz);
                            BlockingResult result = this.IsBlocked(actor, query, testPos, StepDirection.NegX, false, false, true);

                            if (result.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result.actor;
                                }
                                xCollided = true;
                                me.x = originalTilePos.x + radius + Skin;
                                break;
                            }
                        }
                        
                        if (!xCollided && minZ != maxZ)
                        {
                            var testPos2 = new TilePos(originalTilePos.x, originalTilePos.y, maxZ) + TilePos.StepXNeg;
                            TileIndex testIndex2 = (TileIndex) testPos2;
                            BlockingResult result2 = this.zWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepXNeg);
                            if (result2.blocked)
                            {
                                if (blocker == null)
                                {
                                    blocker = result2.actor;
                                }
                                xCollided = true;
                                me.x = originalTilePos.x + radius + Skin;
                            }
                        }

                        if (!xCollided)
                        {
                            me.x += Mathf.Max(-1, meDelta.x);
                            yCollided = false;
                            zCollided = false;
                            blocker = null;
                        }
                    }
                    else
                    {
                        if (me.x > originalTilePos.x + 1 - Skin - radius)
                        {
                            yCollided = false;
                            zCollided = false;
                            blocker = null;
                        }

                        me.x += meDelta.x;
                    }
                }
            }
            else
            {
                if (!zCollided)
                {
                    if (meDelta.z > 0)
                    {
                        // Z motion mirrors the x case, with the x-facing walls used for the
                        // straddle check.
                        int crossedZCell = OctoberMath.FloorToInt(me.z + meDelta.z + radius + Skin);
                        if (crossedZCell > originalTilePos.z)
                        {
                            int minX = OctoberMath.FloorToInt(me.x - radius);
                            int maxX = OctoberMath.FloorToInt(me.x + radius);
                            for (int ix = minX; ix <= maxX; ++ix)
                            {
                                var testPos = new TilePos(ix, originalTilePos.y, originalTilePos.z);
                                BlockingResult result = this.IsBlocked(actor, query, testPos, StepDirection.PosZ, false,
                                    false, true);

                                if (result.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result.actor;
                                    }

                                    zCollided = true;
                                    me.z = originalTilePos.z + (1f - radius - Skin);
                                    break;
                                }
                            }
                            
                            if (!zCollided && minX != maxX)
                            {
                                var testPos2 = new TilePos(maxX, originalTilePos.y, originalTilePos.z) + TilePos.StepZPos;
                                TileIndex testIndex2 = (TileIndex) testPos2;
                                BlockingResult result2 = this.xWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepZPos);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }
                                    zCollided = true;
                                    me.z = originalTilePos.z + (1f - radius - Skin);
                                }
                            }

                            if (!zCollided)
                            {
                                me.z += Mathf.Min(1, meDelta.z);
                                xCollided = false;
                                yCollided = false;
                                blocker = null;
                            }
                        }
                        else
                        {
                            if (me.z < originalTilePos.z + Skin + radius)
                            {
                                xCollided = false;
                                yCollided = false;
                                blocker = null;
                            }

                            me.z += meDelta.z;
                        }
                    }
                    else
                    {
                        int crossedZCell = OctoberMath.FloorToInt(me.z + meDelta.z - radius - Skin);
                        if (crossedZCell < originalTilePos.z)
                        {
                            int minX = OctoberMath.FloorToInt(me.x - radius);
                            int maxX = OctoberMath.FloorToInt(me.x + radius);
                            for (int ix = minX; ix <= maxX; ++ix)
                            {
                                var testPos = new TilePos(ix, originalTilePos.y, originalTilePos.z);
                                var result = this.IsBlocked(actor, query, testPos, StepDirection.NegZ, false, false, true);

                                if (result.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result.actor;
                                    }
                                    zCollided = true;
                                    me.z = originalTilePos.z + radius + Skin;
                                    break;
                                }
                            }
                            
                            if (!zCollided && minX != maxX)
                            {
                                var testPos2 = new TilePos(maxX, originalTilePos.y, originalTilePos.z) +
                                               TilePos.StepZNeg;
                                TileIndex testIndex2 = (TileIndex) testPos2;
                                var result2 =
                                    this.xWalls[testIndex2].IsBlocked(actor, query, testPos2, TilePos.StepZNeg);
                                if (result2.blocked)
                                {
                                    if (blocker == null)
                                    {
                                        blocker = result2.actor;
                                    }

                                    zCollided = true;
                                    me.z = originalTilePos.z + radius + Skin;
                                }
                            }

                            if (!zCollided)
                            {
                                me.z += Mathf.Max(-1, meDelta.z);
                                xCollided = false;
                                yCollided = false;
                                blocker = null;
                            }
                        }
                        else
                        {
                            if (me.z > originalTilePos.z + 1 - Skin - radius)
                            {
                                xCollided = false;
                                yCollided = false;
                                blocker = null;
                            }

                            me.z += meDelta.z;
                        }
                    }
                }
            }
        }

        // Remaining distance to the target, measured with DiffIgnoreFloorHeight; to is then set to
        // the stopping point.
        float dist = OctoberMath.DiffIgnoreFloorHeight(to, me).magnitude;
        to = me;
        return dist <= threshold;
    }

    /// <summary>
    /// Tells whether open space continues from from into its neighbour along the first non-zero
    /// axis of delta, checked in the order x, y, z; IsEnclosed spreads through it. Sideways, the
    /// shared wall, the neighbour's blockers and its terrain must all be clear. Upward, the cell
    /// above must be free of blockers, props and solid terrain, and neither a hollow tile nor a
    /// ramp prop at from may be in the way.
    /// </summary>
    public bool IsContiguous(BlockingQuery query, TilePos from, TilePos delta)
    {
        if (delta.x > 0)
        {
            TileIndex posCell = (TileIndex) from;
            posCell.ix += 1;
            // The wall for the face toward +x is stored on the neighbour's slot.
            var xResult = xWalls[posCell].IsBlocked(null, query, from, delta);
            if (xResult.blocked)
            {
                return false;
            }
            var cellResult = cells[posCell].IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }
            if (Manager<TerrainManager>.Instance.TileType((TilePos) posCell) == TerrainTileType.Full)
            {
                return false;
            }
        }
        else if (delta.x < 0)
        {
            TileIndex negCell = (TileIndex) from;
            negCell.ix -= 1;
            // nextCell is from's own index, because the face toward -x lives on from's slot.
            TileIndex nextCell = negCell;
            nextCell.ix += 1;
            var xResult = xWalls[nextCell].IsBlocked(null, query, from, delta);
            if (xResult.blocked)
            {
                return false;
            }
            var cellResult = cells[negCell].IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }
            if (Manager<TerrainManager>.Instance.TileType((TilePos) negCell) == TerrainTileType.Full)
            {
                return false;
            }
        }
        else if (delta.y > 0)
        {
            if (Manager<TerrainManager>.Instance.TileType((TilePos) from) == TerrainTileType.Hollow)
            {
                return false;
            }
            
            TileIndex posCell = (TileIndex) from;
            // A ramp prop in from closes the way up even when the tile above is open.
            if (cells[posCell].Prop(null, query, from, delta, true, true, true) is RampPropActor)
            {
                return false;
            }
            posCell.iy += 1;
            ref NavigationCell cell = ref cells[posCell];
            var cellResult = cell.IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }

            if (cell.Prop(null, query, from, delta, true, true, true) != null)
            {
                return false;
            }

            if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) posCell))
            {
                return false;
            }
        }
        else if (delta.y < 0)
        {
            TileIndex fromCell = (TileIndex) from;

            if (cells[fromCell].Prop(null, query, from, delta, true, true, true) != null)
            {
                return false;
            }

            fromCell.iy -= 1;
            ref NavigationCell cell = ref cells[fromCell];
            var cellResult = cell.IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }
            
            if (cell.Prop(null, query, from, delta, true, true, true) is RampPropActor)
            {
                return false;
            }
            
            if (Manager<TerrainManager>.Instance.TileType((TilePos) fromCell) is TerrainTileType.Empty or TerrainTileType.Hollow)
            {
                return false;
            }
        }
        else if (delta.z > 0)
        {
            TileIndex posCell = (TileIndex) from;
            posCell.iz += 1;
            var zResult = zWalls[posCell].IsBlocked(null, query, from, delta);
            if (zResult.blocked)
            {
                return false;
            }
            var cellResult = cells[posCell].IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }
            
            if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) posCell))
            {
                return false;
            }
        }
        else if (delta.z < 0)
        {
            TileIndex negCell = (TileIndex) from;
            negCell.iz -= 1;
            TileIndex nextCell = negCell;
            nextCell.iz += 1;
            var zResult = zWalls[nextCell].IsBlocked(null, query, from, delta);
            if (zResult.blocked)
            {
                return false;
            }
            var cellResult = cells[negCell].IsBlocked(null, query, from, delta, true);
            if (cellResult.blocked)
            {
                return false;
            }
            if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) negCell))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Flood-fills open space from pos through IsContiguous steps in six directions and reports
    /// whether it stays bounded. It fails as soon as the fill leaves the map or holds more than
    /// limit tiles, and a blocked or solid start is not enclosed. The tiles reached are left in
    /// enclosedWorkspace.
    /// </summary>
    public bool IsEnclosed(BlockingQuery query, TilePos pos)
    {
        enclosedWorkspace.Clear();
        TileIndex index = (TileIndex) pos;
        if (cells[index].IsBlocked(null, query, pos, TilePos.Zero, true).blocked)
        {
            enclosedWorkspace.Add(pos);
            return false;
        }

        if (Manager<TerrainManager>.Instance.TileType(pos) == TerrainTileType.Full)
        {
            enclosedWorkspace.Add(pos);
            return false;
        }

        // Size limit for an enclosed space: 144 tiles, or 400 for the Indoors query. The check
        // runs before each child, so a sealed space of exactly 144 tiles still passes while one of
        // 145 fails.
        int limit = 144;
        if (query == BlockingQuery.Indoors)
        {
            limit = 400;
        }
        
        bool enclosed = true;
        // Recursive depth-first fill whose depth can grow to about the limit; once enclosed is
        // false, every pending child returns at once.
        void ProcessTile(TilePos tile)
        {
            if (enclosedWorkspace.Contains(tile))
            {
                return;
            }

            enclosedWorkspace.Add(tile);
            
            void ProcessChild(TilePos delta)
            {
                if (!enclosed)
                {
                    return;
                }
                
                TilePos child = tile + delta;
                if (enclosedWorkspace.Count > limit)
                {
                    enclosed = false;
                    return;
                }
                if (!child.IsInBounds())
                {
                    enclosed = false;
                    return;
                }

                if (!IsContiguous(query, tile, delta))
                {
                    return;
                }

                ProcessTile(child);
            }
            
            ProcessChild(new TilePos(0, 1, 0));
            ProcessChild(new TilePos(1, 0, 0));
            ProcessChild(new TilePos(-1, 0, 0));
            ProcessChild(new TilePos(0, -1, 0));
            ProcessChild(new TilePos(0, 0, 1));
            ProcessChild(new TilePos(0, 0, -1));
        }
        ProcessTile(pos);

        return enclosed;
    }

    /// <summary>
    /// Overload that takes the body height from a character's scale rounded to whole tiles, and
    /// uses 1 for other actors.
    /// </summary>
    public BlockingResult IsBlocked(Actor actor, BlockingQuery query, TilePos from, StepDirection step, bool ignoreFrom = false, bool followRamps = false, bool checkWalkable = true)
    {
        int height = 1;
        if (actor is Character character)
        {
            height = Mathf.RoundToInt(character.type.scale);
        }
        return IsBlocked(actor, height, query, from, step, ignoreFrom, followRamps, checkWalkable);
    }
    
    /// <summary>
    /// Decides whether a body of height tiles at from may take one step. Each level of the body is
    /// tested from the top down: unless ignoreFrom is set, the level at from itself; then the wall
    /// and cell entered along x and along z, and the vertical part of the step. Diagonal steps
    /// recurse through the side cells, so both L-shaped routes must be clear. The first block
    /// returns; otherwise the |= combination of all results is returned, and TrySearch reads its
    /// cost.
    /// </summary>
    public BlockingResult IsBlocked(Actor actor, int height, BlockingQuery query, TilePos from, StepDirection step, bool ignoreFrom = false, bool followRamps = false, bool checkWalkable = true)
    {
        // Either end of the step off the map blocks.
        if (!from.IsInBounds())
        {
            return BlockingResult.Blocked;
        }

        var deltaPos = (TilePos) step;
        TilePos nextPos = from + deltaPos;
        // Bodies are blocked at map borders
        if (!nextPos.IsInBounds())
        {
            return BlockingResult.Blocked;
        }

        BlockingResult result = BlockingResult.Clear;
        TileIndex index = (TileIndex) from;
        ref NavigationCell cell = ref cells[index];

        // With followRamps, a step toward a direction the from cell ramps up in climbs one level,
        // using the RampFromDelta bits (1 +x, 2 -x, 4 +z, 8 -z). A cell with ramp 0b0101 turns a
        // +x step into (1, 1, 0).
        if (followRamps)
        {
            if (deltaPos.x > 0)
            {
                if ((cell.ramp & 0b00000001) == 0b00000001)
                {
                    deltaPos.y = 1;
                }
            }
            else if (deltaPos.x < 0)
            {
                if ((cell.ramp & 0b00000010) == 0b00000010)
                {
                    deltaPos.y = 1;
                }
            }
            
            if (deltaPos.z > 0)
            {
                if ((cell.ramp & 0b00000100) == 0b00000100)
                {
                    deltaPos.y = 1;
                }
            }
            else if (deltaPos.z < 0)
            {
                if ((cell.ramp & 0b00001000) == 0b00001000)
                {
                    deltaPos.y = 1;
                }
            }
        }

        // Levels are scanned from the head down; head levels above the top of the map are skipped
        // rather than blocking.
        for (int y = height-1; y >= 0; --y)
        {
            TilePos yTestPos = from;
            yTestPos.y += y;
            if (y > 0 && !yTestPos.IsInBounds())
            {
                continue;
            }
            TileIndex yTestIndex = (TileIndex) yTestPos;
            if (!ignoreFrom)
            {
                // Only the foot level of Pathing and Movement queries requires walkable ground
                // under from, and only when checkWalkable is set.
                if (checkWalkable && y == 0 && (query == BlockingQuery.Pathing || query == BlockingQuery.Movement))
                {
                    if (!cell.IsWalkable(actor, BlockingQuery.Movement))
                    {
                        return BlockingResult.Blocked;
                    }
                }
                
                ref NavigationCell testCell = ref cells[yTestIndex];
                result |= testCell.IsBlocked(actor, query, yTestPos, deltaPos, y == 0);
                if (result.blocked)
                {
                    return result;
                }
                
                // Head levels need clear space: a floor prop at that level, a block on entering it
                // from below, a hollow tile at the feet or solid terrain at that level all block.
                if (y > 0)
                {
                    Actor floorProp = testCell.FloorProp(actor, query);
                    if (floorProp != null)
                    {
                        return new BlockingResult(true, floorProp);
                    }

                    result |= testCell.IsBlocked(actor, BlockingQuery.Movement, (TilePos) from, TilePos.StepYPos, true);
                    if (result.blocked)
                    {
                        return result;
                    }
                     
                    if (Manager<TerrainManager>.Instance.TileType((TilePos) index) == TerrainTileType.Hollow)
                    {
                        return BlockingResult.Blocked;
                    }

                    if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) yTestIndex))
                    {
                        return BlockingResult.Blocked;
                    }
                }
            }

            // Positive x: the wall slot of the entered cell, then the entered cell itself.
            if (deltaPos.x > 0)
            {
                TileIndex nextIndex = yTestIndex;
                nextIndex.ix += deltaPos.x;
                // Only a climb raises the entered cell; a descent is tested by the recursive call
                // further down.
                nextIndex.iy += Mathf.Max(deltaPos.y, 0);
                
                ref NavigationWall xWall = ref xWalls[nextIndex];
                result |= xWall.IsBlocked(actor, query, yTestPos, deltaPos);
                if (result.blocked)
                {
                    return result;
                }

                ref NavigationCell deltaCell = ref cells[nextIndex];
                if (y == 0)
                {
                    if (checkWalkable && (query == BlockingQuery.Pathing || query == BlockingQuery.Movement))
                    {
                        if (!deltaCell.IsWalkable(actor, BlockingQuery.Movement))
                        {
                            return BlockingResult.Blocked;
                        }
                    }
                }
                result |= deltaCell.IsBlocked(actor, query, yTestPos, TilePos.StepXPos, checkWalkable && y == 0);
                if (result.blocked)
                {
                    return result;
                }

                // At foot level a diagonal step also tests its z part from the x-side cell, and a
                // descending step tests the drop from that cell, each by a recursive call with the
                // step reduced to that component.
                if (y == 0)
                {
                    if (deltaPos.z != 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosZ | StepDirection.NegZ)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                    else if (deltaPos.y < 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosY | StepDirection.NegY)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                }
                else if (y > 0)
                {
                    // Head levels of the entered column get the same clear-space tests as those of
                    // from.
                    Actor floorProp = deltaCell.FloorProp(actor, query);
                    if (floorProp != null)
                    {
                        return new BlockingResult(true, floorProp);
                    }

                    TileIndex shiftedIndex = yTestIndex;
                    shiftedIndex.iy -= 1;

                    result |= deltaCell.IsBlocked(actor, BlockingQuery.Movement, (TilePos) shiftedIndex, TilePos.StepYPos, false);
                    if (result.blocked)
                    {
                        return result;
                    }
                     
                    if (Manager<TerrainManager>.Instance.TileType((TilePos) shiftedIndex) == TerrainTileType.Hollow)
                    {
                        return BlockingResult.Blocked;
                    }

                    if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) nextIndex))
                    {
                        return BlockingResult.Blocked;
                    }
                }
            }
            else if (deltaPos.x < 0)
            {
                // Negative x mirrors positive x, except the wall lives on the slot one step back
                // toward +x, which is the current column's slot.
                TileIndex nextIndex = yTestIndex;
                nextIndex.ix += deltaPos.x;
                nextIndex.iy += Mathf.Max(deltaPos.y, 0);
                 
                TileIndex negCell = nextIndex;
                negCell.ix += 1;
                ref NavigationWall xWall = ref xWalls[negCell];
                result |= xWall.IsBlocked(actor, query, yTestPos, deltaPos);
                if (result.blocked)
                {
                    return result;
                }

                ref NavigationCell deltaCell = ref cells[nextIndex];
                if (y == 0)
                {
                    if (checkWalkable && (query == BlockingQuery.Pathing || query == BlockingQuery.Movement))
                    {
                        if (!deltaCell.IsWalkable(actor, BlockingQuery.Movement))
                        {
                            return BlockingResult.Blocked;
                        }
                    }
                }
                result |= deltaCell.IsBlocked(actor, query, yTestPos, TilePos.StepXNeg, checkWalkable && y == 0);
                if (result.blocked)
                {
                    return result;
                }

                if (y == 0)
                {
                    if (deltaPos.z != 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosZ | StepDirection.NegZ)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                    else if (deltaPos.y < 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosY | StepDirection.NegY)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                }
                else if (y > 0)
                {
                    Actor floorProp = deltaCell.FloorProp(actor, query);
                    if (floorProp != null)
                    {
                        return new BlockingResult(true, floorProp);
                    }

                    TileIndex shiftedIndex = yTestIndex;
                    shiftedIndex.iy -= 1;

                    result |= deltaCell.IsBlocked(actor, BlockingQuery.Movement, (TilePos) shiftedIndex, TilePos.StepYPos, false);
                    if (result.blocked)
                    {
                        return result;
                    }
                    
                    if (Manager<TerrainManager>.Instance.TileType((TilePos) shiftedIndex) == TerrainTileType.Hollow)
                    {
                        return BlockingResult.Blocked;
                    }

                    if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) nextIndex))
                    {
                        return BlockingResult.Blocked;
                    }
                }
            }

            // Z steps mirror x steps using zWalls. For a diagonal this tests the z-side cell and
            // recurses along x from it, covering the other corner of the step.
            if (deltaPos.z > 0)
            {
                TileIndex nextIndex = yTestIndex;
                nextIndex.iy += Mathf.Max(deltaPos.y, 0);
                nextIndex.iz += deltaPos.z;
                
                ref NavigationWall zWall = ref zWalls[nextIndex];
                result |= zWall.IsBlocked(actor, query, yTestPos, deltaPos);
                if (result.blocked)
                {
                    return result;
                }
                
                ref NavigationCell deltaCell = ref cells[nextIndex];
                if (y == 0)
                {
                    if (checkWalkable && (query == BlockingQuery.Pathing || query == BlockingQuery.Movement))
                    {
                        if (!deltaCell.IsWalkable(actor, BlockingQuery.Movement))
                        {
                            return BlockingResult.Blocked;
                        }
                    }
                }
                result |= deltaCell.IsBlocked(actor, query, yTestPos, TilePos.StepZPos, checkWalkable && y == 0);
                if (result.blocked)
                {
                    return result;
                }
                if (y == 0)
                {
                    if (deltaPos.x != 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosX | StepDirection.NegX)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                    else if (deltaPos.y < 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosY | StepDirection.NegY)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                }
                else if (y > 0)
                {
                    Actor floorProp = deltaCell.FloorProp(actor, query);
                    if (floorProp != null)
                    {
                        return new BlockingResult(true, floorProp);
                    }

                    TileIndex shiftedIndex = yTestIndex;
                    shiftedIndex.iy -= 1;

                    result |= deltaCell.IsBlocked(actor, BlockingQuery.Movement, (TilePos) shiftedIndex, TilePos.StepYPos, false);
                    if (result.blocked)
                    {
                        return result;
                    }
                    
                    if (Manager<TerrainManager>.Instance.TileType((TilePos) shiftedIndex) == TerrainTileType.Hollow)
                    {
                        return BlockingResult.Blocked;
                    }

                    if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) nextIndex))
                    {
                        return BlockingResult.Blocked;
                    }
                }
            }
            else if (deltaPos.z < 0)
            {
                TileIndex nextIndex = yTestIndex;
                nextIndex.iy += Mathf.Max(deltaPos.y, 0);
                nextIndex.iz += deltaPos.z;
                
                TileIndex negCell = nextIndex;
                negCell.iz += 1;
                ref NavigationWall zWall = ref zWalls[negCell];
                result |= zWall.IsBlocked(actor, query, yTestPos, deltaPos);
                if (result.blocked)
                {
                    return result;
                }
                
                ref NavigationCell deltaCell = ref cells[nextIndex];
                if (y == 0)
                {
                    if (checkWalkable && (query == BlockingQuery.Pathing || query == BlockingQuery.Movement))
                    {
                        if (!deltaCell.IsWalkable(actor, BlockingQuery.Movement))
                        {
                            return BlockingResult.Blocked;
                        }
                    }
                }
                result |= deltaCell.IsBlocked(actor, query, yTestPos, TilePos.StepZNeg, checkWalkable && y == 0);
                if (result.blocked)
                {
                    return result;
                }
                if (y == 0)
                {
                    if (deltaPos.x != 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosX | StepDirection.NegX)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                    else if (deltaPos.y < 0)
                    {
                        result |= IsBlocked(actor, height, query, (TilePos) nextIndex, (step & (StepDirection.PosY | StepDirection.NegY)), ignoreFrom, followRamps, checkWalkable);
                        if (result.blocked)
                        {
                            return result;
                        }
                    }
                }
                else if (y > 0)
                {
                    Actor floorProp = deltaCell.FloorProp(actor, query);
                    if (floorProp != null)
                    {
                        return new BlockingResult(true, floorProp);
                    }

                    TileIndex shiftedIndex = yTestIndex;
                    shiftedIndex.iy -= 1;

                    result |= deltaCell.IsBlocked(actor, BlockingQuery.Movement, (TilePos) shiftedIndex, TilePos.StepYPos, false);
                    if (result.blocked)
                    {
                        return result;
                    }
                    
                    if (Manager<TerrainManager>.Instance.TileType((TilePos) shiftedIndex) == TerrainTileType.Hollow)
                    {
                        return BlockingResult.Blocked;
                    }

                    if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) nextIndex))
                    {
                        return BlockingResult.Blocked;
                    }
                }
            }
        
            // Climbing part of the step: the cell above this level is tested for a floor prop and
            // for a block on entering from below, then a hollow tile under the body and solid
            // terrain above both block.
            if (deltaPos.y > 0)
            {
                TileIndex nextIndex = yTestIndex;
                nextIndex.iy += 1;
                ref NavigationCell deltaCell = ref cells[nextIndex];
                Actor floorProp = deltaCell.FloorProp(actor, query);
                if (floorProp != null)
                {
                    return new BlockingResult(true, floorProp);
                }
                result |= deltaCell.IsBlocked(actor, BlockingQuery.Movement, yTestPos, TilePos.StepYPos, false);
                if (result.blocked)
                {
                    return result;
                }
                
                if (Manager<TerrainManager>.Instance.TileType((TilePos) yTestIndex) == TerrainTileType.Hollow)
                {
                    return BlockingResult.Blocked;
                }

                if (!Manager<TerrainManager>.Instance.IsEmptyOrHollow((TilePos) nextIndex))
                {
                    return BlockingResult.Blocked;
                }
            }
            else if (deltaPos.y < 0 && deltaPos.x == 0 && deltaPos.z == 0)
            {
                // A purely downward step is blocked by a prop at from, or by water, a hollow tile
                // or a full terrain tile below.
                Actor floorProp = cells[yTestIndex].Prop(actor, query, from, deltaPos, true, true, false);
                if (floorProp != null)
                {
                    return new BlockingResult(true, floorProp);
                }

                TileIndex nextIndex = yTestIndex;
                nextIndex.iy -= 1;
                if (Manager<WaterManager>.Instance.WaterAt(nextIndex))
                {
                    return BlockingResult.Blocked;
                }
                
                if (Manager<TerrainManager>.Instance.TileType((TilePos) nextIndex) == TerrainTileType.Hollow)
                {
                    return BlockingResult.Blocked;
                }

                if (Manager<TerrainManager>.Instance.TileType((TilePos) nextIndex) == TerrainTileType.Full)
                {
                    return BlockingResult.Blocked;
                }
            }
        }
        
        // Nothing blocked, so the combined result is returned with blocked false.
        return result;
    }

    /// <summary>
    /// Adds or removes one blocker on the x face at pos. The face keeps a count and, when an actor
    /// is given, a list of actors. Observers of the two cells sharing the face, pos and its -x
    /// neighbour, are notified only when the count goes from 0 to 1 or from 1 to 0, so stacked
    /// blockers notify once.
    /// </summary>
    public void SetXWallBlocked(TilePos pos, Actor blocker, bool blocked)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall wall = ref this.xWalls[index];

        if (blocked)
        {
            if (wall.blockers == null)
            {
                wall.blockers = new List<Actor>();
            }

            if (blocker != null)
            {
                wall.blockers.Add(blocker);
            }

            // Observers fire only on the change into the blocked state.
            if (++wall.blocked == 1)
            {
                ref NavigationCell cell = ref this.cells[index];
                if (cell.observers != null)
                {
                    cell.observers.Invoke((TilePos) index);
                }

                TileIndex prevIndex = index.ClampedAdd(TileIndex.StepXNeg);
                ref NavigationCell prevCell = ref this.cells[prevIndex];
                if (prevCell.observers != null)
                {
                    prevCell.observers.Invoke((TilePos) prevIndex);
                }
            }
        }
        else
        {
            if (blocker != null)
            {
                wall.blockers.Remove(blocker);
            }

            if (--wall.blocked == 0)
            {
                ref NavigationCell cell = ref this.cells[index];
                if (cell.observers != null)
                {
                    cell.observers.Invoke((TilePos) index);
                }
                TileIndex prevIndex = index.ClampedAdd(TileIndex.StepXNeg);
                ref NavigationCell prevCell = ref this.cells[prevIndex];
                if (prevCell.observers != null)
                {
                    prevCell.observers.Invoke((TilePos) prevIndex);
                }
            }
        }
    }

    /// <summary>
    /// Re-sends the notifications for an x face blocked by exactly one blocker; any other count
    /// notifies nobody.
    /// </summary>
    public void XWallBlockedChanged(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall xWall = ref this.xWalls[index];

        if (xWall.blocked == 1)
        {
            ref NavigationCell cell = ref this.cells[index];
            if (cell.observers != null)
            {
                cell.observers.Invoke((TilePos) index);
            }

            TileIndex prevIndex = index.ClampedAdd(TileIndex.StepXNeg);
            ref NavigationCell prevCell = ref this.cells[prevIndex];
            if (prevCell.observers != null)
            {
                prevCell.observers.Invoke((TilePos) prevIndex);
            }
        }
    }

    /// <summary>
    /// First non-null actor recorded on the face, or null when the face was blocked without an
    /// actor.
    /// </summary>
    public Actor GetXWallBlocker(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall xWall = ref this.xWalls[index];
        if (xWall.blockers != null)
        {
            foreach (Actor blocker in xWall.blockers)
            {
                if (blocker != null)
                {
                    return blocker;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Z-face counterpart of SetXWallBlocked; the second notified cell is the -z neighbour.
    /// </summary>
    public void SetZWallBlocked(TilePos pos, Actor blocker, bool blocked)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall wall = ref this.zWalls[index];

        if (blocked)
        {
            if (wall.blockers == null)
            {
                wall.blockers = new List<Actor>();
            }

            if (blocker != null)
            {
                wall.blockers.Add(blocker);
            }

            if (++wall.blocked == 1)
            {
                ref NavigationCell cell = ref this.cells[index];
                if (cell.observers != null)
                {
                    cell.observers.Invoke((TilePos) index);
                }

                TileIndex prevIndex = index.ClampedAdd(TileIndex.StepZNeg);
                ref NavigationCell prevCell = ref this.cells[prevIndex];
                if (prevCell.observers != null)
                {
                    prevCell.observers.Invoke((TilePos) prevIndex);
                }
            }
        }
        else
        {
            if (blocker != null)
            {
                wall.blockers.Remove(blocker);
            }

            if (--wall.blocked == 0)
            {
                ref NavigationCell cell = ref this.cells[index];
                if (cell.observers != null)
                {
                    cell.observers.Invoke((TilePos) index);
                }
                TileIndex prevIndex = index.ClampedAdd(TileIndex.StepZNeg);
                ref NavigationCell prevCell = ref this.cells[prevIndex];
                if (prevCell.observers != null)
                {
                    prevCell.observers.Invoke((TilePos) prevIndex);
                }
            }
        }
    }

    public void ZWallBlockedChanged(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall zWall = ref this.zWalls[index];

        if (zWall.blocked == 1)
        {
            ref NavigationCell cell = ref this.cells[index];
            if (cell.observers != null)
            {
                cell.observers.Invoke((TilePos) index);
            }

            TileIndex prevIndex = index.ClampedAdd(TileIndex.StepZNeg);
            ref NavigationCell prevCell = ref this.cells[prevIndex];
            if (prevCell.observers != null)
            {
                prevCell.observers.Invoke((TilePos) prevIndex);
            }
        }
    }

    public Actor GetZWallBlocker(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationWall zWall = ref this.zWalls[index];
        if (zWall.blockers != null)
        {
            foreach (Actor blocker in zWall.blockers)
            {
                if (blocker != null)
                {
                    return blocker;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reference-counted blocking of the cell at pos. The first block notifies the cell's observers
    /// and ManagerBehavior.TileBlocked; the last unblock notifies the observers only.
    /// </summary>
    public void SetCellBlocked(TilePos pos, Actor blocker, bool blocked)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        if (blocked)
        {
            if (cell.blockers == null)
            {
                cell.blockers = new List<Actor>();
            }

            if (blocker != null)
            {
                cell.blockers.Add(blocker);
            }

            if (++cell.blocked == 1)
            {
                if (cell.observers != null)
                {
                    cell.observers.Invoke(pos);
                }
                ManagerBehavior.Instance.TileBlocked(pos);
            }
        }
        else
        {
            if (blocker != null)
            {
                if (cell.blockers != null)
                {
                    cell.blockers.Remove(blocker);
                }
            }

            if (--cell.blocked == 0)
            {
                if (cell.observers != null)
                {
                    cell.observers.Invoke(pos);
                }
            }
        }
    }

    /// <summary>
    /// Re-sends the first-block notifications when exactly one blocker is counted.
    /// </summary>
    public void CellBlockedChanged(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.blocked == 1)
        {
            if (cell.observers != null)
            {
                cell.observers.Invoke(pos);
            }
            ManagerBehavior.Instance.TileBlocked(pos);
        }
    }

    /// <summary>
    /// Registers a prop on one quarter of a tile. The four-slot array and each slot's list are
    /// created on demand, then FloorShifted is raised for the tile.
    /// </summary>
    public void AddQtrTileProp(QtrTilePos qtr, QtrTilePropActor prop)
    {
        TileIndex index = (TileIndex) (TilePos) qtr;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.qtrProps == null)
        {
            cell.qtrProps = new List<QtrTilePropActor>[4] { null, null, null, null };
        }

        if (cell.qtrProps[qtr.qtr] == null)
        {
            cell.qtrProps[qtr.qtr] = new List<QtrTilePropActor>();
        }
        cell.qtrProps[qtr.qtr].Add(prop);
        
        ManagerBehavior.Instance.FloorShifted((TilePos) qtr);
    }

    /// <summary>
    /// Removes a quarter-tile prop. An emptied slot becomes null, and when all four slots are null
    /// the array itself is dropped, so floor checks can skip the cell with one null test.
    /// FloorShifted is raised even when the prop was not there.
    /// </summary>
    public void RemoveQtrTileProp(QtrTilePos qtr, QtrTilePropActor prop)
    {
        TileIndex index = (TileIndex) (TilePos) qtr;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.qtrProps != null)
        {
            if (cell.qtrProps[qtr.qtr] != null)
            {
                cell.qtrProps[qtr.qtr].Remove(prop);
                if (cell.qtrProps[qtr.qtr].Count == 0)
                {
                    cell.qtrProps[qtr.qtr] = null;
                    
                    bool noOthers = true;
                    for (int i = 0; i < 4; ++i)
                    {
                        if (cell.qtrProps[i] != null)
                        {
                            noOthers = false;
                            break;
                        }
                    }

                    if (noOthers)
                    {
                        cell.qtrProps = null;
                    }
                }
            }
        }
        
        ManagerBehavior.Instance.FloorShifted((TilePos) qtr);
    }

    /// <summary>
    /// Observers are multicast delegates on the cell, so a handler added twice is invoked twice and
    /// needs two removals.
    /// </summary>
    public void AddObserver(TilePos tile, Action<TilePos> observer)
    {
        TileIndex index = (TileIndex) tile;
        this.cells[index].observers += observer;
    }

    public void RemoveObserver(TilePos tile, Action<TilePos> observer)
    {
        TileIndex index = (TileIndex) tile;
        this.cells[index].observers -= observer;
    }

    /// <summary>
    /// Adds a prop to the tile's list, created on demand, and raises FloorShifted.
    /// </summary>
    public void AddProp(TilePos tile, PropActor prop)
    {
        TileIndex index = (TileIndex) tile;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.props == null)
        {
            cell.props = new List<PropActor>();
        }
        cell.props.Add(prop);
        
        ManagerBehavior.Instance.FloorShifted(tile);
    }

    /// <summary>
    /// Removes a prop and sets an emptied list to null; FloorShifted is raised either way.
    /// </summary>
    public void RemoveProp(TilePos tile, PropActor prop)
    {
        TileIndex index = (TileIndex) tile;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.props != null)
        {
            cell.props.Remove(prop);
            if (cell.props.Count == 0)
            {
                cell.props = null;
            }
        }
        
        ManagerBehavior.Instance.FloorShifted(tile);
    }

    /// <summary>
    /// Records whether the tile has walkable terrain and notifies its observers. When a tile
    /// becomes walkable after the first reachability pass and is not yet in an island, it adopts
    /// the island of the first usable orthogonal neighbour, tried in the order -x, +x, -z, +z,
    /// without waiting for the next pass; dig commands on its four neighbours then get their
    /// blocked state rechecked.
    /// </summary>
    public void SetWalkableTerrain(TilePos pos, bool walkableTerrain)
    {
        // Asks the command system to recheck the dig command on a tile, if the terrain has one
        // there.
        void UnblockDigCommand(TilePos tile)
        {
            if (Manager<TerrainManager>.Instance.GetDigCommand(tile) is { } comm)
            {
                Manager<CommandManager>.Instance.UpdateBlocked(comm);
            }
        }
        
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        cell.walkableTerrain = walkableTerrain;

        if (cell.walkableTerrain)
        {
            if (this.lastReachabilityQuery > 0)
            {
                if (cell.IsUnreachable())
                {
                    // Joins the cell to nei's island from the last pass when nei has one. If a
                    // pass is running, the cell also takes nei's active island, or goes into
                    // reachabilityOpen when nei is itself still waiting there. Returns whether nei
                    // was usable.
                    bool Unreachable(ref NavigationCell tileCell, TilePos nei)
                    {
                        TileIndex neiIndex = (TileIndex) nei;
                        ref NavigationCell neiCell = ref this.cells[neiIndex];
                        if (!neiCell.IsUnreachable())
                        {
                            tileCell.lastReachabilityQuery = neiCell.lastReachabilityQuery; 
                            tileCell.lastReachabilityIsland = neiCell.lastReachabilityIsland; 
                            this.lastReachabilityIslands[neiCell.lastReachabilityIsland].AddTile(pos);
                            if (this.activeReachabilityQuery != this.lastReachabilityQuery)
                            {
                                if (!this.reachabilityOpen.Contains(nei))
                                {
                                    tileCell.activeReachabilityQuery = neiCell.activeReachabilityQuery;
                                    tileCell.activeReachabilityIsland = neiCell.activeReachabilityIsland;
                                    // The copied active island is added to only if it belongs to
                                    // the pass in progress; an older stamp stays on the cell
                                    // without adding the tile.
                                    if (tileCell.activeReachabilityQuery == this.activeReachabilityQuery)
                                    {
                                        this.activeReachabilityIslands[tileCell.activeReachabilityIsland].AddTile(pos);
                                    }
                                }
                                else
                                {
                                    this.reachabilityOpen.Add(tileCell.tile);
                                }
                            }
                            return true;
                        }
                        return false;
                    }
                    // The && chain stops at the first neighbour that succeeds, so the cell joins a
                    // single island.
                    if (!Unreachable(ref cell, pos.ClampedAdd(TilePos.StepXNeg))
                        && !Unreachable(ref cell, pos.ClampedAdd(TilePos.StepXPos))
                        && !Unreachable(ref cell, pos.ClampedAdd(TilePos.StepZNeg)))
                    {
                        Unreachable(ref cell, pos.ClampedAdd(TilePos.StepZPos));
                    }

                    // Dig commands are rechecked only when the cell did join an island.
                    if (!cell.IsUnreachable())
                    {
                        UnblockDigCommand(pos.ClampedAdd(TilePos.StepXNeg));
                        UnblockDigCommand(pos.ClampedAdd(TilePos.StepXPos));
                        UnblockDigCommand(pos.ClampedAdd(TilePos.StepZNeg));
                        UnblockDigCommand(pos.ClampedAdd(TilePos.StepZPos));
                    }
                }
            }
        }
        
        if (cell.observers != null)
        {
            cell.observers.Invoke(pos);
        }
    }

    /// <summary>
    /// The incremental half of reachability: a flood fill that expands at most budget cells per
    /// call and resumes where it stopped. A pass seeds the surface cell of every column and grows
    /// islands of at most IslandSize cells, breadth first, over the same steps the lanes search.
    /// Cells a full island could not take wait in reachabilityOpen and start the next islands, so
    /// islands stay contiguous; the far cells of cell links wait in reachabilitySeeds and start
    /// islands of their own, so a link that needs a capability always joins two islands. Steps and
    /// links between islands become island links. The pass writes the active buffer and cell
    /// slots; when seeds and open cells run out it publishes them as the last pass and returns,
    /// and the next call starts a new pass.
    /// </summary>
    public void PerformReachabilityQuery(int budget)
    {
        // No pass is running, so one starts. Incrementing activeReachabilityQuery switches the
        // active buffer to the other list, which is cleared, so the last finished islands stay
        // readable during the pass.
        if (this.activeReachabilityQuery == this.lastReachabilityQuery)
        {
            ++this.activeReachabilityQuery;
            this.activeReachabilityIslands.Clear();
            this.activeReachableCount = 0;
            this.activeReachabilityIslandSize = 0;
            this.reachabilityQueue.Clear();
            this.reachabilityOpen.Clear();
            this.reachabilityLinks.Clear();
            this.reachabilitySeeds.Clear();
            // One seed per interior column, the tile just above the terrain height; a column of
            // height 10 seeds y = 11. Columns whose surface lies above the map are skipped.
            for (int x = TilePos.MinX + 1; x < TilePos.MaxX; ++x)
            {
                for (int z = TilePos.MinZ + 1; z < TilePos.MaxZ; ++z)
                {
                    TilePos surface = new TilePos(x, Manager<TerrainManager>.Instance.GetHeight(x, z) + 1, z);
                    if (surface.IsInBounds())
                    {
                        this.reachabilitySeeds.Add(surface);
                    }
                }
            }
        }

        // Islands are filled one at a time, so the island being filled is always the last one.
        int island = this.activeReachabilityIslands.Count - 1;

        // Puts tile in the current island: stamps the cell with this pass and island, removes it
        // from the waiting set and queues it for expansion.
        void Join(TilePos tile)
        {
            ref NavigationCell tileCell = ref this.cells[(TileIndex) tile];
            tileCell.activeReachabilityQuery = this.activeReachabilityQuery;
            tileCell.activeReachabilityIsland = island;
            this.activeReachabilityIslands[island].AddTile(tile);
            this.reachabilityOpen.Remove(tile);
            this.reachabilityQueue.Add(tile);
            ++this.activeReachabilityIslandSize;
            ++this.activeReachableCount;
        }

        // A cell met by a step joins this island while it has room. A cell already in another
        // island is linked at once; any other cell is linked when the pass completes.
        void Reach(TilePos to, NavigationCellLink link)
        {
            ref NavigationCell toCell = ref this.cells[(TileIndex) to];
            if (toCell.activeReachabilityQuery == this.activeReachabilityQuery)
            {
                if (toCell.activeReachabilityIsland != island)
                {
                    this.activeReachabilityIslands[island].AddLink(toCell.activeReachabilityIsland, link);
                }
                return;
            }

            if (link.linker == null && this.activeReachabilityIslandSize < IslandSize)
            {
                Join(to);
                return;
            }

            // Reached when the island is full or the move needs a linker; the link is kept so the
            // two islands can be joined at the end of the pass.
            this.reachabilityLinks.Add(link);
            if (link.linker == null)
            {
                this.reachabilityOpen.Add(to);
            }
            else
            {
                this.reachabilitySeeds.Add(to);
            }
        }

        // Reachability is computed for no particular actor: the step test uses a null actor with
        // the Pathing query and ignores the from cell, as the lanes do.
        void Step(TilePos from, StepDirection step)
        {
            TilePos to = from + (TilePos) step;
            if (!to.IsInBounds())
            {
                return;
            }

            if (IsBlocked(null, BlockingQuery.Pathing, from, step, true, false, true).blocked)
            {
                return;
            }

            to = ResolveNavPos(to);
            Reach(to, new NavigationCellLink(from, to, null));
        }

        // budget counts expanded cells only; starting islands from seeds, skipped seeds included,
        // does not use it, so one call may walk through many unusable seeds.
        while (budget > 0)
        {
            if (this.reachabilityQueue.Count > 0)
            {
                // Taken from the front, so each island grows breadth first around its starting
                // cell.
                TilePos pos = this.reachabilityQueue[0];
                this.reachabilityQueue.RemoveAt(0);
                --budget;

                ref NavigationCell cell = ref this.cells[(TileIndex) pos];
                Step(pos, cell.FollowRamp(StepDirection.PosX));
                Step(pos, cell.FollowRamp(StepDirection.NegX));
                Step(pos, cell.FollowRamp(StepDirection.PosZ));
                Step(pos, cell.FollowRamp(StepDirection.NegZ));
                Step(pos, cell.FollowRamp(StepDirection.PosXPosZ));
                Step(pos, cell.FollowRamp(StepDirection.PosXNegZ));
                Step(pos, cell.FollowRamp(StepDirection.NegXPosZ));
                Step(pos, cell.FollowRamp(StepDirection.NegXNegZ));
                if (cell.links != null)
                {
                    foreach (NavigationCellLink link in cell.links)
                    {
                        // Link ends are resolved so a link onto a ramp top reaches the ramp cell,
                        // and are skipped when that cell is blocked.
                        TilePos linked = ResolveNavPos(link.to);
                        if (!this.cells[(TileIndex) linked].IsBlocked(null, BlockingQuery.Pathing, pos, TilePos.Zero, true).blocked)
                        {
                            Reach(linked, link);
                        }
                    }
                }
                continue;
            }

            // The current island is done. The next one starts from an open cell next to a full
            // island if there is one, else from a seed.
            TilePos seed = TilePos.Invalid;
            // Takes whichever element the set enumerates first.
            foreach (TilePos open in this.reachabilityOpen)
            {
                seed = open;
                break;
            }

            if (seed != TilePos.Invalid)
            {
                this.reachabilityOpen.Remove(seed);
            }
            else if (this.reachabilitySeeds.Count > 0)
            {
                // Seeds are used from the end of the list.
                seed = ResolveNavPos(this.reachabilitySeeds[this.reachabilitySeeds.Count - 1]);
                this.reachabilitySeeds.RemoveAt(this.reachabilitySeeds.Count - 1);
            }
            else
            {
                // Pass complete: links whose far cell was not yet in an island are resolved, then
                // the active pass becomes the last one. Island numbers change with every pass, so
                // cached island answers are dropped.
                foreach (NavigationCellLink link in this.reachabilityLinks)
                {
                    ref NavigationCell fromCell = ref this.cells[(TileIndex) link.from];
                    ref NavigationCell toCell = ref this.cells[(TileIndex) ResolveNavPos(link.to)];
                    // An island link is recorded only when both ends joined islands in this pass
                    // and the islands differ.
                    if (fromCell.activeReachabilityQuery == this.activeReachabilityQuery && toCell.activeReachabilityQuery == this.activeReachabilityQuery && fromCell.activeReachabilityIsland != toCell.activeReachabilityIsland)
                    {
                        this.activeReachabilityIslands[fromCell.activeReachabilityIsland].AddLink(toCell.activeReachabilityIsland, link);
                    }
                }
                this.reachabilityLinks.Clear();
                // Publishing: last now equals active, so both properties name the finished buffer
                // until the next call starts a new pass.
                this.lastReachabilityQuery = this.activeReachabilityQuery;
                this.lastReachableCount = this.activeReachableCount;
                this.reachabilityCache.Clear();
                return;
            }

            ref NavigationCell seedCell = ref this.cells[(TileIndex) seed];
            // Seeds and waiting cells may already have joined an island by now; those are skipped.
            if (seedCell.activeReachabilityQuery == this.activeReachabilityQuery)
            {
                continue;
            }

            // Cells that cannot be stood on never start an island.
            if (!seedCell.IsWalkable(null, BlockingQuery.Movement) || seedCell.IsBlocked(null, BlockingQuery.Pathing, seed, TilePos.Zero, true).blocked)
            {
                continue;
            }

            // The new island becomes the last list entry, which is the island Join and Reach fill.
            this.activeReachabilityIslands.Add(new PathingReachabilityIsland());
            island = this.activeReachabilityIslands.Count - 1;
            this.activeReachabilityIslandSize = 0;
            Join(seed);
        }
    }

    /// <summary>
    /// Adds a floor prop to the tile, creating the list on demand, and raises FloorShifted. A floor
    /// prop also stops ResolveNavPos from lowering a ramp-top tile.
    /// </summary>
    public void AddFloorProp(TilePos pos, PropActor floorProp)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.floorProps == null)
        {
            cell.floorProps = new List<PropActor>();
        }
        cell.floorProps.Add(floorProp);
        
        ManagerBehavior.Instance.FloorShifted(pos);
    }

    public void RemoveFloorProp(TilePos pos, PropActor floorProp)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        if (cell.floorProps != null)
        {
            cell.floorProps.Remove(floorProp);
            if (cell.floorProps.Count == 0)
            {
                cell.floorProps = null;
            }
        }
        
        ManagerBehavior.Instance.FloorShifted(pos);
    }

    /// <summary>
    /// Stores the corner height mask read by InterpRamp and FloorNormalAt, then notifies observers.
    /// </summary>
    public void SetHighCorners(TilePos pos, byte corners)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        cell.highCorners = corners;
        if (cell.observers != null)
        {
            cell.observers.Invoke(pos);
        }
    }

    /// <summary>
    /// Stores the blocked corner mask and notifies observers.
    /// </summary>
    public void SetBlockedCorners(TilePos pos, byte corners)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        cell.blockedCorners = corners;
        if (cell.observers != null)
        {
            cell.observers.Invoke(pos);
        }
    }
    
    public byte GetRamp(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        return cell.ramp;
    }
    
    /// <summary>
    /// True only when every bit of ramp is set: IsRamp(pos, 0b0001) holds for a cell with ramp
    /// 0b0101.
    /// </summary>
    public bool IsRamp(TilePos pos, byte ramp)
    {
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        return (cell.ramp & ramp) == ramp;
    }

    /// <summary>
    /// Sets the ramp direction bits of pos and marks the cell above with 0b10000000, the ramp-top
    /// marker that ResolveNavPos and MoveAlong use to move onto the ramp below. The marker is
    /// written only if the cell above has no ramp bits of its own.
    /// </summary>
    public void AddRamp(TilePos pos, byte ramp)
    {
        TileIndex upIndex = (TileIndex) pos;
        upIndex.iy += 1;
        
        // Start of ramp for one above
        ref NavigationCell upCell = ref this.cells[upIndex];
        if (upCell.ramp == 0)
        {
            upCell.ramp = 0b10000000;
        }

        TileIndex index = (TileIndex) pos;
        cells[index].ramp = ramp;
    }
    
    /// <summary>
    /// Clears the ramp at pos. The marker above is cleared only when it is exactly the marker, so a
    /// ramp that starts in that cell survives.
    /// </summary>
    public void RemoveRamp(TilePos pos)
    {
        TileIndex upIndex = (TileIndex) pos;
        upIndex.iy += 1;
        
        // End of ramp for one above
        ref NavigationCell upCell = ref this.cells[upIndex];
        if (upCell.ramp == 0b10000000)
        {
            upCell.ramp = 0;
        }

        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        cell.ramp = 0;

        TileIndex downIndex = (TileIndex) pos;
        downIndex.iy -= 1;
        if (downIndex.IsInBounds())
        {
            ref NavigationCell downCell = ref this.cells[downIndex];
            // If there was a ramp below this, it now extends to this so point this start
            if (downCell.ramp != 0 && downCell.ramp != 0b10000000)
            {
                cell.ramp = 0b10000000;
            }
        }
    }

    /// <summary>
    /// Prop lookup in the tile at pos with StepYNeg as the step and the include flags passed
    /// through.
    /// </summary>
    public Actor GetProp(Actor actor, TilePos pos, BlockingQuery query, bool includeProps = true, bool includeFloors = true, bool includeRampDown = true)
    {
        TileIndex index = (TileIndex) pos;
        return this.cells[index].Prop(actor, query, pos, TilePos.StepYNeg, includeProps, includeFloors, includeRampDown);
    }
    
    public Actor GetFloorProp(Actor actor, TilePos pos, BlockingQuery query)
    {
        TileIndex index = (TileIndex) pos;
        return this.cells[index].FloorProp(actor, query);
    }

    /// <summary>
    /// Vertical offset for the tile: 0.5 for cells holding ramp bits, 0 for marker cells, flat
    /// cells and positions off the map.
    /// </summary>
    public float GetOffset(TilePos pos)
    {
        TileIndex index = (TileIndex) pos;
        if (index.IsInBounds())
        {
            ref NavigationCell cell = ref this.cells[index];
            if (cell.ramp != 0 && cell.ramp != 0b10000000)
            {
                return 0.5f;
            }
        }

        return 0.0f;
    }

    /// <summary>
    /// Links cell1 to cell2, and back again when bidirectional, under the given linker; unlinking
    /// removes the first record matching destination and linker. Linking the same pair twice stores
    /// two records, and each unlink removes one. An emptied link list becomes null.
    /// </summary>
    public void SetCellsLinked(TilePos cell1, TilePos cell2, INavigationCellLinker linker, bool linked, bool bidirectional = true)
    {
        void SetLinked(TilePos from, TilePos to)
        {
            TileIndex index = (TileIndex) from;
            ref NavigationCell cell = ref this.cells[index];
            if (linked)
            {
                if (cell.links == null)
                {
                    cell.links = new List<NavigationCellLink>();
                }

                NavigationCellLink link = new NavigationCellLink();
                link.from = from;
                link.to = to;
                link.linker = linker;
                cell.links.Add(link);
            }
            else
            {
                if (cell.links != null)
                {
                    for (int i = 0; i < cell.links.Count; ++i)
                    {
                        if (cell.links[i].to == to && cell.links[i].linker == linker)
                        {
                            cell.links.RemoveAt(i);
                            break;
                        }
                    }
                    if (cell.links.Count == 0)
                    {
                        cell.links = null;
                    }
                }
            }
        }
        
        SetLinked(cell1, cell2);
        if (bidirectional)
        {
            SetLinked(cell2, cell1);
        }
    }
    #region Pathing
    
    /// <summary>
    /// Clamps pos 0.25 inside the map, then, if the tile is a ramp-top marker with no floor prop,
    /// moves it one level down onto the ramp. A position (3.5, 6.2, 4.5) on a marker cell becomes
    /// (3.5, 5.2, 4.5).
    /// </summary>
    public Vector3 ResolveNavPos(Vector3 pos, Actor actor = null, BlockingQuery query = BlockingQuery.Pathing)
    {
        pos.x = Mathf.Clamp(pos.x, TilePos.MinX + 0.25f, TilePos.MaxX - 0.25f);
        pos.y = Mathf.Clamp(pos.y, TilePos.MinY + 0.25f, TilePos.MaxY - 0.25f);
        pos.z = Mathf.Clamp(pos.z, TilePos.MinZ + 0.25f, TilePos.MaxZ - 0.25f);
        
        TileIndex index = (TileIndex) (TilePos) pos;
        ref NavigationCell cell = ref this.cells[index];
        
        bool unprop = true;
        if (cell.FloorProp(actor, query) != null)
        {
            unprop = false;
        }

        if (unprop)
        {
            if ((cell.ramp & 0b10000000) == 0b10000000)
            {
                pos.y -= 1;
            }
        }

        return pos;
    }
    
    /// <summary>
    /// Tile version without clamping; the tile must already be on the map.
    /// </summary>
    public TilePos ResolveNavPos(TilePos tile, Actor actor = null, BlockingQuery query = BlockingQuery.Pathing)
    {
        TileIndex index = (TileIndex) tile;
        ref NavigationCell cell = ref this.cells[index];
        
        bool unprop = true;
        if (cell.FloorProp(actor, query) != null)
        {
            unprop = false;
        }

        if (unprop)
        {
            if ((cell.ramp & 0b10000000) == 0b10000000)
            {
                tile.y -= 1;
            }
        }

        return tile;
    }

    /// <summary>
    /// Index version, fixed to no actor and the Pathing query.
    /// </summary>
    public TileIndex ResolveNavPos(TileIndex index)
    {
        ref NavigationCell cell = ref this.cells[index];
        
        bool unprop = true;
        if (cell.FloorProp(null, BlockingQuery.Pathing) != null)
        {
            unprop = false;
        }

        if (unprop)
        {
            if ((cell.ramp & 0b10000000) == 0b10000000)
            {
                index.iy -= 1;
            }
        }

        return index;
    }
    
    /// <summary>
    /// Actor above pos that a body rising from pos would hit: first a prop in the cell above, then
    /// a blocker for upward movement; null when clear.
    /// </summary>
    public Actor GetCeiling(Actor actor, TilePos pos)
    {
        ++pos.y;
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        Actor collide = cell.Prop(actor, BlockingQuery.Movement, pos, TilePos.StepYPos, true, true, true);
        if (collide != null)
        {
            return collide;
        }

        BlockingResult result = cell.IsBlocked(actor, BlockingQuery.Movement, pos, TilePos.StepYPos, true);
        if (result.blocked)
        {
            return result.actor;
        }

        return null;
    }

    /// <summary>
    /// Builds a step from a tile delta. Components other than -1, 0 and 1 are ignored unless clamp
    /// is set, so (3, 0, -2) gives PosX | NegZ with clamp and None without.
    /// </summary>
    public static StepDirection StepDirectionFromDelta(TilePos delta, bool clamp = false)
    {
        StepDirection result = StepDirection.None;
        if (clamp)
        {
            delta.x = Mathf.Clamp(delta.x, -1, 1);
            delta.y = Mathf.Clamp(delta.y, -1, 1);
            delta.z = Mathf.Clamp(delta.z, -1, 1);
        }

        if (delta.x == 1) result |= StepDirection.PosX;
        else if (delta.x == -1) result |= StepDirection.NegX;

        if (delta.z == 1) result |= StepDirection.PosZ;
        else if (delta.z == -1) result |= StepDirection.NegZ;

        if (delta.y == 1) result |= StepDirection.PosY;
        else if (delta.y == -1) result |= StepDirection.NegY;

        return result;
    }

    /// <summary>
    /// Ramp direction bits for a tile delta: 1 for +x, 2 for -x, 4 for +z, 8 for -z, with y
    /// ignored; (1, 0, -1) gives 0b1001.
    /// </summary>
    public static byte RampFromDelta(TilePos delta)
    {
        byte result = 0b00000000;

        if (delta.x == 1) result |= 0b00000001;
        else if (delta.x == -1) result |= 0b00000010;

        if (delta.z == 1) result |= 0b00000100;
        else if (delta.z == -1) result |= 0b00001000;

        return result;
    }
    
    /// <summary>
    /// Whether an actor may stand at pos: the resolved tile must lie in the actor's allowed zone if
    /// it has one, be walkable for the query and not be blocked.
    /// </summary>
    public bool IsWalkable(Actor actor, TilePos pos, BlockingQuery query = BlockingQuery.Movement)
    {
        pos = ResolveNavPos(pos);
        if (actor != null)
        {
            if (actor.allowedZone != null)
            {
                if (!actor.allowedZone.tiles.Contains(pos))
                {
                    return false;
                }
            }
        }
        
        TileIndex index = (TileIndex) pos;
        ref NavigationCell cell = ref this.cells[index];
        if (!cell.IsWalkable(actor, query))
        {
            return false;
        }

        if (cell.IsBlocked(actor, query, pos, TilePos.Zero, true).blocked)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Results are cached by source island, target island and capabilities. The cache is cleared
    /// in ClearMap and whenever a reachability pass completes.
    /// </summary>
    private bool CanReachIsland(PathingFacet pather, int from, int to)
    {
        PathingIslandReachabilityCapabilities fromTo = new PathingIslandReachabilityCapabilities(from, to, pather.GetCapabilities());
        if (reachabilityCache.TryGetValue(fromTo, out bool result))
        {
            return result;
        }

        // The stamp is advanced so island state from earlier searches is ignored, and the answer
        // is cached whether it is true or false.
        islandLinkQueries++;
        result = lastReachabilityIslands[from].CanReach(islandLinkQueries, to, out int _, fromTo.capabilities);
        reachabilityCache[fromTo] = result;
        return result;
    }

    /// <summary>
    /// Island number from the last finished pass for the resolved tile, or -1 when the tile is off
    /// the map or in no island.
    /// </summary>
    public int GetPathingIsland(TilePos tile)
    {
        if (!tile.IsInBounds())
        {
            return -1;
        }
        
        tile = ResolveNavPos(tile);
        TileIndex fromIndex = (TileIndex) tile;
        ref NavigationCell fromCell = ref cells[fromIndex];
        if (fromCell.IsUnreachable())
        {
            return -1;
        }

        return fromCell.lastReachabilityIsland;
    }
    
    /// <summary>
    /// Plans a route across reachability islands when the goal lies on another island than the
    /// start. It runs a best-first search over the islands of the last pass, crossing between them
    /// through island links, with each island remembering the tile it was entered by, its parent
    /// and its costs. When the goal island is taken from the open list, the hops are handed to the
    /// pather and the entry tile of the island entered straight from the start becomes its
    /// intermediate target.
    /// </summary>
    public void SetupIntermediatePath(PathingFacet pather)
    {
        if (!pather.pathFrom.IsInBounds())
        {
            return;
        }
        
        TilePos from = ResolveNavPos(pather.pathFrom);
        TileIndex fromIndex = (TileIndex) from;
        ref NavigationCell fromCell = ref cells[fromIndex];
        if (fromCell.IsUnreachable())
        {
            return;
        }
        
        int fromIsland = fromCell.lastReachabilityIsland;
        
        TilePos to = pather.pathTo;
        int toIsland = GetPathingIsland(to);
        // An unreachable goal gives -1, which matches no island, so the search below runs until
        // its open list is empty and leaves the pather unchanged.
        if (toIsland == fromIsland)
        {
            return;
        }

        islandLinkQueries = islandLinkQueries + 1;

        List<int> open = new List<int>();
        // The start island is opened with no parent (-1), the start tile as its entry, zero cost
        // so far and the estimate to the goal.
        lastReachabilityIslands[fromCell.lastReachabilityIsland].OpenForIslandHopping(islandLinkQueries, fromIsland: -1, from, 0.0f, ComputeFromCost(from, to));
        open.Add(fromCell.lastReachabilityIsland);
        TilePos closestTo = to;
        while (open.Count > 0)
        {
            float bestCost = float.MaxValue;
            int bestIndex = -1;
            // Linear scan for the open island with the lowest total cost; a tie keeps the earlier
            // entry.
            for (int i = 0; i < open.Count; ++i)
            {
                float cost = lastReachabilityIslands[open[i]].islandHoppingTotalCost;
                if (cost < bestCost)
                {
                    bestIndex = i;
                    bestCost = cost;
                }
            }

            int island = open[bestIndex];
            open.RemoveAt(bestIndex);

            PathingReachabilityIsland currentIsland = lastReachabilityIslands[island];
            if (island == toIsland)
            {
                // Walks the parent chain back from the goal island, passing each entry tile to
                // InsertIslandHop, and stops at the island entered straight from the start island.
                while (lastReachabilityIslands[island].islandHoppingFromIsland != fromIsland)
                {
                    pather.InsertIslandHop(lastReachabilityIslands[island].islandHoppingEnterTile);
                    island = lastReachabilityIslands[island].islandHoppingFromIsland;
                }
                closestTo = lastReachabilityIslands[island].islandHoppingEnterTile;
                pather.SetupIntermediatePath(closestTo);
                return;
            }

            // islandLinks maps each neighbouring island to groups of links, and each group is
            // priced as a whole below.
            foreach (KeyValuePair<int, Dictionary<int, List<NavigationCellLink>>> candidate in currentIsland.islandLinks)
            {
                PathingReachabilityIsland candidateIsland = lastReachabilityIslands[candidate.Key];
                Dictionary<int, List<NavigationCellLink>> candidateLinks = candidate.Value;
                foreach (var kv in candidateLinks)
                {
                    bool anyWork = false;
                    float totalCost = 0.0f;
                    float bestLink = float.MaxValue;
                    float bestCost1 = float.MaxValue;
                    float bestCost2 = float.MaxValue;
                    TilePos bestLinkTo = TilePos.Invalid;
                    // The first link of a group decides whether the group is usable: a plain step
                    // adds nothing, a linker adds its LinkCost for this pather, and float.MaxValue
                    // rejects the group. That price then applies to every link in the group, and
                    // the link with the lowest cost so far plus estimate to the goal is kept.
                    foreach (NavigationCellLink link in kv.Value)
                    {
                        if (!anyWork)
                        {
                            if (link.linker == null)
                            {
                                anyWork = true;
                            }
                            else
                            {
                                totalCost = link.linker.LinkCost(pather, link.from, link.to);
                                if (totalCost >= float.MaxValue)
                                {
                                    break;
                                }
                                anyWork = true;
                            }
                        }
        
                        // Cost so far is the current island's cost, plus the estimate from its
                        // entry tile to the link's end, plus the link price. With island cost 10,
                        // estimate 3.6, price 2 and estimate 8.4 from the link end to the goal,
                        // the link ranks at 15.6 + 8.4 = 24.
                        float cost1 = currentIsland.islandHoppingToCost + ComputeFromCost(currentIsland.islandHoppingEnterTile, link.to) + totalCost;
                        float cost2 = ComputeFromCost(link.to, to);
                        float cost = cost1 + cost2;
                        if (cost < bestLink)
                        {
                            bestCost1 = cost1;
                            bestCost2 = cost2;
                            bestLink = cost;
                            bestLinkTo = link.to;
                        }
                    }
                    if (anyWork)
                    {
                        // A neighbour is opened on its first visit in this search, or reopened
                        // with a new parent when the route lowers its total by more than 1.0.
                        if (candidateIsland.islandHoppingQuery != islandLinkQueries || bestLink < candidateIsland.islandHoppingTotalCost - 1.0f)
                        {
                            candidateIsland.OpenForIslandHopping(islandLinkQueries, fromIsland: island, enterTile: bestLinkTo, bestCost1, bestCost2);
                            if (!open.Contains(candidate.Key))
                            {
                                open.Add(candidate.Key);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Whether actor can stand at pos and get there. The resolved tile must be on the map, in the
    /// actor's allowed zone, walkable, unblocked for movement and in an island of the last pass.
    /// For a character with a pather, its own tile must also be in an island, and when the islands
    /// differ CanReachIsland must allow the crossing with the pather's capabilities; other actors
    /// only need pos in some island.
    /// </summary>
    public bool IsWalkableAndReachable(Actor actor, TilePos pos)
    {
        if (!pos.IsInBounds())
        {
            return false;
        }
        pos = ResolveNavPos(pos);
        
        if (actor != null)
        {
            if (actor.allowedZone != null)
            {
                if (!actor.allowedZone.tiles.Contains(pos))
                {
                    return false;
                }
            }
        }
        
        TileIndex posIndex = (TileIndex) pos;
        ref NavigationCell posCell = ref cells[posIndex];
        if (!posCell.IsWalkable(actor, BlockingQuery.Movement))
        {
            return false;
        }

        if (posCell.IsBlocked(actor, BlockingQuery.Movement, pos, TilePos.Zero, true).blocked)
        {
            return false;
        }
        
        if (posCell.IsUnreachable())
        {
            return false;
        }

        if (actor is Character character)
        {
            if (character.pather != null)
            {
                if (!actor.tilePos.IsInBounds())
                {
                    return false;
                }
                TilePos fromTile = ResolveNavPos(actor.tilePos);
                TileIndex fromIndex = (TileIndex) fromTile;
                ref NavigationCell fromCell = ref cells[fromIndex];
                if (fromCell.IsUnreachable())
                {
                    return false;
                }
                
                if (posCell.lastReachabilityIsland != fromCell.lastReachabilityIsland)
                {
                    if (!CanReachIsland(character.pather, fromCell.lastReachabilityIsland, posCell.lastReachabilityIsland))
                    {
                        return false;
                    }
                }
            }
        }
        
        return true;
    }

    /// <summary>
    /// CloseNavSpot that always expands the open cell nearest to from.
    /// </summary>
    public bool ClosestNavSpot(Actor actor, TilePos from, ref TilePos spot, BlockingQuery query, bool reachable = true, bool lineOfSight = false, List<Actor> validLineOfSightBlockers = null, int cellLimit = 100)
    {
        return CloseNavSpot(actor, from, ref spot, query, true, reachable, lineOfSight, validLineOfSightBlockers, cellLimit);
    }

    /// <summary>
    /// Open list shared by the flood searches below; each one clears it and advances cellQuery when
    /// it starts. A search that calls another, as FindSuitableSpot calls ClosestNavSpot, makes that
    /// call before putting its own start into cellOpen.
    /// </summary>
    [OctSaveIgnoreField] private List<TilePos> cellOpen = new List<TilePos>();
    /// <summary>
    /// Searches outward from from for a walkable, unblocked spot, optionally reachable and in line
    /// of sight of from, and stores it in spot. Cells spread to nine neighbour offsets without
    /// blocking tests and are taken nearest first when closest is set, otherwise at random. After
    /// cellLimit cells it gives up and sets spot to Invalid.
    /// </summary>
    public bool CloseNavSpot(Actor actor, TilePos from, ref TilePos spot, BlockingQuery query, bool closest = false, bool reachable = true, bool lineOfSight = false, List<Actor> validLineOfSightBlockers = null, int cellLimit = 100)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        // No finished pass has placed any cell, so no spot can be reachable.
        if (reachable && this.lastReachableCount == 0)
        {
            spot = TilePos.Invalid;
            return false;
        }
        
        from = ResolveNavPos(from);
        TileIndex fromIndex = (TileIndex) from;
        ref NavigationCell fromCell = ref this.cells[fromIndex];
        // An unwalkable start is replaced by the terrain's closest walkable tile; if there is
        // none, the call fails with spot untouched.
        if (!fromCell.IsWalkable(actor, BlockingQuery.Movement))
        {
            if (Manager<TerrainManager>.Instance.ClosestWalkable(from, ref from))
            {
                fromIndex = (TileIndex) from;
                fromCell = ref this.cells[fromIndex];
            }
            else
            {
                return false;
            }
        }
        fromCell.query = this.cellQuery;
        this.cellOpen.Add(from);
        
        while (this.cellOpen.Count > 0)
        {
            int best = -1;
            if (closest)
            {
                float bestDist = float.MaxValue;
                for (int i = 0; i < this.cellOpen.Count; ++i)
                {
                    float dist = (from - this.cellOpen[i]).magnitude;
                    if (dist < bestDist)
                    {
                        best = i;
                        bestDist = dist;
                    }
                }
            }
            else
            {
                best = Random.Range(0, this.cellOpen.Count);
            }
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(TilePos delta)
            {
                TilePos childPathPos = potPos + delta;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == this.cellQuery)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }
            
            this.cellOpen.RemoveAt(best);

            // Post-decrement: with cellLimit 100 the first 100 cells taken are examined and the
            // 101st ends the search.
            if (cellLimit-- == 0)
            {
                spot = TilePos.Invalid;
                return false;
            }
            
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref cells[potIndex];
            if (potCell.IsWalkable(actor, BlockingQuery.Movement))
            {
                if (!potCell.IsBlocked(actor, query, potPos, TilePos.Zero, true).blocked)
                {
                    // With reachable false every candidate counts as reachable; with it set, an
                    // actor needs IsWalkableAndReachable and a null actor only needs the cell to
                    // be in an island.
                    bool reachableSpot = !reachable;
                    if (!reachableSpot)
                    {
                        if (actor != null)
                        {
                            reachableSpot = IsWalkableAndReachable(actor, potPos);
                        }
                        else
                        {
                            reachableSpot = !potCell.IsUnreachable();
                        }
                    }

                    if (reachableSpot)
                    {
                        // Line of sight runs from the candidate back to from, letting the given
                        // actors stand in the way.
                        if (!lineOfSight || Manager<PathingManager>.Instance.LineOfSight(actor, potPos, from, validLineOfSightBlockers))
                        {
                            spot = potPos;
                            return true;
                        }
                    }
                }
            }
            
            // Spreading ignores blocking, so it can pass through walls to find a spot.
            ProcessChild(new TilePos(1, 0, 0));
            ProcessChild(new TilePos(-1, 0, 0));
            ProcessChild(new TilePos(0, 0, 1));
            ProcessChild(new TilePos(0, 0, -1));
            ProcessChild(new TilePos(1, 0, 1));
            ProcessChild(new TilePos(1, 0, -1));
            ProcessChild(new TilePos(-1, 0, 1));
            ProcessChild(new TilePos(0, 1, 0));
            ProcessChild(new TilePos(0, -1, 0));
        }
        return false;
    }

    public delegate bool SuitableQtr(QtrTilePos pos);
    /// <summary>
    /// Finds a quarter tile that suitable accepts, near qtrPos and reachable from it on foot. The
    /// start is first snapped to a nearby reachable nav spot; if that is the start tile itself and
    /// the requested quarter is suitable, it is returned at once. Otherwise a random-order flood
    /// over ramp-adjusted horizontal steps and downward steps visits walkable cells and, in the
    /// first one with any suitable quarter, returns the quarter nearest to qtrPos.
    /// </summary>
    public bool FindSuitableNavQtrTile(Actor actor, QtrTilePos qtrPos, ref QtrTilePos result, BlockingQuery query, SuitableQtr suitable)
    {
        using (ProfilerMarker.AutoScope marker = new ProfilerMarker("FindSuitableNavQtrTile").Auto())
        {
            TilePos start = (TilePos) qtrPos;
            TilePos from = ResolveNavPos(start);
            if (!CloseNavSpot(actor, from, ref from, query, false, true))
            {
                return false;
            }

            if (from == start)
            {
                if (suitable(qtrPos))
                {
                    result = qtrPos;
                    return true;
                }
            }
            
            this.cellOpen.Clear();
            ++this.cellQuery;
            this.cellOpen.Add(from);
            // Counts cells taken; past 1000 a message is logged on every cell, but the search
            // continues.
            int whilel = 0;
            TileIndex startIndex = (TileIndex) from;
            this.cells[startIndex].query = cellQuery;
            Vector3 qtrVec = (Vector3) qtrPos;
            while (this.cellOpen.Count > 0)
            {
                int best = Random.Range(0, this.cellOpen.Count);
                TilePos potPos = this.cellOpen[best];
                void ProcessChild(StepDirection step)
                {
                    TilePos childPathPos = potPos + (TilePos) step;
                    if (!childPathPos.IsInBounds())
                    {
                        return;
                    }

                    childPathPos = ResolveNavPos(childPathPos);
                    TileIndex childIndex = (TileIndex) childPathPos;
                    ref NavigationCell childCell = ref this.cells[childIndex];
                    if (childCell.query == cellQuery)
                    {
                        return;
                    }

                    // For the start cell only, ignoreFrom skips the checks on the cell being left,
                    // so a blocked start does not trap the search.
                    if (IsBlocked(actor, query, potPos, step, potPos == from).blocked)
                    {
                        return;
                    }

                    childCell.query = this.cellQuery;
                    this.cellOpen.Add(childPathPos);
                }

                this.cellOpen.RemoveAt(best);
                if (++whilel > 1000)
                {
                    Debug.Log("Searching too far");
                }
                TileIndex potIndex = (TileIndex) potPos;
                ref NavigationCell potCell = ref this.cells[potIndex];
                if (potCell.IsWalkable(actor, BlockingQuery.Movement))
                {
                    float bestDist = float.MaxValue;
                    int closest = -1;
                    // Among a cell's four quarters, the suitable one closest to the requested
                    // quarter wins.
                    for (int i = 0; i < 4; ++i)
                    {
                        QtrTilePos qtr = new QtrTilePos(potPos, i);
                        if (suitable(qtr))
                        {
                            float dist = ((Vector3) qtr - qtrVec).magnitude;
                            if (dist < bestDist)
                            {
                                closest = i;
                                bestDist = dist;
                            }
                        }
                    }
                    
                    if (closest != -1)
                    {
                        result = new QtrTilePos(potPos, closest);
                        return true;
                    }
                }
                
                ProcessChild(potCell.FollowRamp(StepDirection.PosX));
                ProcessChild(potCell.FollowRamp(StepDirection.NegX));
                ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
                ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
                ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
                ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
                ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
                ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
                ProcessChild(StepDirection.NegY);
            }
        }

        return false;
    }

    /// <summary>
    /// Ramp-adjusted step from a cell; for a cell off the map the step is returned unchanged.
    /// </summary>
    public StepDirection FollowRamp(TileIndex from, StepDirection step)
    {
        if (!from.IsInBounds())
        {
            return step;
        }
        ref NavigationCell fromCell = ref cells[from];
        return fromCell.FollowRamp(step);
    }

    /// <summary>
    /// After the base handling, observers of the tile are told the floor changed.
    /// </summary>
    public override void FloorShifted(TilePos tilePos)
    {
        base.FloorShifted(tilePos);
        TileIndex index = (TileIndex) tilePos;
        if (cells[index].observers != null)
        {
            cells[index].observers.Invoke(tilePos);
        }
    }

    /// <summary>
    /// Like FindSuitableNavQtrTile but without first snapping to a reachable spot: the start tile
    /// is only resolved and tested for being walkable and unblocked. This flood also steps upward,
    /// and a cell is considered only when walkable and not blocked for the query.
    /// </summary>
    public bool FindSuitableQtrTile(Actor actor, QtrTilePos qtrPos, ref QtrTilePos result, BlockingQuery query, SuitableQtr suitable)
    {
        TilePos start = (TilePos) qtrPos;
        TilePos from = ResolveNavPos(start);
        TileIndex startIndex = (TileIndex) from;
        ref NavigationCell startCell = ref this.cells[startIndex];
        if (startCell.IsWalkable(actor, BlockingQuery.Movement) && !startCell.IsBlocked(actor, query, from, TilePos.Zero, true).blocked)
        {
            if (suitable(qtrPos))
            {
                result = qtrPos;
                return true;
            }
        }
            
        this.cellOpen.Clear();
        ++this.cellQuery;
        this.cellOpen.Add(from);
        
        startCell.query = this.cellQuery;
        Vector3 qtrVec = (Vector3) qtrPos;
        while (this.cellOpen.Count > 0)
        {
            int best = Random.Range(0, this.cellOpen.Count);
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(StepDirection step)
            {
                TilePos childPathPos = potPos + (TilePos) step;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                childPathPos = ResolveNavPos(childPathPos);
                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == cellQuery)
                {
                    return;
                }

                if (IsBlocked(actor, query, potPos, step, potPos == from).blocked)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }

            this.cellOpen.RemoveAt(best);
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            if (potCell.IsWalkable(actor, BlockingQuery.Movement) && !potCell.IsBlocked(actor, query, from, TilePos.Zero, true).blocked)
            {
                float bestDist = float.MaxValue;
                int closest = -1;
                for (int i = 0; i < 4; ++i)
                {
                    QtrTilePos qtr = new QtrTilePos(potPos, i);
                    if (suitable(qtr))
                    {
                        float dist = ((Vector3) qtr - qtrVec).magnitude;
                        if (dist < bestDist)
                        {
                            closest = i;
                            bestDist = dist;
                        }
                    }
                }
                    
                if (closest != -1)
                {
                    result = new QtrTilePos(potPos, closest);
                    return true;
                }
            }
                
            ProcessChild(potCell.FollowRamp(StepDirection.PosX));
            ProcessChild(potCell.FollowRamp(StepDirection.NegX));
            ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
            ProcessChild(StepDirection.NegY);
            ProcessChild(StepDirection.PosY);
        }

        return false;
    }
    
    public delegate void Visitor(TilePos pos);
    /// <summary>
    /// Visits walkable, dry cells within maxDistance of any seed, calling visitor on each cell
    /// taken. Distances grow by each step's magnitude with no blocking tests, and cells are taken
    /// in random order, so a cell first reached by a longer route can be reopened later with a
    /// shorter one, and each reopening calls visitor again.
    /// </summary>
    public void VisitNeighbors(List<TilePos> from, float maxDistance, Visitor visitor)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        // Every walkable, dry seed on the map starts at distance 0; a seed listed twice is queued
        // and visited twice.
        for (int i = 0; i < from.Count; ++i)
        {
            TilePos seedPos = from[i];
            if (seedPos.IsInBounds())
            {
                TileIndex seedIndex = (TileIndex) seedPos;
                if (Manager<WaterManager>.Instance.WaterAt(seedIndex))
                {
                    continue;
                }
                ref NavigationCell seedCell = ref this.cells[seedIndex];
                if (seedCell.IsWalkable(null, BlockingQuery.Movement))
                {
                    seedCell.QueryOpen(this.cellQuery, 0f);
                    this.cellOpen.Add(seedPos);
                }
            }
        }

        void ProcessChild(TilePos delta, ref NavigationCell parentCell, ref TilePos potPos)
        {
            TilePos childPos = potPos + delta;
            if (!childPos.IsInBounds())
            {
                return;
            }

            // A child farther than maxDistance is dropped. With maxDistance 2, the cell (2, 0, 0)
            // reached at 1 + 1 = 2 is kept, while (2, 0, 1) via a diagonal at about 1.414 + 1 =
            // 2.414 is not.
            float dist = parentCell.queryDist + delta.magnitude;
            if (dist > maxDistance)
            {
                return;
            }
            
            TileIndex childIndex = (TileIndex) childPos;
            if (Manager<WaterManager>.Instance.WaterAt((TileIndex) childPos))
            {
                return;
            }
            ref NavigationCell childCell = ref this.cells[childIndex];
            if (childCell.IsWalkable(null, BlockingQuery.Movement))
            {
                // Already seen in this search: an open cell just takes the shorter distance, while
                // a closed one is reopened and queued again.
                if (childCell.query == cellQuery)
                {
                    if (childCell.queryDist > dist)
                    {
                        if (childCell.queryOpen)
                        {
                            childCell.queryDist = dist;
                        }
                        else
                        {
                            childCell.QueryOpen(this.cellQuery, dist);
                            this.cellOpen.Add(childPos);
                        }
                    }
                }
                else
                {
                    childCell.QueryOpen(this.cellQuery, dist);
                    this.cellOpen.Add(childPos);
                }
            }
        }
        
        while (this.cellOpen.Count > 0)
        {
            int best = Random.Range(0, this.cellOpen.Count);
            TilePos potPos = this.cellOpen[best];
            this.cellOpen.RemoveAt(best);
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            // Marked closed before its neighbours are processed, so a later shorter route reopens
            // it.
            potCell.queryOpen = false;
            visitor(potPos);

            ProcessChild(new TilePos(1, 0, 0), ref potCell, ref potPos);
            ProcessChild(new TilePos(-1, 0, 0), ref potCell, ref potPos);
            ProcessChild(new TilePos(0, 0, 1), ref potCell, ref potPos);
            ProcessChild(new TilePos(0, 0, -1), ref potCell, ref potPos);
            ProcessChild(new TilePos(1, 0, 1), ref potCell, ref potPos);
            ProcessChild(new TilePos(1, 0, -1), ref potCell, ref potPos);
            ProcessChild(new TilePos(-1, 0, 1), ref potCell, ref potPos);
            ProcessChild(new TilePos(-1, 0, -1), ref potCell, ref potPos);
            ProcessChild(new TilePos(0, -1, 0), ref potCell, ref potPos);
            ProcessChild(new TilePos(0, 1, 0), ref potCell, ref potPos);
        }
    }
    
    public delegate bool Suitable(TilePos pos);
    /// <summary>
    /// Random-order flood from the nav spot nearest to from, following unblocked steps, returning
    /// the first walkable cell that suitable accepts.
    /// </summary>
    public bool FindSuitableSpot(Actor actor, TilePos from, ref TilePos spot, BlockingQuery query, Suitable suitable)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        from = ResolveNavPos(from);
        if (!ClosestNavSpot(actor, from, ref from, query))
        {
            return false;
        }
        this.cellOpen.Add(from);
        
        TileIndex searchIndex = (TileIndex) from;
        this.cells[searchIndex].query = this.cellQuery;
        while (this.cellOpen.Count > 0)
        {
            int best = Random.Range(0, this.cellOpen.Count);
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(StepDirection step)
            {
                TilePos childPathPos = potPos + (TilePos) step;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                childPathPos = ResolveNavPos(childPathPos);
                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == cellQuery)
                {
                    return;
                }

                if (IsBlocked(actor, query, potPos, step, potPos == from).blocked)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }

            this.cellOpen.RemoveAt(best);
            
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            if (potCell.IsWalkable(actor, BlockingQuery.Movement) && suitable(potPos))
            {
                spot = potPos;
                return true;
            }
            ProcessChild(potCell.FollowRamp(StepDirection.PosX));
            ProcessChild(potCell.FollowRamp(StepDirection.NegX));
            ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
            ProcessChild(StepDirection.NegY);
        }

        return false;
    }

    public delegate bool SpotFilter(TilePos tile);
    /// <summary>
    /// Random-order flood from a nav spot near pos, returning the first walkable cell at horizontal
    /// distance minDist or more from pos that filter accepts. A cell's neighbours are queued only
    /// while that cell is closer than maxDist, so a neighbour one step past maxDist can still be
    /// queued and returned.
    /// </summary>
    public bool FindRandomSpotNearby(Actor actor, TilePos pos, ref TilePos spot, float minDist, float maxDist, SpotFilter filter = null)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        // Clamped onto the map before resolving, so off-map positions are accepted.
        pos = pos.Clamped();
        pos = ResolveNavPos(pos);
        if (!ClosestNavSpot(actor, pos, ref pos, BlockingQuery.Nearby))
        {
            return false;
        }
        this.cellOpen.Add(pos);
        
        TileIndex searchIndex = (TileIndex) pos;
        this.cells[searchIndex].query = this.cellQuery;
        while (this.cellOpen.Count > 0)
        {
            int best = Random.Range(0, this.cellOpen.Count);
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(StepDirection step)
            {
                TilePos childPathPos = potPos + (TilePos) step;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                childPathPos = ResolveNavPos(childPathPos);
                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == cellQuery)
                {
                    return;
                }

                if (IsBlocked(actor, BlockingQuery.Nearby, potPos, step, potPos == pos).blocked)
                {
                    return;
                }

                if (OctoberMath.DiffIgnoreFloorHeight(potPos, pos).magnitude >= maxDist)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }

            this.cellOpen.RemoveAt(best);
            
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            if (potCell.IsWalkable(actor, BlockingQuery.Movement))
            {
                if (OctoberMath.DiffIgnoreFloorHeight(potPos, pos).magnitude >= minDist)
                {
                    if (filter == null || filter(potPos))
                    {
                        spot = potPos;
                        return true;
                    }
                }
            }
            ProcessChild(potCell.FollowRamp(StepDirection.PosX));
            ProcessChild(potCell.FollowRamp(StepDirection.NegX));
            ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
            ProcessChild(StepDirection.NegY);
        }

        return false;
    }

    public delegate float Scorer(TilePos pos);
    /// <summary>
    /// Greedy search that always expands the open cell with the highest score. It returns the first
    /// walkable cell whose score is at least minScore.
    /// </summary>
    public bool FindBestSpot(Actor actor, TilePos pos, ref TilePos spot, float minScore, BlockingQuery query, Scorer scorer)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        pos = ResolveNavPos(pos);
        if (!ClosestNavSpot(actor, pos, ref pos, query))
        {
            return false;
        }
        this.cellOpen.Add(pos);
        
        TileIndex searchIndex = (TileIndex) pos;
        this.cells[searchIndex].query = this.cellQuery;
        while (this.cellOpen.Count > 0)
        {
            int best = -1;
            float bestScore = -1.0f;
            // Every open cell is scored again on each iteration, so scorer runs once per open cell
            // per step. A tie keeps the earlier cell, and best == -1 lets the first cell count
            // even when every score is below -1.
            for (int i = 0; i < this.cellOpen.Count; ++i)
            {
                float score = scorer(this.cellOpen[i]);
                if (best == -1 || score > bestScore)
                {
                    best = i;
                    bestScore = score;
                }
            }
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(StepDirection step)
            {
                TilePos childPathPos = potPos + (TilePos) step;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                childPathPos = ResolveNavPos(childPathPos);
                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == cellQuery)
                {
                    return;
                }

                if (IsBlocked(actor, query, potPos, step, potPos == pos).blocked)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }

            this.cellOpen.RemoveAt(best);
            
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            if (potCell.IsWalkable(actor, BlockingQuery.Movement))
            {
                // Only the score of the cell just taken is compared with minScore.
                if (bestScore >= minScore)
                {
                    spot = potPos;
                    return true;
                }
            }
            ProcessChild(potCell.FollowRamp(StepDirection.PosX));
            ProcessChild(potCell.FollowRamp(StepDirection.NegX));
            ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
            ProcessChild(StepDirection.NegY);
        }

        return false;
    }

    /// <summary>
    /// Same mapping as StepDirectionFromDelta without clamping.
    /// </summary>
    public static StepDirection StepFromDelta(TilePos delta)
    {
        StepDirection result = StepDirection.None;
        if (delta.x == 1) result |= StepDirection.PosX;
        else if (delta.x == -1) result |= StepDirection.NegX;

        if (delta.z == 1) result |= StepDirection.PosZ;
        else if (delta.z == -1) result |= StepDirection.NegZ;

        if (delta.y == 1) result |= StepDirection.PosY;
        else if (delta.y == -1) result |= StepDirection.NegY;

        return result;
    }

    /// <summary>
    /// Unit vector for a step; if both directions of an axis are set, the positive one wins.
    /// </summary>
    public static Vector3 DeltaFromStep(StepDirection step)
    {
        Vector3 delta = Vector3.zero;
        if ((step & StepDirection.PosX) == StepDirection.PosX) delta += Vector3.right;
        else if ((step & StepDirection.NegX) == StepDirection.NegX) delta += Vector3.left;

        if ((step & StepDirection.PosZ) == StepDirection.PosZ) delta += Vector3.forward;
        else if ((step & StepDirection.NegZ) == StepDirection.NegZ) delta += Vector3.back;

        if ((step & StepDirection.PosY) == StepDirection.PosY) delta += Vector3.up;
        else if ((step & StepDirection.NegY) == StepDirection.NegY) delta += Vector3.down;

        return delta;
    }
    
    /// <summary>
    /// Finds the nearest walkable, unblocked cell to pos, expanding nearest first, and places spot
    /// inside it: x and z stay as close to pos as a body of the given radius allows with Skin to
    /// spare, and y comes from GetFloorAt. With radius 0.2 in the cell at x 3, x is clamped to the
    /// range 3.21 to 3.79.
    /// </summary>
    public bool FindClosestWalkableSpot(Vector3 pos, ref Vector3 spot, float radius = 0.2f)
    {
        this.cellOpen.Clear();
        ++this.cellQuery;
        TilePos spotCenter = (TilePos) pos;
        this.cellOpen.Add(spotCenter);
        
        TileIndex searchIndex = (TileIndex) spotCenter;
        this.cells[searchIndex].query = this.cellQuery;
        while (this.cellOpen.Count > 0)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < this.cellOpen.Count; ++i)
            {
                float dist = (pos - (Vector3) this.cellOpen[i]).magnitude;
                if (dist < bestDist)
                {
                    best = i;
                    bestDist = dist;
                }
            }
            TilePos potPos = this.cellOpen[best];
            void ProcessChild(StepDirection step)
            {
                TilePos childPathPos = potPos + (TilePos) step;
                if (!childPathPos.IsInBounds())
                {
                    return;
                }

                childPathPos = ResolveNavPos(childPathPos);
                TileIndex childIndex = (TileIndex) childPathPos;
                ref NavigationCell childCell = ref this.cells[childIndex];
                if (childCell.query == cellQuery)
                {
                    return;
                }

                // The block test starts at the child and looks one more step in the same
                // direction, with the child's own cell ignored.
                if (IsBlocked(null, BlockingQuery.Movement, childPathPos, step, true).blocked)
                {
                    return;
                }

                childCell.query = this.cellQuery;
                this.cellOpen.Add(childPathPos);
            }

            this.cellOpen.RemoveAt(best);
            
            TileIndex potIndex = (TileIndex) potPos;
            ref NavigationCell potCell = ref this.cells[potIndex];
            if (!potCell.IsBlocked(null, BlockingQuery.Movement, potPos, TilePos.Zero, true).blocked &&
                potCell.IsWalkable(null, BlockingQuery.Movement))
            {
                spot = pos;
                spot.x = Mathf.Clamp(spot.x, potPos.x + radius + Skin, potPos.x + (1f - radius) - Skin);
                spot.z = Mathf.Clamp(spot.z, potPos.z + radius + Skin, potPos.z + (1f - radius) - Skin);
                spot.y = potPos.y + radius;
                spot.y = Manager<PathingManager>.Instance.GetFloorAt(null, spot, out _, BlockingQuery.Movement);
                return true;
            }
            
            ProcessChild(potCell.FollowRamp(StepDirection.PosX));
            ProcessChild(potCell.FollowRamp(StepDirection.NegX));
            ProcessChild(potCell.FollowRamp(StepDirection.PosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.PosXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXPosZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegXNegZ));
            ProcessChild(potCell.FollowRamp(StepDirection.NegY));
            ProcessChild(StepDirection.PosY);
        }

        return false;
    }

    /// <summary>
    /// Per-frame driver that does nothing until a map exists. In order it runs one reachability
    /// slice of 500 cells, fast-lane searches, the island visualizer, slow-lane searches, one
    /// visualizer redraw and a debug outline around the cursor. Both lanes draw on one shared cell
    /// budget per tick.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);
        
        if (!haveMap)
        {
            return;
        }
        
        if (this.performReachability)
        {
            using (ProfilerMarker.AutoScope marker = new ProfilerMarker("PerformReachibility").Auto())
            {
                PerformReachabilityQuery(500);
            }
        }

        float dilation = TimeManager.Instance.dilation;
        int maxCells = 250;
        // The cell budget grows with time dilation: 250 at dilation 1 or below, otherwise 250 * (1
        // + (d - 1) / 9), so dilation 10 gives 500.
        int maxCellsParse = Mathf.Max(maxCells, Mathf.RoundToInt(maxCells * (1f + ((dilation - 1f) / 9f))));
        int cellsExamined = 0;

        using (ProfilerMarker.AutoScope marker = new ProfilerMarker("FastPath").Auto())
        {
            // Each fast search gets a single 20-cell slice. A search still running after that
            // slice is moved to the back of the slow lane, so the fast lane only finishes searches
            // that end within 20 expansions.
            while (fastLane.pathRequests.Count > 0 && cellsExamined < maxCellsParse)
            {
                if (fastLane.currentPather == null)
                {
                    if (fastLane.pathRequests.Count <= 0)
                    {
                        break;
                    }

                    fastLane.NewPather(fastLane.pathRequests[0]);
                    // If no search is running after NewPather, the loop moves to the next request
                    // without spending cells.
                    if (fastLane.currentPather == null)
                    {
                        continue;
                    }
                }

                cellsExamined += fastLane.ProcessPath(20);
                if (fastLane.currentPather != null)
                {
                    PathingFacet promote = fastLane.currentPather;
                    fastLane.RemovePathRequest(fastLane.currentPather);
                    slowLane.AddPathRequest(promote);
                }
            }
        }

        // Shows the island under the cursor, or -1 when the cursor is off the map or on a cell in
        // no island.
        if (visualizer != null)
        {
            TilePos cursor = SelectionManager.Instance.GetCursorCoords();
            if (cursor.IsInBounds())
            {
                TileIndex cursorIndex = (TileIndex) (TilePos) cursor;
                ref NavigationCell cursorCell = ref this.cells[cursorIndex];
                if (!cursorCell.IsUnreachable())
                {
                    visualizer.SetIsland(cursorCell.lastReachabilityIsland);
                }
                else
                {
                    visualizer.SetIsland(-1);
                }
            }
            else
            {
                visualizer.SetIsland(-1);
            }
        }

        using (ProfilerMarker.AutoScope marker = new ProfilerMarker("SlowPath").Auto())
        {
            while (slowLane.pathRequests.Count > 0 && cellsExamined < maxCellsParse)
            {
                if (slowLane.currentPather == null)
                {
                    if (slowLane.pathRequests.Count <= 0)
                    {
                        break;
                    }

                    slowLane.NewPather(slowLane.pathRequests[0]);
                    if (slowLane.currentPather == null)
                    {
                        continue;
                    }
                }

                // The slow lane gets whatever budget the fast lane left; an unfinished search
                // keeps its state and continues on the next tick.
                cellsExamined += slowLane.ProcessPath(maxCellsParse - cellsExamined);
            }
        }

        {
            // Only one queued visualizer redraws per tick.
            if (this.dirtyVisualizers.Count > 0)
            {
                this.dirtyVisualizers[0].UpdateLine();
                this.dirtyVisualizers.RemoveAt(0);
            }
        }

        void DrawSquare(Vector3[] square, Vector3 offset, Color color)
        {
            for (int i = 0; i < square.Length; ++i)
            {
                // Joins each corner to the next and the last back to the first; a duration of 0
                // draws the lines for one frame.
                Debug.DrawLine(square[i] + offset, square[(i + 1) % square.Length] + offset, color, 0f, false);
            }
        }

        // Debug outline of the cells around the cursor
        TilePos cursorCoords = SelectionManager.Instance.GetCursorCoords();
        // Debug outline over the 3 by 3 columns around the cursor, from three levels above to
        // three below. A green square marks cells in the last islands, and the first floor found
        // going down is outlined red for water, cyan for walkable terrain, or yellow one unit up
        // for other terrain.
        for (int dx = -1; dx <= 1; ++dx)
        {
            for (int dz = -1; dz <= 1; ++dz)
            {
                bool floorDrawn = false;
                for (int dy = 3; dy >= -3; --dy)
                {
                    TilePos debugPos = cursorCoords + new TilePos(dx, dy, dz);
                    if (!debugPos.IsInBounds())
                    {
                        continue;
                    }

                    TileIndex debugIndex = (TileIndex) debugPos;
                    ref NavigationCell debugCell = ref this.cells[debugIndex];
                    Vector3 center = (Vector3) debugPos;
                    Vector3[] corners =
                    {
                        center + new Vector3(-0.4f, 0f, -0.4f),
                        center + new Vector3(0.4f, 0f, -0.4f),
                        center + new Vector3(0.4f, 0f, 0.4f),
                        center + new Vector3(-0.4f, 0f, 0.4f),
                    };

                    if (debugCell.lastReachabilityQuery == this.lastReachabilityQuery)
                    {
                        DrawSquare(corners, Vector3.up * 0.1f, Color.green);
                    }

                    if (!floorDrawn)
                    {
                        if (Manager<WaterManager>.Instance.WaterAt(debugIndex))
                        {
                            DrawSquare(corners, Vector3.zero, Color.red);
                            floorDrawn = true;
                        }
                        else if (debugCell.walkableTerrain)
                        {
                            DrawSquare(corners, Vector3.zero, Color.cyan);
                            floorDrawn = true;
                        }
                        else if (Manager<TerrainManager>.Instance.TileType(debugPos) != default(TerrainTileType))
                        {
                            DrawSquare(corners, Vector3.up, Color.yellow);
                            floorDrawn = true;
                        }
                    }
                }
            }
        }
    }
    #endregion
}

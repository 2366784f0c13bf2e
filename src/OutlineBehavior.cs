/*
 * Draws an outline around a set of tile positions. The outline is either one procedural band mesh
 * or prefab pieces instanced per tile, and an optional flat collision mesh covers the same tiles.
 * An actor or caller supplies the positions. SetupMesh creates fresh Mesh objects and has to run
 * before UpdateMesh, which rebuilds everything from scratch. For each walkable tile, UpdateMesh
 * asks the pathing system which of the eight neighbours are also in the set, then either picks
 * edge, corner, cup or box prefabs from GetMeshSet or, when that returns null, appends bevelled
 * band quads whose heights come from InterpPosition. The meshes dictionary carries instanced
 * pieces between rebuilds so that pieces which still fit are reused, and LayerShown and
 * LayerHidden toggle their visibility.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Subclasses choose the rendering path. Overriding GetMeshSet to return a set switches every tile
/// to instanced pieces. GetColor tints the first renderer's material in SetActor and each instanced
/// piece through its property block.
/// </summary>
public class OutlineBehavior : ActorBehavior
{
    #region Fields & Properties
    /// <summary>
    /// Instanced prefab pieces per tile, kept across UpdateMesh calls so a rebuild only creates,
    /// replaces or removes pieces whose neighbourhood changed; it stays empty while GetMeshSet
    /// returns null.
    /// </summary>
    private Dictionary<TilePos, OutlineTileMeshes> meshes = new Dictionary<TilePos, OutlineTileMeshes>();
    /// <summary>
    /// Distance from a tile boundary to the inner line of the procedural band. The band spans edge
    /// − Thickness to edge, so the default 0.15 with Thickness 0.1 draws it from 0.05 to 0.15 in
    /// from each side.
    /// </summary>
    public float edge { get; private set; } = 0.15f;

    /// <summary>
    /// Procedural outline geometry, cleared and refilled by every UpdateMesh; null until SetupMesh
    /// has run.
    /// </summary>
    public Mesh renderMesh { get; private set; }
    /// <summary>
    /// Holds one full-tile quad per visible walkable tile for the MeshCollider. It stays null when
    /// the object has no MeshCollider, and UpdateMesh uses that null to skip all collision work.
    /// </summary>
    public Mesh collisionMesh { get; private set; }
    public MeshFilter meshFilter { get; private set; }
    public MeshCollider meshCollider { get; private set; }

    /// <summary>
    /// Set only when SetActor receives an OutlineActor; for any other actor it keeps its previous
    /// value.
    /// </summary>
    public OutlineActor outline { get; private set; }
    /// <summary>
    /// The tile set being outlined. UpdateMesh, LayerShown and LayerHidden enumerate it directly,
    /// so it must be assigned before any of them runs. Tiles match by TilePos equality including y,
    /// so the same x and z on another level is a different tile.
    /// </summary>
    public HashSet<TilePos> positions { get; private set; }

    /// <summary>
    /// Width of the procedural band, shared by every instance because it is static; a change moves
    /// the band of all outlines on their next UpdateMesh.
    /// </summary>
    public static float Thickness = 0.1f;
    #endregion

    #region Public Methods
    /// <summary>
    /// Takes effect only on the next UpdateMesh; no rebuild is started here.
    /// </summary>
    public void SetEdge(float edge) => this.edge = edge;
    /// <summary>
    /// Replaces the tile set and recreates the Mesh objects, but builds no geometry. The caller has
    /// to follow with UpdateMesh, or the new meshes stay empty and pieces of dropped tiles remain
    /// in meshes.
    /// </summary>
    public void SetPositions(HashSet<TilePos> positions)
    {
        this.positions = positions;
        SetupMesh();
    }

    /// <summary>
    /// Binds to an OutlineActor: takes its manager and tile set, builds the meshes, then tints the
    /// first renderer. Any other actor type only reaches the base call, which leaves positions and
    /// all geometry as they were.
    /// </summary>
    public override void SetActor(Actor actor)
    {
        base.SetActor(actor);
        // A null actor is still handed to the base class, but nothing of the outline changes, so
        // the existing geometry remains in place.
        if (actor == null) return;

        outline = actor as OutlineActor;
        if (outline != null)
        {
            manager = outline.Manager;
            // The actor's tileIndex becomes the outlined set. Later changes to the actor's tiles
            // show only after UpdateMesh is called again.
            this.positions = outline.tileIndex;
            // SetupMesh must come first, because UpdateMesh clears and fills renderMesh and writes
            // through meshFilter, and both are null before it.
            SetupMesh();
            UpdateMesh();
            // Colours only the procedural mesh's material; instanced pieces get their colour
            // separately in InstanceMesh.
            this.renderers[0].material.color = GetColor();
        }
    }

    /// <summary>
    /// Position updates are ignored so the transform stays where it is. Procedural vertices are in
    /// tile coordinates and instanced pieces sit at a localPosition equal to their tile, so moving
    /// the transform would shift the whole outline off its tiles.
    /// </summary>
    public override void SetPos(Vector3 pos) { }

    /// <summary>
    /// Creates fresh meshes and hooks them to the MeshFilter and, when present, the MeshCollider.
    /// Each call replaces the previous Mesh references, so earlier geometry stops showing until
    /// UpdateMesh fills the new ones.
    /// </summary>
    public void SetupMesh()
    {
        renderMesh = new Mesh();
        // Needs a MeshFilter on the same GameObject; unlike the collider it is used without a null
        // check.
        meshFilter = GetComponent<MeshFilter>();
        meshFilter.mesh = renderMesh;

        meshCollider = GetComponent<MeshCollider>();
        // The collider is optional; without one, collisionMesh is not created here and all
        // collision work in UpdateMesh is skipped.
        if (meshCollider != null)
        {
            collisionMesh = new Mesh();
            meshCollider.sharedMesh = collisionMesh;
        }
    }

/// <summary>
/// Protected so that subclasses can reach the manager; it is set from the actor in SetActor or
/// through SetManager.
/// </summary>
protected IOutlineManager manager { get; private set; }
public void SetManager(IOutlineManager manager) => this.manager = manager;

/// <summary>
/// When true, NeighborIncluded lets a neighbour test move up or down one level through ramps, so an
/// outline can continue across a change in height.
/// </summary>
public bool followRamps { get; private set; }
public void SetFollowRamps(bool followRamps) => this.followRamps = followRamps;

/// <summary>
/// Returns the surface point at fractional offsets x and z (0 to 1) inside a tile. A floor prop
/// wins over a ramp because it is checked first. On a floor the point is flat at tile.y, on a ramp
/// its y comes from the ramp's FloorHeight at that point, and otherwise terrain interpolation
/// decides. Example: tile (3, 1, 5) with x 0.85 and z 0.05 on a floor prop gives (3.85, 1, 5.05).
/// Two prop queries run per call, and every quad calls this four times.
/// </summary>
private Vector3 InterpPosition(TilePos tile, float x, float z)
    {
        // Check if there's a floor prop at this position
        FloorPropActor floorProp = Manager<PropManager>.Instance.PropCategoryAt(tile, "Oct.Props.Categories.Floors", PropState.PlacedStartedOrCompleted, PropYaw.Any, null) as FloorPropActor;
        // The lookup is cast with as, so a prop in the floor category that is not a FloorPropActor
        // falls through to the ramp check.
        if (floorProp != null)
        {
            // Floor props present as flat - no height interpolation needed
            Vector3 result = Vector3.zero;
            result.x = tile.x + x;
            result.y = tile.y;
            result.z = tile.z + z;
            return result;
        }

        // Check if there's a ramp prop at this position
        RampPropActor rampProp = Manager<PropManager>.Instance.PropCategoryAt(tile, "Oct.Props.Categories.Stairs", PropState.PlacedStartedOrCompleted, PropYaw.Any, null) as RampPropActor;
        // Reached only when no floor prop was found, so a tile with both kinds of prop is treated
        // as flat.
        if (rampProp != null)
        {
            // Use the ramp's FloorHeight for the height at this point
            Vector3 result = Vector3.zero;
            result.x = tile.x + x;
            result.y = tile.y;  // Start with base position
            result.z = tile.z + z;
            // y is filled with the base height first so the point handed to FloorHeight is
            // complete; the result replaces y rather than adding to it.
            result.y = rampProp.FloorHeight(result);  // FloorHeight returns the absolute height
            return result;
        }

        // Default case - use terrain interpolation
        return Manager<TerrainManager>.Instance.InterpPosition(tile, x, z, false);
    }
    #endregion

    #region OutlineMesh Methods
    /// <summary>
    /// Returning null, as here, selects the procedural band in UpdateMesh; an override that returns
    /// a set switches every visible walkable tile to instanced prefab pieces. It is called once per
    /// such tile on every rebuild.
    /// </summary>
    public virtual OutlineMeshSet GetMeshSet() => null;
    /// <summary>
    /// Used both for the first renderer's material in SetActor and as _InstanceColor0 on every
    /// instanced piece.
    /// </summary>
    public virtual Color GetColor() => Color.white;

    /// <summary>
    /// Re-shows instanced pieces tile by tile. A tile whose own layer is still hidden stays
    /// invisible, so a set that is partly hidden stays partly hidden. Only instanced pieces are
    /// handled here.
    /// </summary>
    public override void LayerShown()
    {
        base.LayerShown();
        foreach (TilePos pos in positions)
        {
            OutlineTileMeshes tileMesh;
            // Tiles without instanced pieces are skipped; on the procedural path, that is every
            // tile.
            if (meshes.TryGetValue(pos, out tileMesh))
            {
                tileMesh.SetVisible(!Manager<PropManager>.Instance.LayerHidden(pos));
            }
        }
    }
    /// <summary>
    /// Hides every instanced piece, whatever the layer state of its own tile; only instanced pieces
    /// are handled here.
    /// </summary>
    public override void LayerHidden()
    {
        base.LayerHidden();
        foreach (TilePos pos in positions)
        {
            OutlineTileMeshes tileMesh;
            if (meshes.TryGetValue(pos, out tileMesh))
            {
                tileMesh.SetVisible(false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the outline from scratch in three stages. It drops pieces of tiles no longer in
    /// positions. It then handles each visible walkable tile: a collision quad, plus either updated
    /// instanced pieces or appended band quads. Last, it uploads the lists to the meshes. SetupMesh
    /// must have run first. Every quad is written as six unshared vertices, so vertex and index
    /// counts grow by six per quad.
    /// </summary>
    public void UpdateMesh()
    {
        // Clearing empties vertices and triangles together, so the assignments at the end never
        // mix old and new index ranges.
        renderMesh.Clear();
        if (collisionMesh != null) collisionMesh.Clear();

        var verts = new List<Vector3>();
        var tris = new List<int>();
        var collisionVerts = new List<Vector3>();
        var collisionTris = new List<int>();
        // Only the first four slots are used. Each quad refills them before its corners are copied
        // into a vertex list.
        var quadVerts = new Vector3[8]; //Not actually a quad but compelled by consistency

        // Stale keys are gathered first because removing entries from a Dictionary while
        // enumerating it throws InvalidOperationException.
        var lingeringTiles = new List<TilePos>();
        foreach (var kvp in meshes)
        {
            if (!positions.Contains(kvp.Key))
            {
                lingeringTiles.Add(kvp.Key);
            }
        }
        foreach (var pos in lingeringTiles)
        {
            OutlineTileMeshes tileMesh;
            if (meshes.TryGetValue(pos, out tileMesh))
            {
                // All ten slots are passed to ClearSlot before the entry is dropped, since after
                // Remove nothing in this class can reach those pieces again.
                tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                tileMesh.ClearSlot(ref tileMesh.cup);
                tileMesh.ClearSlot(ref tileMesh.box);

                meshes.Remove(pos);
            }
        }
        lingeringTiles.Clear();

        // Tiles are processed independently: each reads neighbour membership from positions and
        // writes only its own entry in meshes.
        foreach (var tilePos in positions)
        {
            // Reports whether the tile one step from tilePos is also in positions. A step the
            // pathing system marks as blocked for outlines counts as not included, even when that
            // neighbour is in the set, so the outline also closes along blocked crossings. With
            // followRamps, the target can move one level up from this tile's ramp bits or one
            // level down from the neighbour's ramp value.
            bool NeighborIncluded(StepDirection step)
            {
                if (!Manager<PathingManager>.Instance.IsBlocked((Actor)null, BlockingQuery.Outlines, tilePos, step, false, true, true).blocked)
                {
                    if (followRamps) // Follow ramps when outlining.
                    {
                        // This tile's ramp bits map to directions: 1 for PosX, 2 for NegX, 4 for
                        // PosZ and 8 for NegZ. A set bit adds PosY, so the neighbour is looked up
                        // one level higher. X and Z are tested separately, so a step carrying both
                        // parts can gain PosY from either.
                        if ((step & StepDirection.PosX) == StepDirection.PosX)
                        {
                            if ((Manager<PathingManager>.Instance.GetRamp(tilePos) & 1) == 1) step |= StepDirection.PosY;
                        }
                        else if ((step & StepDirection.NegX) == StepDirection.NegX)
                        {
                            if ((Manager<PathingManager>.Instance.GetRamp(tilePos) & 2) == 2) step |= StepDirection.PosY;
                        }
                        if ((step & StepDirection.PosZ) == StepDirection.PosZ)
                        {
                            if ((Manager<PathingManager>.Instance.GetRamp(tilePos) & 4) == 4) step |= StepDirection.PosY;
                        }
                        else if ((step & StepDirection.NegZ) == StepDirection.NegZ)
                        {
                            if ((Manager<PathingManager>.Instance.GetRamp(tilePos) & 8) == 8) step |= StepDirection.PosY;
                        }
                    }
                    TilePos pos = tilePos + (TilePos)step;
                    if (followRamps)
                    {
                        byte nextId = Manager<PathingManager>.Instance.GetRamp(pos);
                        // When the neighbour's ramp value equals 128, membership is checked on the
                        // level below instead.
                        if (nextId == 128)
                        {
                            pos.y--;
                        }
                    }
                    // Membership is exact TilePos equality, so a neighbour at another height
                    // matches only through the ramp adjustments above.
                    return positions.Contains(pos);
                }
                // A blocked step counts as outside the set, so the outline closes on that side.
                return false;
            }

            // Creates one piece from a prefab, tints it, parents it to this object and places it
            // at the current tilePos with the given yaw. The descriptor records whether a corner
            // is "inner" or "outer", so a later rebuild can tell whether the piece in a corner
            // slot is the right kind; edges, cups and boxes pass null.
            OutlineMeshBehavior InstanceMesh(OutlineMeshBehavior prefab, float yaw, string descriptor)
            {
                OutlineMeshBehavior instance = OctBehavior.InstantiatePrefab<OutlineMeshBehavior>(prefab);
                // A property block tints this one instance without assigning it a different
                // material.
                MaterialPropertyBlock props = OctBehavior.GetMatProps(instance.renderers[0]);
                props.SetColor("_InstanceColor0", GetColor());
                instance.renderers[0].SetPropertyBlock(props);

                // worldPositionStays false makes the following position and rotation relative to
                // this object, the same space the procedural vertices use.
                instance.transform.SetParent(transform, false);
                instance.transform.localPosition = tilePos;
                // Yaw turns one prefab into every orientation. Callers use 0 for the +X edge, 90
                // for −Z, 180 for −X and −90 for +Z. The corners use the same angles in the same
                // order: +X−Z, −X−Z, −X+Z and +X+Z.
                instance.transform.localRotation = Quaternion.Euler(0, yaw, 0);
                instance.SetDescriptor(descriptor);
                return instance;
            }

            // Only tiles walkable under the RoomBoundary query get a collision quad, a band or
            // pieces; for other tiles in positions, nothing here changes their entries in meshes.
            if (Manager<PathingManager>.Instance.IsWalkable(null, tilePos, BlockingQuery.RoomBoundary))
            {
                // A hidden layer hides this tile's existing pieces and skips the tile completely,
                // so it gets no collision quad and no band until a rebuild runs with the layer
                // shown.
                if (Manager<PropManager>.Instance.LayerHidden(tilePos))
                {
                    OutlineTileMeshes tileMesh;
                    if (meshes.TryGetValue(tilePos, out tileMesh))
                    {
                        tileMesh.SetVisible(false);
                    }
                    continue;
                }

                // A small lift above the interpolated surface, plus the floor offset of a prop
                // under the tile. Example: a prop at y 2 whose FloorHeight here is 2.25 gives
                // 0.0175 + 0.25 = 0.2675.
                float height = 0.0175f;
                // Queried with the Outlines blocking query; only a PropActor result changes the
                // height.
                PropActor prop = Manager<PathingManager>.Instance.GetProp(actor, tilePos, BlockingQuery.Outlines, true, true, true) as PropActor;
                if (prop != null)
                {
                    height += prop.FloorHeight(tilePos) - prop.tilePos.y;
                }

                // Physics collision mesh - always use simple quad for consistent collider behavior
                if (collisionMesh != null)
                {
                    // The collision quad always spans the whole tile, 0 to 1 on both axes,
                    // whichever rendering path is used, so the collider covers every visible
                    // outlined tile completely.
                    quadVerts[0] = InterpPosition(tilePos, 0f, 0f) + Vector3.up * height;
                    quadVerts[1] = InterpPosition(tilePos, 1f, 0f) + Vector3.up * height;
                    quadVerts[2] = InterpPosition(tilePos, 0f, 1f) + Vector3.up * height;
                    quadVerts[3] = InterpPosition(tilePos, 1f, 1f) + Vector3.up * height;

                    // Triangles run 0-2-3 and 0-3-1. The path from (0,0) through (0,1) to (1,1) is
                    // clockwise seen from above, which Unity treats as the front face, so the quad
                    // faces up.
                    collisionVerts.Add(quadVerts[0]);
                    collisionVerts.Add(quadVerts[2]);
                    collisionVerts.Add(quadVerts[3]);

                    collisionVerts.Add(quadVerts[0]);
                    collisionVerts.Add(quadVerts[3]);
                    collisionVerts.Add(quadVerts[1]);

                    // The six indices point at the six vertices just appended; no vertex is shared
                    // between triangles.
                    collisionTris.Add(collisionVerts.Count - 6);
                    collisionTris.Add(collisionVerts.Count - 5);
                    collisionTris.Add(collisionVerts.Count - 4);

                    collisionTris.Add(collisionVerts.Count - 3);
                    collisionTris.Add(collisionVerts.Count - 2);
                    collisionTris.Add(collisionVerts.Count - 1);
                }

                // The cardinal flags decide which sides are open. A diagonal flag is consulted
                // only when both cardinals beside it are included, where a missing diagonal calls
                // for an inner corner.
                bool xPos = NeighborIncluded(StepDirection.PosX);
                bool xNeg = NeighborIncluded(StepDirection.NegX);
                bool zPos = NeighborIncluded(StepDirection.PosZ);
                bool zNeg = NeighborIncluded(StepDirection.NegZ);

                // Each diagonal goes through NeighborIncluded on its own, so it can report
                // included even when the cardinals beside it are blocked; the checks that follow
                // ignore it in that case.
                bool xPosZPos = NeighborIncluded(StepDirection.PosXPosZ);
                bool xPosZNeg = NeighborIncluded(StepDirection.PosXNegZ);
                bool xNegZPos = NeighborIncluded(StepDirection.NegXPosZ);
                bool xNegZNeg = NeighborIncluded(StepDirection.NegXNegZ);

                // Null selects the procedural band in the else branch below; a set selects
                // instanced pieces for this tile.
                OutlineMeshSet ms = GetMeshSet();
                if (ms != null)
                {
                    // Uses the same query as height but starts from 0, so pieces sit at the tile
                    // base plus the prop's floor offset, without the extra lift the band gets.
                    float actualHeight = 0f;
                    PropActor meshProp = Manager<PathingManager>.Instance.GetProp(actor, tilePos, BlockingQuery.Outlines, true, true, true) as PropActor;
                    if (meshProp != null)
                    {
                        actualHeight += meshProp.FloorHeight(tilePos) - meshProp.tilePos.y;
                    }

                    OutlineTileMeshes tileMesh;
                    // A tile seen for the first time gets an empty set of slots; an existing entry
                    // is reused so pieces that still fit are kept.
                    if (!meshes.TryGetValue(tilePos, out tileMesh))
                    {
                        tileMesh = new OutlineTileMeshes();
                    }

                    // The nested tests cover all 16 combinations of the four cardinal flags. Every
                    // branch clears the slots its shape does not use, removing pieces left over
                    // from an earlier shape of this tile. It then creates missing pieces and moves
                    // every kept piece to tilePos plus actualHeight.
                    if (xPos)
                    {
                        if (xNeg)
                        {
                            if (zPos)
                            {
                                if (zNeg)
                                {
                                    //Surrounded
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    // With all four sides included there are no edges; each
                                    // missing diagonal gets an inner corner turned toward its own
                                    // quadrant.
                                    if (xPosZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    }
                                    else
                                    {
                                        // A corner slot can hold an inner or an outer piece, told
                                        // apart by descriptor. An outer piece left from an earlier
                                        // shape is cleared so that the null test below creates an
                                        // inner one; this relies on ClearSlot leaving the slot
                                        // null.
                                        if (tileMesh.xPosZPosCorner != null && tileMesh.xPosZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                        }
                                        if (tileMesh.xPosZPosCorner == null)
                                        {
                                            // Yaw −90 turns the inner corner toward the +X+Z
                                            // quadrant.
                                            tileMesh.xPosZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), -90f, "inner");
                                        }
                                        // Reapplied on every pass because a reused piece keeps its
                                        // old position while the prop height under the tile can
                                        // change.
                                        tileMesh.xPosZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    // The same pattern for the +X−Z quadrant, with its inner
                                    // corner at yaw 0.
                                    if (xPosZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZNegCorner != null && tileMesh.xPosZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                        }
                                        if (tileMesh.xPosZNegCorner == null)
                                        {
                                            tileMesh.xPosZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 0f, "inner");
                                        }
                                        tileMesh.xPosZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    // The same pattern for the −X+Z quadrant, at yaw 180.
                                    if (xNegZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZPosCorner != null && tileMesh.xNegZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                        }
                                        if (tileMesh.xNegZPosCorner == null)
                                        {
                                            tileMesh.xNegZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), 180f, "inner");
                                        }
                                        tileMesh.xNegZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    // The same pattern for the −X−Z quadrant, at yaw 90.
                                    if (xNegZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZNegCorner != null && tileMesh.xNegZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                        }
                                        if (tileMesh.xNegZNegCorner == null)
                                        {
                                            tileMesh.xNegZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 90f, "inner");
                                        }
                                        tileMesh.xNegZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }
                                }
                                else
                                {
                                    //Included on xPos, xNeg, and zPos, no zNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // The open −Z side gets an edge. The two −Z corners are
                                    // cleared because that edge runs along them, and only the +Z
                                    // diagonals can need inner corners.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);

                                    // The included sides get no edge; the −Z edge is created
                                    // further down.
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);

                                    // Corners on the open side are cleared because the edge covers
                                    // them.
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    if (xPosZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZPosCorner != null && tileMesh.xPosZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                        }
                                        if (tileMesh.xPosZPosCorner == null)
                                        {
                                            tileMesh.xPosZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), -90f, "inner");
                                        }
                                        tileMesh.xPosZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (xNegZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZPosCorner != null && tileMesh.xNegZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                        }
                                        if (tileMesh.xNegZPosCorner == null)
                                        {
                                            tileMesh.xNegZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), 180f, "inner");
                                        }
                                        tileMesh.xNegZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    // Edge slots need no descriptor check: in this class an edge
                                    // slot only ever holds an edge piece, so an existing one is
                                    // reused as it is.
                                    if (tileMesh.zNegEdge == null)
                                    {
                                        // Yaw 90 is the angle used for the −Z edge.
                                        tileMesh.zNegEdge = InstanceMesh(ms.ChooseEdge(), 90f, null);
                                    }
                                    tileMesh.zNegEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                            }
                            else
                            {
                                if (zNeg)
                                {
                                    //Included on xPos, xNeg, and zNeg, no zPos
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // Mirror of the previous case: the open +Z side gets an edge
                                    // at yaw −90, and only the −Z diagonals can need inner
                                    // corners.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);

                                    if (xPosZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZNegCorner != null && tileMesh.xPosZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                        }
                                        if (tileMesh.xPosZNegCorner == null)
                                        {
                                            tileMesh.xPosZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 0f, "inner");
                                        }
                                        tileMesh.xPosZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (xNegZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZNegCorner != null && tileMesh.xNegZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                        }
                                        if (tileMesh.xNegZNegCorner == null)
                                        {
                                            tileMesh.xNegZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 90f, "inner");
                                        }
                                        tileMesh.xNegZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.zPosEdge == null)
                                    {
                                        tileMesh.zPosEdge = InstanceMesh(ms.ChooseEdge(), -90f, null);
                                    }
                                    tileMesh.zPosEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    //Only xPos and xNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // A corridor along X: edges on both Z sides and no corners,
                                    // since no diagonal is consulted without an included Z side.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    if (tileMesh.zPosEdge == null)
                                    {
                                        tileMesh.zPosEdge = InstanceMesh(ms.ChooseEdge(), -90f, null);
                                    }
                                    tileMesh.zPosEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;

                                    if (tileMesh.zNegEdge == null)
                                    {
                                        tileMesh.zNegEdge = InstanceMesh(ms.ChooseEdge(), 90f, null);
                                    }
                                    tileMesh.zNegEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                            }
                        }
                        else
                        {
                            if (zPos)
                            {
                                if (zNeg)
                                {
                                    //Included on xPos, zPos, and zNeg, no xNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // The open −X side gets an edge at yaw 180; inner corners are
                                    // possible only on the two +X diagonals.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    if (xPosZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZPosCorner != null && tileMesh.xPosZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                        }
                                        if (tileMesh.xPosZPosCorner == null)
                                        {
                                            tileMesh.xPosZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), -90f, "inner");
                                        }
                                        tileMesh.xPosZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (xPosZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZNegCorner != null && tileMesh.xPosZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                        }
                                        if (tileMesh.xPosZNegCorner == null)
                                        {
                                            tileMesh.xPosZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 0f, "inner");
                                        }
                                        tileMesh.xPosZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.xNegEdge == null)
                                    {
                                        tileMesh.xNegEdge = InstanceMesh(ms.ChooseEdge(), 180f, null);
                                    }
                                    tileMesh.xNegEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    //Included on xPos and zPos, no zNeg or xNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // An L of +X and +Z. An inner corner goes where those two meet
                                    // if their diagonal is missing, and an outer corner goes at
                                    // the opposite −X−Z corner. No edge pieces are used, so that
                                    // outer corner is the only piece along the two open sides.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);

                                    if (xPosZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZPosCorner != null && tileMesh.xPosZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                        }
                                        if (tileMesh.xPosZPosCorner == null)
                                        {
                                            tileMesh.xPosZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), -90f, "inner");
                                        }
                                        tileMesh.xPosZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    // The descriptor swap in reverse: an inner piece left in this
                                    // slot is cleared so an outer one is created below.
                                    if (tileMesh.xNegZNegCorner != null && tileMesh.xNegZNegCorner.descriptor != "outer")
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    }
                                    if (tileMesh.xNegZNegCorner == null)
                                    {
                                        tileMesh.xNegZNegCorner = InstanceMesh(ms.ChooseOuterCorner(), 90f, "outer");
                                    }
                                    tileMesh.xNegZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                            }
                            else
                            {
                                if (zNeg)
                                {
                                    //Included on xPos and zNeg, no zPos or xNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // An L of +X and −Z: an inner corner is possible at +X−Z (yaw
                                    // 0), and an outer corner goes at −X+Z (yaw 180).
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);

                                    if (xPosZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xPosZNegCorner != null && tileMesh.xPosZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                        }
                                        if (tileMesh.xPosZNegCorner == null)
                                        {
                                            tileMesh.xPosZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 0f, "inner");
                                        }
                                        tileMesh.xPosZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.xNegZPosCorner != null && tileMesh.xNegZPosCorner.descriptor != "outer")
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    }
                                    if (tileMesh.xNegZPosCorner == null)
                                    {
                                        tileMesh.xNegZPosCorner = InstanceMesh(ms.ChooseOuterCorner(), 180f, "outer");
                                    }
                                    tileMesh.xNegZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    // Only +X is included, so the tile is drawn as a single cup
                                    // piece; every edge, corner and the box are cleared.
                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    if (tileMesh.cup == null)
                                    {
                                        tileMesh.cup = InstanceMesh(ms.ChooseCup(), 0f, null);
                                    }
                                    tileMesh.cup.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    // Rotation is set on every pass because the cup is created at
                                    // yaw 0 and a reused cup may still be turned for another
                                    // neighbour. 90 is used for a lone +X neighbour; −90, 0 and
                                    // 180 are used for −X, +Z and −Z.
                                    tileMesh.cup.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (xNeg)
                        {
                            if (zPos)
                            {
                                if (zNeg)
                                {
                                    //Included on xNeg, zPos, zNeg, no xPos
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // The open +X side gets an edge at yaw 0; inner corners are
                                    // possible only on the two −X diagonals.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);

                                    if (xNegZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZPosCorner != null && tileMesh.xNegZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                        }
                                        if (tileMesh.xNegZPosCorner == null)
                                        {
                                            tileMesh.xNegZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), 180f, "inner");
                                        }
                                        tileMesh.xNegZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (xNegZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZNegCorner != null && tileMesh.xNegZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                        }
                                        if (tileMesh.xNegZNegCorner == null)
                                        {
                                            tileMesh.xNegZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 90f, "inner");
                                        }
                                        tileMesh.xNegZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.xPosEdge == null)
                                    {
                                        tileMesh.xPosEdge = InstanceMesh(ms.ChooseEdge(), 0f, null);
                                    }
                                    tileMesh.xPosEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    //Included on xNeg, zPos, no zNeg or xPos
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // An L of −X and +Z: an inner corner is possible at −X+Z (yaw
                                    // 180), and an outer corner goes at +X−Z (yaw 0).
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    if (xNegZPos)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZPosCorner != null && tileMesh.xNegZPosCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                        }
                                        if (tileMesh.xNegZPosCorner == null)
                                        {
                                            tileMesh.xNegZPosCorner = InstanceMesh(ms.ChooseInnerCorner(), 180f, "inner");
                                        }
                                        tileMesh.xNegZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.xPosZNegCorner != null && tileMesh.xPosZNegCorner.descriptor != "outer")
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    }
                                    if (tileMesh.xPosZNegCorner == null)
                                    {
                                        tileMesh.xPosZNegCorner = InstanceMesh(ms.ChooseOuterCorner(), 0f, "outer");
                                    }
                                    tileMesh.xPosZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                            }
                            else
                            {
                                if (zNeg)
                                {
                                    //Included on xNeg, zNeg, no zPos or xPos
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // An L of −X and −Z: an inner corner is possible at −X−Z (yaw
                                    // 90), and an outer corner goes at +X+Z (yaw −90).
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);

                                    if (xNegZNeg)
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                    }
                                    else
                                    {
                                        if (tileMesh.xNegZNegCorner != null && tileMesh.xNegZNegCorner.descriptor != "inner")
                                        {
                                            tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);
                                        }
                                        if (tileMesh.xNegZNegCorner == null)
                                        {
                                            tileMesh.xNegZNegCorner = InstanceMesh(ms.ChooseInnerCorner(), 90f, "inner");
                                        }
                                        tileMesh.xNegZNegCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    }

                                    if (tileMesh.xPosZPosCorner != null && tileMesh.xPosZPosCorner.descriptor != "outer")
                                    {
                                        tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    }
                                    if (tileMesh.xPosZPosCorner == null)
                                    {
                                        tileMesh.xPosZPosCorner = InstanceMesh(ms.ChooseOuterCorner(), -90f, "outer");
                                    }
                                    tileMesh.xPosZPosCorner.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    // Only −X is included: a single cup, turned to −90 below.
                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    if (tileMesh.cup == null)
                                    {
                                        tileMesh.cup = InstanceMesh(ms.ChooseCup(), 0f, null);
                                    }
                                    tileMesh.cup.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    tileMesh.cup.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                                }
                            }
                        }
                        else
                        {
                            if (zPos)
                            {
                                if (zNeg)
                                {
                                    //Included on zPos and zNeg, no xPos, xNeg
                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    // A corridor along Z: edges on the +X and −X sides, and every
                                    // corner cleared.
                                    tileMesh.ClearSlot(ref tileMesh.cup);

                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    if (tileMesh.xPosEdge == null)
                                    {
                                        tileMesh.xPosEdge = InstanceMesh(ms.ChooseEdge(), 0f, null);
                                    }
                                    tileMesh.xPosEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;

                                    if (tileMesh.xNegEdge == null)
                                    {
                                        tileMesh.xNegEdge = InstanceMesh(ms.ChooseEdge(), 180f, null);
                                    }
                                    tileMesh.xNegEdge.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                                else
                                {
                                    //Included on zPos, no zNeg or xPos, xNeg
                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    // Only +Z is included: a cup at yaw 0. The explicit reset
                                    // matters because a reused cup may have been turned for
                                    // another neighbour.
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    if (tileMesh.cup == null)
                                    {
                                        tileMesh.cup = InstanceMesh(ms.ChooseCup(), 0f, null);
                                    }
                                    tileMesh.cup.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    tileMesh.cup.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
                                }
                            }
                            else
                            {
                                if (zNeg)
                                {
                                    //Included on zNeg, no zPos or xPos, xNeg
                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    // Only −Z is included: a cup turned to 180.
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    tileMesh.ClearSlot(ref tileMesh.box);
                                    if (tileMesh.cup == null)
                                    {
                                        tileMesh.cup = InstanceMesh(ms.ChooseCup(), 0f, null);
                                    }
                                    tileMesh.cup.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                    tileMesh.cup.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                                }
                                else
                                {
                                    //Included on none
                                    tileMesh.ClearSlot(ref tileMesh.xPosEdge);
                                    // An isolated tile: one box piece replaces everything else.
                                    // The box is created at yaw 0, and its rotation is not touched
                                    // afterwards.
                                    tileMesh.ClearSlot(ref tileMesh.xNegEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zPosEdge);
                                    tileMesh.ClearSlot(ref tileMesh.zNegEdge);

                                    tileMesh.ClearSlot(ref tileMesh.xPosZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xPosZNegCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZPosCorner);
                                    tileMesh.ClearSlot(ref tileMesh.xNegZNegCorner);

                                    tileMesh.ClearSlot(ref tileMesh.cup);
                                    if (tileMesh.box == null)
                                    {
                                        tileMesh.box = InstanceMesh(ms.ChooseBox(), 0f, null);
                                    }
                                    tileMesh.box.transform.localPosition = (Vector3)tilePos + Vector3.up * actualHeight;
                                }
                            }
                        }
                    }

                    // Applies layerVisible to all of this tile's pieces, including those created
                    // in this pass.
                    tileMesh.SetVisible(layerVisible); // Apply pending visibility state
                    // The indexer adds the entry for a new tile and simply stores the same object
                    // again for an existing one.
                    meshes[tilePos] = tileMesh;
                    // Called for every tile on the piece path, whether or not any piece changed.
                    RenderersDirty();
                }
                else
                {
                    // Band geometry in tile fractions. closeDist is the inset of the band's outer
                    // line from the near boundary, and oppositeX is the position of the far
                    // boundary's outer line. With the defaults, closeDist = 0.15 − 0.1 = 0.05 and
                    // oppositeX = 0.95, so the band lies 0.05 to 0.15 in from each boundary. If
                    // edge is below Thickness, closeDist turns negative and the band reaches past
                    // the tile.
                    float oppositeX = 1f - (edge - Thickness); //1 - 0.05
                    float closeDist = edge - Thickness; //.15 - .1
                    float oppositeZ = 1f - (edge - Thickness); //1 - 0.05
                    float closeDistZ = edge - Thickness; //.15 - .1

                    // An open +X side gets a trapezoid. With the defaults, its outer line runs at
                    // x 0.95 from z 0.05 to 0.95 and its inner line at x 0.85 from z 0.15 to 0.85;
                    // the slanted ends mitre into the strips of the adjoining sides.
                    if (!xPos)
                    {
                        quadVerts[0] = InterpPosition(tilePos, 1f - edge, closeDistZ + Thickness) + Vector3.up * height;
                        quadVerts[1] = InterpPosition(tilePos, 1f - (edge - Thickness), closeDistZ) + Vector3.up * height;
                        quadVerts[2] = InterpPosition(tilePos, 1f - edge, oppositeZ - Thickness) + Vector3.up * height;
                        quadVerts[3] = InterpPosition(tilePos, 1f - (edge - Thickness), oppositeZ) + Vector3.up * height;

                        // The same 0-2-3, 0-3-1 order as the collision quad, so every band quad
                        // faces up.
                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[2]);
                        verts.Add(quadVerts[3]);

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[3]);
                        verts.Add(quadVerts[1]);

                        tris.Add(verts.Count - 6);
                        tris.Add(verts.Count - 5);
                        tris.Add(verts.Count - 4);

                        tris.Add(verts.Count - 3);
                        tris.Add(verts.Count - 2);
                        tris.Add(verts.Count - 1);
                    }
                    else
                    {
                        // With +X included there is no strip on that side. Instead, a stub from x
                        // 0.85 to 1 at z 0.85 to 0.95 carries the +Z side's line to the +X
                        // boundary, filling the gap its mitre leaves. The stub is dropped only
                        // when +Z and the +X+Z diagonal are both included, where no line runs.
                        if (!zPos || !xPosZPos)
                        {
                            quadVerts[0] = InterpPosition(tilePos, oppositeX - Thickness, 1f - edge) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, 1f, 1f - edge) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, oppositeX, 1f - (edge - Thickness)) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, 1f, 1f - (edge - Thickness)) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                        // The same continuation for the −Z side's line: x 0.85 to 1 at z 0.05 to
                        // 0.15, dropped only when −Z and the +X−Z diagonal are both included.
                        if (!zNeg || !xPosZNeg)
                        {
                            quadVerts[0] = InterpPosition(tilePos, oppositeX, edge - Thickness) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, 1f, edge - Thickness) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, oppositeX - Thickness, edge) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, 1f, edge) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                    }
                    // An open −X side gets the mirror of the +X strip, with its outer line at x
                    // 0.05 and its inner line at 0.15.
                    if (!xNeg)
                    {
                        quadVerts[0] = InterpPosition(tilePos, edge - Thickness, closeDistZ) + Vector3.up * height;
                        quadVerts[1] = InterpPosition(tilePos, edge, closeDistZ + Thickness) + Vector3.up * height;
                        quadVerts[2] = InterpPosition(tilePos, edge - Thickness, oppositeZ) + Vector3.up * height;
                        quadVerts[3] = InterpPosition(tilePos, edge, oppositeZ - Thickness) + Vector3.up * height;

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[2]);
                        verts.Add(quadVerts[3]);

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[3]);
                        verts.Add(quadVerts[1]);

                        tris.Add(verts.Count - 6);
                        tris.Add(verts.Count - 5);
                        tris.Add(verts.Count - 4);

                        tris.Add(verts.Count - 3);
                        tris.Add(verts.Count - 2);
                        tris.Add(verts.Count - 1);
                    }
                    else
                    {
                        // With −X included, stubs carry the +Z and −Z lines out to the x = 0
                        // boundary. Each stub is dropped only when its side and the matching −X
                        // diagonal are both included.
                        if (!zPos || !xNegZPos)
                        {
                            quadVerts[0] = InterpPosition(tilePos, 0f, 1f - edge) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, closeDist + Thickness, 1f - edge) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, 0f, 1f - (edge - Thickness)) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, closeDist, 1f - (edge - Thickness)) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                        if (!zNeg || !xNegZNeg)
                        {
                            quadVerts[0] = InterpPosition(tilePos, 0f, edge - Thickness) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, closeDist, edge - Thickness) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, 0f, edge) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, closeDist + Thickness, edge) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                    }
                    // An open +Z side gets a strip with its outer line at z 0.95 from x 0.05 to
                    // 0.95 and its inner line at z 0.85 from x 0.15 to 0.85.
                    if (!zPos)
                    {
                        quadVerts[0] = InterpPosition(tilePos, closeDist + Thickness, 1f - edge) + Vector3.up * height;
                        quadVerts[1] = InterpPosition(tilePos, oppositeX - Thickness, 1f - edge) + Vector3.up * height;
                        quadVerts[2] = InterpPosition(tilePos, closeDist, 1f - (edge - Thickness)) + Vector3.up * height;
                        quadVerts[3] = InterpPosition(tilePos, oppositeX, 1f - (edge - Thickness)) + Vector3.up * height;

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[2]);
                        verts.Add(quadVerts[3]);

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[3]);
                        verts.Add(quadVerts[1]);

                        tris.Add(verts.Count - 6);
                        tris.Add(verts.Count - 5);
                        tris.Add(verts.Count - 4);

                        tris.Add(verts.Count - 3);
                        tris.Add(verts.Count - 2);
                        tris.Add(verts.Count - 1);
                    }
                    else
                    {
                        // With +Z included, a stub carries the +X line up to z = 1. When +X and +Z
                        // are both included but their diagonal is not, this stub and the +X-side
                        // stub above are both drawn, forming an L around the tile's +X+Z corner.
                        if (!xPos || !xPosZPos)
                        {
                            quadVerts[0] = InterpPosition(tilePos, 1f - edge, oppositeZ - Thickness) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, 1f - (edge - Thickness), oppositeZ) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, 1f - edge, 1f) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, 1f - (edge - Thickness), 1f) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                        // The −X line continued up to z = 1, dropped only when −X and the −X+Z
                        // diagonal are both included.
                        if (!xNeg || !xNegZPos)
                        {
                            quadVerts[0] = InterpPosition(tilePos, edge - Thickness, oppositeZ) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, edge, oppositeZ - Thickness) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, edge - Thickness, 1f) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, edge, 1f) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                    }
                    // An open −Z side gets a strip with its outer line at z 0.05 and its inner
                    // line at 0.15, mirroring the +Z strip.
                    if (!zNeg)
                    {
                        quadVerts[0] = InterpPosition(tilePos, closeDist, edge - Thickness) + Vector3.up * height;
                        quadVerts[1] = InterpPosition(tilePos, oppositeX, edge - Thickness) + Vector3.up * height;
                        quadVerts[2] = InterpPosition(tilePos, closeDist + Thickness, edge) + Vector3.up * height;
                        quadVerts[3] = InterpPosition(tilePos, oppositeX - Thickness, edge) + Vector3.up * height;

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[2]);
                        verts.Add(quadVerts[3]);

                        verts.Add(quadVerts[0]);
                        verts.Add(quadVerts[3]);
                        verts.Add(quadVerts[1]);

                        tris.Add(verts.Count - 6);
                        tris.Add(verts.Count - 5);
                        tris.Add(verts.Count - 4);

                        tris.Add(verts.Count - 3);
                        tris.Add(verts.Count - 2);
                        tris.Add(verts.Count - 1);
                    }
                    else
                    {
                        // With −Z included, this stub carries the +X line down to z = 0, unless +X
                        // and the +X−Z diagonal are both included.
                        if (!xPos || !xPosZNeg)
                        {
                            quadVerts[0] = InterpPosition(tilePos, 1f - edge, 0f) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, 1f - (edge - Thickness), 0f) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, 1f - edge, closeDistZ + Thickness) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, 1f - (edge - Thickness), closeDistZ) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                        // The −X line continued down to z = 0 under the matching condition;
                        // together with the −X-side stub it forms an L around a missing −X−Z
                        // diagonal.
                        if (!xNeg || !xNegZNeg)
                        {
                            quadVerts[0] = InterpPosition(tilePos, edge - Thickness, 0f) + Vector3.up * height;
                            quadVerts[1] = InterpPosition(tilePos, edge, 0f) + Vector3.up * height;
                            quadVerts[2] = InterpPosition(tilePos, edge - Thickness, closeDistZ) + Vector3.up * height;
                            quadVerts[3] = InterpPosition(tilePos, edge, closeDistZ + Thickness) + Vector3.up * height;

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[2]);
                            verts.Add(quadVerts[3]);

                            verts.Add(quadVerts[0]);
                            verts.Add(quadVerts[3]);
                            verts.Add(quadVerts[1]);

                            tris.Add(verts.Count - 6);
                            tris.Add(verts.Count - 5);
                            tris.Add(verts.Count - 4);

                            tris.Add(verts.Count - 3);
                            tris.Add(verts.Count - 2);
                            tris.Add(verts.Count - 1);
                        }
                    }
                }
            }
        }

        // Vertices are assigned before triangles because Unity rejects triangle indices beyond the
        // current vertex count. The default 16-bit index format caps a mesh at 65535 vertices. A
        // tile emits at most eight band quads, or 48 vertices, so about 1365 tiles fill that cap
        // at worst.
        renderMesh.vertices = verts.ToArray();
        renderMesh.triangles = tris.ToArray();
        meshFilter.mesh = renderMesh;

        if (collisionMesh != null)
        {
            // The same order as for the render mesh: vertices first, then the triangles that index
            // them.
            collisionMesh.vertices = collisionVerts.ToArray();
            collisionMesh.triangles = collisionTris.ToArray();
            // Reassigning sharedMesh makes the MeshCollider rebuild its physics shape from the new
            // data, which editing the assigned mesh alone does not do.
            meshCollider.sharedMesh = collisionMesh;
        }
    }
    #endregion
}

/*
 * Keeps a 257 by 257 by 33 tile terrain in flat per-tile byte arrays (shape, substance, health,
 * water, rain, burn, flatten count, walkability) and turns it into meshes, shader textures and
 * pathing data. Edits update the surface-height cache and PathingManager at once, but only mark
 * parameter texels, mesh slices, cap, skirt and offsets as dirty; Tick flushes those sets.
 * GenerateMap builds a map from Perlin noise, a sea level, slopes, grass and gatherables, while
 * Loaded and PostLoad rebuild derived caches from loaded arrays. BeginInitialization must follow
 * substance, mask and detail registration, because it re-slots substances by index and caches
 * grass and dirt.
 */
using UnityEngine;
using UnityEngine.Rendering;

using System.Collections.Generic;

//The TerrainManager is responsible for managing everything to do with game terrain
//TerrainManager also has functionality for manipulating Terrain in game

public class TerrainManager : Manager<TerrainManager>
{
    //For editting in UI
    public bool digImmediate;                                                                                           //Determines wether dig commands are immediately done
    public const bool GenerateDirt = true;
    public const bool GeneratePonds = true;

    /// <summary>
    /// Flipped by ToggleDebug. While it is true, RefreshCap also writes UV channels for its quads,
    /// and VisitContextFunctions offers an action that recomputes one tile's parameter texel.
    /// </summary>
    public bool debug;
    /// <summary>
    /// World x and z run from -Radius to Radius, and an array index is the world coordinate plus
    /// Radius. So world -128 is index 0, world 0 is index 128 and world 128 is index 256.
    /// </summary>
    public const int Radius = 128;
    /// <summary>
    /// Integer division gives 33 / 2 = 16, so world y runs from -16 to 16 and index iy = y + 16. A
    /// C# constant may refer to Height even though Height is declared after it.
    /// </summary>
    public const int HalfHeight = Height / 2;
    public const int Height = 33;
    /// <summary>
    /// 2 * 128 + 1 = 257 columns per axis. Each per-tile array therefore holds 257 * 257 * 33 =
    /// 2,179,617 entries, all allocated in the constructor.
    /// </summary>
    public const int Diameter = Radius * 2 + 1;
    /// <summary>
    /// Columns per mesh slice along x and along z: 128 / 16 = 8. DirtySlices and RefreshSlice both
    /// depend on this width.
    /// </summary>
    public const int SliceRadius = Radius / 16;
    /// <summary>
    /// 256 / 8 = 32 slices per axis, 1024 in total. RefreshSlice maps slice s to the column block
    /// (s % 32, s / 32); together the blocks cover indices 1 to 255 on each axis.
    /// </summary>
    public const int SlicesPerDim = Radius * 2 / SliceRadius;

    //Terrain Generation
    byte[] tileRain;
    /// <summary>
    /// Wetness from 0 to 255 left by GenerateMap's sea flood, where 255 means standing water.
    /// tileRain, declared just above, is a separate 0 to 255 value that RainHit raises and Tick
    /// dries. Both feed the parameter texture and TileWetness, and dry dirt (water 0) is the only
    /// ground that grows grass.
    /// </summary>
    byte[] tileWater;
    /// <summary>
    /// TerrainTileType of each tile, stored as a byte. Change it through SetTileType so that
    /// health, surface height, pathing, rooms and meshes stay in step; ClearMap writes it directly
    /// while initialized is false.
    /// </summary>
    byte[] tileType;
    /// <summary>
    /// Index into substances, or 0xFF when the tile has none. SetTileType(Empty) and the clearing
    /// passes reset it to 0xFF, and every reader checks for 0xFF before indexing substances, except
    /// Damage, Dig and Tick's regrowth, which only run on non-empty tiles.
    /// </summary>
    byte[] tileSubstance;
    /// <summary>
    /// Burn amount from 0 to 255. Burn raises it, Tick decays it while it is dry, and SetSubstance
    /// and SetTileType(Empty) clear it. At exactly 0xFF, UpdateGrass leaves the tile's substance
    /// untouched.
    /// </summary>
    byte[] tileBurned;
    /// <summary>
    /// Health on a 0 to 255 byte scale against the tile shape's maximum: Full 255, Hollow 63, other
    /// non-empty shapes 127. Real health is the byte / 255 * substance.health, as TileHealth
    /// computes it.
    /// </summary>
    byte[] tileHealth;
    /// <summary>
    /// Per lattice point, the number of outstanding flatten requests. While it is above zero, the
    /// corner offset counts as zero both in the offsets texture and in the four corner helpers.
    /// </summary>
    byte[] tileOffsetMuted;
    /// <summary>
    /// 1 where UpdatePathing last marked the tile walkable, else 0. This lets ClosestWalkable and
    /// GenerateMap test walkability without asking PathingManager, so it must be written wherever
    /// PathingManager's walkable flag is written.
    /// </summary>
    byte[] tileWalkable;
    /// <summary>
    /// Visit stamps for ClosestWalkable and VisitCloseWalkables, indexed [x, z, y] in index space.
    /// A cell counts as visited only when it equals the current query value, so the array never
    /// needs clearing between searches.
    /// </summary>
    [OctSaveIgnoreField] int[,,] tileQuery;
    /// <summary>
    /// Perlin offset drawn by GenerateMap and reused by UpdateGrass. Regrowth therefore follows the
    /// same noise pattern that placed the generated grass.
    /// </summary>
    int grassSeed;
    /// <summary>
    /// Substance indices of the substances named Grass and Dirt, looked up by name at the end of
    /// BeginInitialization. Each is 0xFF when no substance of that name is registered.
    /// </summary>
    [OctSaveIgnoreField] byte grass;
    [OctSaveIgnoreField] byte dirt;
    /// <summary>
    /// Random jitter of every lattice point, with x and z in -0.15 to 0.15 and y in 0 to 0.2, drawn
    /// by ClearMap. The four tiles that meet at a point all read the same entry, so their faces
    /// meet at the same jittered position.
    /// </summary>
    [OctSaveIgnoreField] Vector3[] tileCornerOffset;                                                                    //Terrain's corner point offsets
    /// <summary>
    /// Maps an 8-bit neighbour mask from PickMask to a cell number in the 8 by 8 overlay atlas that
    /// PackMaskCoords unpacks. BeginInitialization fills it, and every mask without an explicit
    /// entry gets 13.
    /// </summary>
    [OctSaveIgnoreField] byte[] overlayTextures = new byte[256];                                                                       //Terrain's block overlays
    /// <summary>
    /// Pending player dig orders. QueueDig adds at most one per tile, and DigCommandDestroyed
    /// removes each one when its onDestroy event fires.
    /// </summary>
    List<DigTerrainCommand> digCommands = new List<DigTerrainCommand>();                                                //Currently issued dig commands
    /// <summary>
    /// Prefabs looked up by name in GetMiningPrefab. BeginInitialization swaps the shaders on the
    /// materials of their Outline and Tile children.
    /// </summary>
    [OctSaveIgnoreField] public List<GameObject> miningPrefabs = new List<GameObject>();                                                   //Half finished material only for mining

    /// <summary>
    /// Fallback mask and details, built in the constructor from ManagerBehavior's default textures.
    /// BeginInitialization assigns them to substances that lack their own.
    /// </summary>
    [OctSaveIgnoreField] private TerrainMask defaultMask;
    [OctSaveIgnoreField] private TerrainDetails defaultDetails;

    /// <summary>
    /// World y of the water surface chosen by GenerateMap; -1 until a map is generated. The grass
    /// pass compares surface layers against SeaLevel + HalfHeight to find water access points.
    /// </summary>
    public int SeaLevel = -1;

    /// <summary>
    /// Holds registration order until BeginInitialization. That method rebuilds the list so that
    /// substances[i].index == i and leaves null in unused slots; tileSubstance bytes index into the
    /// rebuilt list.
    /// </summary>
    [OctSaveIgnoreField] List<TerrainSubstance> substances = new List<TerrainSubstance>();
    /// <summary>
    /// Per-substance colour and hue state. NewSeason retargets it, and Tick interpolates it into
    /// row 0 of substanceData. NewGame or PostLoad create the entries, and ResetGame clears them.
    /// </summary>
    Dictionary<TerrainSubstance, TerrainSubstanceData> substanceDatas = new Dictionary<TerrainSubstance, TerrainSubstanceData>();
    /// <summary>
    /// Sixteen slots each, filled by RegisterMask and RegisterDetails at the asset's own index; an
    /// index of 16 or more makes the array store throw. BeginInitialization copies each filled slot
    /// into the same layer of the matching texture array.
    /// </summary>
    [OctSaveIgnoreField] TerrainMask[] masks = new TerrainMask[16];
    [OctSaveIgnoreField] TerrainDetails[] details = new TerrainDetails[16];

    //Slices/Mesh Generation
    [OctSaveIgnoreField] int[,] highest;
    /// <summary>
    /// One mesh behaviour per slice, created by the constructor in slice-number order sx + sz *
    /// SlicesPerDim. The slice number is therefore also the list index.
    /// </summary>
    [OctSaveIgnoreField] List<TerrainBehavior> sliceBehs = new List<TerrainBehavior>();                                         //Terrain Unity behaviors
    /// <summary>
    /// Tiles whose parameter texel must be recomputed. DirtyParameters adds to it, and Tick drains
    /// it through UpdateParameters once per frame, so repeated edits to one tile cost one
    /// recompute.
    /// </summary>
    [OctSaveIgnoreField] HashSet<TileIndex> dirtyParameters = new HashSet<TileIndex>();
    /// <summary>
    /// Per-tile shader data written by UpdateParameters at texel (x, z, y): R health, G dryness, B
    /// substance, A burn. Tick uploads it when colorsDirty is set, and GenerateMap uploads it once
    /// at the end.
    /// </summary>
    [OctSaveIgnoreField] Texture3D parameters;
    /// <summary>
    /// Per lattice point corner offset encoded as RGB. ClearMap, PostLoad and the flatten and
    /// unflatten methods write it, and it is uploaded when offsetsDirty is set or at the end of
    /// ClearMap.
    /// </summary>
    [OctSaveIgnoreField] Texture3D offsets;
    /// <summary>
    /// 16 by 2 lookup of substance properties. Row 0 holds the colour with the hue range in alpha;
    /// row 1 holds the macro detail, micro detail and mask layer indices divided by 16, plus the
    /// burns flag.
    /// </summary>
    [OctSaveIgnoreField] Texture2D substanceData;
    /// <summary>
    /// Texture arrays of 16 layers each. Layer i receives the asset registered with index i, which
    /// is the value that row 1 of substanceData stores as i / 16.
    /// </summary>
    [OctSaveIgnoreField] RenderTexture substanceDetails;
    [OctSaveIgnoreField] RenderTexture substanceMasks;
    [OctSaveIgnoreField] RenderTexture substanceMaskNormals;
    /// <summary>
    /// Flat quads drawn at the cut layer while PropManager is layered; rebuilt by RefreshCap.
    /// </summary>
    [OctSaveIgnoreField] TerrainBehavior capBeh;
    /// <summary>
    /// Sloping border mesh around the map edge; rebuilt by RefreshSkirt.
    /// </summary>
    [OctSaveIgnoreField] TerrainBehavior skirtBeh;
    //Slice Generation
    [OctSaveIgnoreField] List<TilePos> open = new List<TilePos>();                                                      //ClosestWalkable working list
    /// <summary>
    /// Scratch buffers shared by RefreshSlice, RefreshCap and RefreshSkirt. Each of them clears the
    /// buffers it uses and copies them into its own mesh at the end, so these calls must not run
    /// interleaved.
    /// </summary>
    [OctSaveIgnoreField] List<Vector3> Vertices = new List<Vector3>();                                                  //    Working vertices list for mesh generation
    [OctSaveIgnoreField] List<Vector2> UV1 = new List<Vector2>();                                                       //    Working UV1s list for mesh generation
    [OctSaveIgnoreField] List<Vector2> UV2 = new List<Vector2>();                                                       //    Working UV2s list for mesh generation
    [OctSaveIgnoreField] List<Vector2> UV3 = new List<Vector2>();                                                       //    Working Material UV3s list for mesh generation
    [OctSaveIgnoreField] List<int> Triangles = new List<int>();                                                         //    Working triangles list for mesh generation
    /// <summary>
    /// Current search stamp, incremented at the start of every walkable search, so the stamps of
    /// earlier searches read as unvisited.
    /// </summary>
    [OctSaveIgnoreField] int query;
    /// <summary>
    /// False while ClearMap or GenerateMap rewrite the map. SetTileType then skips dirtying slices
    /// and the cap, because those two callers rebuild every slice, the cap and the skirt at the
    /// end.
    /// </summary>
    [OctSaveIgnoreField] public bool initialized;                                                                                  //    Flag for waiting on initialization before refreshing slices/cap
    /// <summary>
    /// Set by tile edits, flatten edits and ToggleDebug; cleared by RefreshCap, which Tick calls
    /// when the flag is set.
    /// </summary>
    [OctSaveIgnoreField] bool capDirty;                                                                                 //    Flag for when cap needs refreshing
    /// <summary>
    /// Set whenever UpdateParameters writes a texel. Tick uploads parameters once and clears the
    /// flag, so many texel writes share one upload.
    /// </summary>
    [OctSaveIgnoreField] bool colorsDirty;
    /// <summary>
    /// Slice numbers to rebuild in the next Tick. Being a set, it turns several edits inside one
    /// slice into a single rebuild.
    /// </summary>
    [OctSaveIgnoreField] HashSet<int> dirtySlices = new HashSet<int>();                                                 //    HashSet of dirty slices
    /// <summary>
    /// Set by flatten edits whose 3 by 3 neighbourhood reaches past the map edge; Tick then
    /// rebuilds the skirt.
    /// </summary>
    [OctSaveIgnoreField] bool skirtDirty;
    /// <summary>
    /// Set when offsets has pixel writes that are not yet uploaded; Tick uploads them and clears
    /// the flag.
    /// </summary>
    [OctSaveIgnoreField] bool offsetsDirty;

    /// <summary>
    /// Static scratch corners. points holds four top corners in the order -x-z, +x-z, -x+z, +x+z
    /// for RefreshSlice, RefreshCap, RefreshSkirt and InterpPosition, and prevPoints keeps the
    /// previous skirt quad. A caller must finish with them before another of these methods runs.
    /// </summary>
    private static Vector3[] prevPoints = new Vector3[4];
    private static Vector3[] points = new Vector3[4];

    /// <summary>
    /// Debug tool callback. The cap is dirtied because its UV content depends on debug.
    /// </summary>
    public void ToggleDebug()
    {
        debug = !debug;
        capDirty = true;
    }

    /// <summary>
    /// Gatherable types added before BeginInitialization, which computes their variant bounds.
    /// GenerateMap chooses among them by noise weight, and their list position is the index used by
    /// its spacing locks.
    /// </summary>
    [OctSaveIgnoreField] List<TerrainGatherableType> gatherableTypes = new List<TerrainGatherableType>();
    /// <summary>
    /// Live gatherables, maintained through AddGatherableActor and RemoveGatherableActor.
    /// SetTileType and ClearMap destroy entries while iterating backwards, so entries may leave the
    /// list during Destroy without others being skipped.
    /// </summary>
    List<TerrainGatherableActor> gatherableActors = new List<TerrainGatherableActor>();
    [OctSaveIgnoreField] List<TerrainGatherableBehavior> gatherableBehaviors = new List<TerrainGatherableBehavior>();

    /// <summary>
    /// Allocates the per-tile arrays and GPU textures, publishes them as global shader properties,
    /// and instantiates 1024 slice objects plus the cap and the skirt. ManagerBehavior.Instance,
    /// its prefabs and its default textures must already exist when this runs.
    /// </summary>
    public TerrainManager()
    {
        //Terrain Generation
        tileRain = new byte[Diameter * Diameter * Height];
        tileWater = new byte[Diameter * Diameter * Height];
        tileType = new byte[Diameter * Diameter * Height];
        tileSubstance = new byte[Diameter * Diameter * Height];
        tileWalkable = new byte[Diameter * Diameter * Height];
        tileBurned = new byte[Diameter * Diameter * Height];
        tileHealth = new byte[Diameter * Diameter * Height];
        tileOffsetMuted = new byte[Diameter * Diameter * Height];
        // Indexed [x, z, y] to match the lookups in ClosestWalkable and VisitCloseWalkables.
        tileQuery = new int[Diameter, Diameter, Height];
        // All offsets start at zero; ClearMap later draws the random values.
        tileCornerOffset = new Vector3[Diameter * Diameter * Height];
        // One surface height per column: the world y of its top non-empty tile, or -HalfHeight - 1
        // (-17) when the column is empty.
        highest = new int[Diameter, Diameter];

        // z is the texture's second axis and y its depth, matching SetPixel(x, z, y) in
        // UpdateParameters. Bilinear filtering blends neighbouring tiles when shaders sample
        // between texel centres.
        parameters = new Texture3D(Diameter, Diameter, Height, TextureFormat.RGBA32, false);
        parameters.filterMode = FilterMode.Bilinear;

        // Three channels are enough for an offset. Bilinear sampling lets shaders read offsets
        // between lattice points.
        offsets = new Texture3D(Diameter, Diameter, Height, TextureFormat.RGB24, false);
        offsets.filterMode = FilterMode.Bilinear;

        // Point filtering and a linear colour space keep each substance's values exact, because
        // any blending would mix neighbouring substances' entries.
        substanceData = new Texture2D(16, 2, TextureFormat.RGBA32, false, true);
        substanceData.filterMode = FilterMode.Point;

        // Three 16-layer texture arrays with mip maps: details at 512, masks at 2048 and mask
        // normals at 1024. Graphics.CopyTexture fills each layer in BeginInitialization and needs
        // the source size and format to match the array's.
        RenderTextureDescriptor descriptor = new RenderTextureDescriptor(512, 512, RenderTextureFormat.ARGB32);
        descriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray;
        descriptor.volumeDepth = 16;
        descriptor.useMipMap = true;
        substanceDetails = new RenderTexture(descriptor);
        substanceDetails.wrapMode = TextureWrapMode.Repeat;
        descriptor = new RenderTextureDescriptor(2048, 2048, RenderTextureFormat.ARGB32);
        descriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray;
        descriptor.volumeDepth = 16;
        descriptor.useMipMap = true;
        substanceMasks = new RenderTexture(descriptor);
        substanceMasks.anisoLevel = 5;
        substanceMasks.wrapMode = TextureWrapMode.Repeat;
        descriptor = new RenderTextureDescriptor(1024, 1024, RenderTextureFormat.ARGB32);
        descriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray;
        descriptor.volumeDepth = 16;
        descriptor.useMipMap = true;
        substanceMaskNormals = new RenderTexture(descriptor);
        substanceMaskNormals.anisoLevel = 5;
        substanceMaskNormals.wrapMode = TextureWrapMode.Repeat;

        // Built from ManagerBehavior's default textures. BeginInitialization assigns them to
        // substances that have no mask or no macro or micro details.
        defaultMask = new TerrainMask(new OctDatGlobalInitializer(false));
        defaultMask.mask = ManagerBehavior.Instance.DefaultTerrainMaskTexture;
        defaultMask.normals = ManagerBehavior.Instance.DefaultTerrainMaskNormalsTexture;

        defaultDetails = new TerrainDetails(new OctDatGlobalInitializer(false));
        defaultDetails.details = ManagerBehavior.Instance.DefaultTerrainDetailsTexture;

        // As globals, these textures and sizes reach every terrain material without per-material
        // setup. _TerrainClip starts at HalfHeight, and LevelChanged later sets it to the cut
        // layer.
        Shader.SetGlobalTexture("_TerrainOffsets", offsets);
        Shader.SetGlobalFloat("_TerrainDiameter", Diameter);
        Shader.SetGlobalFloat("_TerrainHeight", Height);
        Shader.SetGlobalFloat("_TerrainClip", HalfHeight);
        Shader.SetGlobalTexture("_TerrainOverlays", ManagerBehavior.Instance.TerrainTiles);
        Shader.SetGlobalTexture("_TerrainSubstances", substanceData);
        Shader.SetGlobalTexture("_TerrainSubstanceDetails", substanceDetails);
        Shader.SetGlobalTexture("_TerrainSubstanceMasks", substanceMasks);
        Shader.SetGlobalTexture("_TerrainSubstanceMaskNormals", substanceMaskNormals);
        Shader.SetGlobalTexture("_TerrainParameters", parameters);

        //We create behaviors for slices

        const int numSlices = SlicesPerDim * SlicesPerDim;
        // One slice object per slice, created in slice order so that sliceBehs[i] is slice i.
        for (int i = 0; i < numSlices; i++)
        {
            // Each slice is parented under ManagerBehavior and has its mesh prepared before any
            // RefreshSlice call.
            GameObject sliceGameObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[(int)ManagerBehavior.Prefab.Terrain]);
            sliceGameObj.transform.parent = ManagerBehavior.Instance.transform;
            TerrainBehavior sliceBeh = sliceGameObj.GetComponent<TerrainBehavior>();
            sliceBeh.SetupMesh();

            sliceBehs.Add(sliceBeh);
        }

        // The cap is flagged as such before its mesh is set up.
        GameObject capGameObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[(int)ManagerBehavior.Prefab.TerrainCap]);
        capGameObj.transform.parent = ManagerBehavior.Instance.transform;
        capBeh = capGameObj.GetComponent<TerrainBehavior>();
        capBeh.SetIsCap(true);
        capBeh.SetupMesh();

        // The skirt gets its own object; RefreshSkirt fills its mesh.
        GameObject skirtGameObj = GameObject.Instantiate(ManagerBehavior.Instance.prefabs[(int)ManagerBehavior.Prefab.TerrainSkirt]);
        skirtGameObj.transform.parent = ManagerBehavior.Instance.transform;
        skirtBeh = skirtGameObj.GetComponent<TerrainBehavior>();
        skirtBeh.SetupMesh();
    }

    /// <summary>
    /// Linear scan of pending digs by tile. QueueDig uses it to refuse a second order on the same
    /// tile.
    /// </summary>
    public DigTerrainCommand GetDigCommand(TilePos tile)
    {
        foreach (DigTerrainCommand command in digCommands)
        {
            if (command.tile == tile)
            {
                return command;
            }
        }
        return null;
    }
    /// <summary>
    /// Subscribed to each queued command's onDestroy, so the list holds only live orders.
    /// </summary>
    void DigCommandDestroyed(Command command)
    {
        digCommands.Remove(command as DigTerrainCommand);
    }
    /// <summary>
    /// Returns the first prefab whose name matches exactly, or null.
    /// </summary>
    public GameObject GetMiningPrefab(string name)
    {
        foreach (GameObject miningPrefab in miningPrefabs)
        {
            if (miningPrefab.name == name)
            {
                return miningPrefab;
            }
        }
        return null;
    }
    /// <summary>
    /// Must run before BeginInitialization, which validates the list and re-slots every entry by
    /// its index.
    /// </summary>
    public void RegisterSubstance(TerrainSubstance substance)
    {
        substances.Add(substance);
    }
    /// <summary>
    /// Stored by the mask's own index; a later registration with the same index replaces the
    /// earlier one.
    /// </summary>
    public void RegisterMask(TerrainMask mask)
    {
        masks[mask.index] = mask;
    }
    /// <summary>
    /// Same slot rule as RegisterMask, for detail textures.
    /// </summary>
    public void RegisterDetails(TerrainDetails details)
    {
        this.details[details.index] = details;
    }
    /// <summary>
    /// Queues the tile's texel and the neighbours whose texels read this tile. UpdateParameters of
    /// an empty tile reads water, rain and burn from the tile below it, and UpdateParameters of a
    /// tile under a slope reads them from that slope. So an empty tile above and, for slopes, the
    /// tile below are queued as well.
    /// </summary>
    void DirtyParameters(TileIndex index)
    {
        dirtyParameters.Add(index);
        // An empty tile above borrows this tile's values, so its texel must be recomputed too.
        if (index.iy < Height - 1)
        {
            TileIndex above = index + TileIndex.StepYPos;
            if (tileType[above] == (byte)TerrainTileType.Empty)
            {
                dirtyParameters.Add(above);
            }
        }
        // Only slope shapes make the tile beneath them borrow their values, hence the switch.
        if (index.iy > 0)
        {
            switch ((TerrainTileType)tileType[index])
            {
                case TerrainTileType.RampN:
                case TerrainTileType.RampE:
                case TerrainTileType.RampS:
                case TerrainTileType.RampW:
                case TerrainTileType.NookNW:
                case TerrainTileType.NookNE:
                case TerrainTileType.NookSW:
                case TerrainTileType.NookSE:
                case TerrainTileType.RidgeNW:
                case TerrainTileType.RidgeNE:
                case TerrainTileType.RidgeSW:
                case TerrainTileType.RidgeSE:
                    dirtyParameters.Add(index + TileIndex.StepYNeg);
                    break;
            }
        }
    }
    /// <summary>
    /// Registration only; the list is read by BeginInitialization and GenerateMap.
    /// </summary>
    public void AddGatherableType(TerrainGatherableType type)
    {
        gatherableTypes.Add(type);
    }
    public void AddGatherableActor(TerrainGatherableActor actor)
    {
        gatherableActors.Add(actor);
    }
    public void RemoveGatherableActor(TerrainGatherableActor actor)
    {
        gatherableActors.Remove(actor);
    }
    public void AddGatherableBehavior(TerrainGatherableBehavior behavior)
    {
        gatherableBehaviors.Add(behavior);
    }
    public void RemoveGatherableBehavior(TerrainGatherableBehavior behavior)
    {
        gatherableBehaviors.Remove(behavior);
    }
    /// <summary>
    /// Encodes a slope shape for PathingManager. ramp gets 1 for E, 2 for W, 4 for N and 8 for S,
    /// or'ed together for nooks, and 16 for any ridge; corners or's the two-bit groups 3, 12, 48
    /// and 192. For example, RampN gives ramp 4 and corners 15, and NookSE gives ramp 9 and corners
    /// 243. Non-slope types give 0 and 0.
    /// </summary>
    void ComputeRampAndCorners(TileIndex index, out byte ramp, out byte corners)
    {
        TerrainTileType type = (TerrainTileType)tileType[index];
        ramp = 0;
        corners = 0;
        switch (type)
        {
            case TerrainTileType.RampN:
                ramp = 4;
                corners |= 3;
                corners |= 12;
                break;
            case TerrainTileType.RampE:
                ramp = 1;
                corners |= 3;
                corners |= 48;
                break;
            case TerrainTileType.RampS:
                ramp = 8;
                corners |= 48;
                corners |= 192;
                break;
            case TerrainTileType.RampW:
                ramp = 2;
                corners |= 12;
                corners |= 192;
                break;
            case TerrainTileType.NookSE:
                ramp |= 8;
                ramp |= 1;
                corners |= 3;
                corners |= 48;
                corners |= 192;
                break;
            case TerrainTileType.NookNE:
                ramp |= 4;
                ramp |= 1;
                corners |= 3;
                corners |= 48;
                corners |= 12;
                break;
            case TerrainTileType.NookNW:
                ramp |= 4;
                ramp |= 2;
                corners |= 3;
                corners |= 12;
                corners |= 192;
                break;
            case TerrainTileType.NookSW:
                ramp |= 8;
                ramp |= 2;
                corners |= 48;
                corners |= 12;
                corners |= 192;
                break;
            case TerrainTileType.RidgeSE:
                ramp |= 16;
                corners |= 48;
                break;
            case TerrainTileType.RidgeNE:
                ramp |= 16;
                corners |= 3;
                break;
            case TerrainTileType.RidgeNW:
                ramp |= 16;
                corners |= 12;
                break;
            case TerrainTileType.RidgeSW:
                ramp |= 16;
                corners |= 192;
                break;
        }
    }
    /// <summary>
    /// Recomputes whether the tile above pathingTile, or for slopes the slope itself, can be stood
    /// on, and pushes the result to PathingManager and tileWalkable. Full or Hollow: the tile above
    /// is walkable unless it is Full or holds water. Slopes: the slope and the tile above are
    /// walkable, with ramp and corner data, unless the tile above is Full or water sits in the
    /// slope. Any other type leaves the tile above unwalkable. The top layer is skipped because it
    /// has no tile above.
    /// </summary>
    void UpdatePathing(TileIndex pathingTile)
    {
        if (pathingTile.iy < Height - 1)
        {
            TileIndex above = pathingTile;
            above.iy++;
            // A Full tile above blocks standing in every case.
            bool walkable = tileType[above] != (byte)TerrainTileType.Full;
            switch ((TerrainTileType)tileType[pathingTile])
            {
                case TerrainTileType.Full:
                case TerrainTileType.Hollow:
                    walkable &= !Manager<WaterManager>.Instance.WaterAt(above);
                    Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)above, walkable);
                    tileWalkable[above] = (byte)(walkable ? 1 : 0);
                    break;
                case TerrainTileType.RampN:
                case TerrainTileType.RampE:
                case TerrainTileType.RampS:
                case TerrainTileType.RampW:
                case TerrainTileType.NookNW:
                case TerrainTileType.NookNE:
                case TerrainTileType.NookSW:
                case TerrainTileType.NookSE:
                case TerrainTileType.RidgeNW:
                case TerrainTileType.RidgeNE:
                case TerrainTileType.RidgeSW:
                case TerrainTileType.RidgeSE:
                    // For slopes, water is tested in the slope tile itself rather than above it.
                    walkable &= !Manager<WaterManager>.Instance.WaterAt(pathingTile);
                    if (walkable)
                    {
                        byte ramp;
                        byte corners;
                        ComputeRampAndCorners(pathingTile, out ramp, out corners);
                        Manager<PathingManager>.Instance.AddRamp((TilePos)pathingTile, ramp);
                        Manager<PathingManager>.Instance.SetHighCorners((TilePos)pathingTile, corners);
                        Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)pathingTile, true);
                        Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)above, true);
                        tileWalkable[above] = 1;
                    }
                    else
                    {
                        Manager<PathingManager>.Instance.RemoveRamp((TilePos)pathingTile);
                        Manager<PathingManager>.Instance.SetHighCorners((TilePos)pathingTile, 0);
                        Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)pathingTile, false);
                        Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)above, false);
                        tileWalkable[above] = 0;
                    }
                    break;
                default:
                    Manager<PathingManager>.Instance.SetWalkableTerrain((TilePos)above, false);
                    tileWalkable[above] = 0;
                    break;
            }
        }
    }
    /// <summary>
    /// Central tile-shape write. It resets health to the shape's maximum, keeps highest in step,
    /// tears down stale ramp registration, re-runs pathing for this tile and the one below, and
    /// while Playing notifies rooms, floor listeners and gatherables. When initialized, it also
    /// dirties the mesh slices and the cap.
    /// </summary>
    void SetTileType(TileIndex index, TerrainTileType type)
    {
        byte oldType = tileType[index];
        tileType[index] = (byte)type;
        // Health restarts at the shape's maximum: Full 255, Hollow 63, other non-empty shapes 127.
        // Tick's regrowth caps at the same levels. Empty also drops the substance to 0xFF and
        // clears burn.
        switch (type)
        {
            case TerrainTileType.Empty:
                tileBurned[index] = 0;
                tileHealth[index] = 0;
                tileSubstance[index] = 0xFF;
                break;
            case TerrainTileType.Full:
                tileHealth[index] = 255;
                break;
            case TerrainTileType.Hollow:
                tileHealth[index] = 63;
                break;
            default:
                tileHealth[index] = 127;
                break;
        }

        // highest holds world y, so the comparisons use pos.y; for example, a tile at index 20 has
        // world y 4.
        TilePos pos = index;
        if (type == TerrainTileType.Empty)
        {
            // Only emptying the current top tile lowers the surface. The scan goes down to the
            // next non-empty layer, or stores -HalfHeight - 1 when the column becomes empty.
            if (highest[index.ix, index.iz] == pos.y)
            {
                bool foundHighest = false;
                for (int iy = index.iy - 1; iy >= 0; iy--)
                {
                    TileIndex below = index;
                    below.iy = iy;
                    if (tileType[below] != (byte)TerrainTileType.Empty)
                    {
                        highest[index.ix, index.iz] = iy - HalfHeight;
                        foundHighest = true;
                        break;
                    }
                }
                if (!foundHighest)
                {
                    highest[index.ix, index.iz] = -HalfHeight - 1;
                }
            }
        }
        else if (highest[index.ix, index.iz] <= index.iy - HalfHeight)
        {
            // Any non-empty tile at or above the current surface becomes the new surface.
            highest[index.ix, index.iz] = index.iy - HalfHeight;
        }

        // A slope being replaced loses its PathingManager ramp entry and its walkability here,
        // before UpdatePathing below sets the state for the new type.
        if (index.iy < Height - 1)
        {
            switch ((TerrainTileType)oldType)
            {
                case TerrainTileType.RampN:
                case TerrainTileType.RampE:
                case TerrainTileType.RampS:
                case TerrainTileType.RampW:
                case TerrainTileType.NookNW:
                case TerrainTileType.NookNE:
                case TerrainTileType.NookSW:
                case TerrainTileType.NookSE:
                case TerrainTileType.RidgeNW:
                case TerrainTileType.RidgeNE:
                case TerrainTileType.RidgeSW:
                case TerrainTileType.RidgeSE:
                    // Teardown only happens when PathingManager still has a ramp registered for
                    // this tile.
                    if (Manager<PathingManager>.Instance.GetRamp(pos) != 0)
                    {
                        Manager<PathingManager>.Instance.RemoveRamp(pos);
                        Manager<PathingManager>.Instance.SetWalkableTerrain(pos, false);
                        Manager<PathingManager>.Instance.SetHighCorners(pos, 0);
                        TilePos above = pos;
                        above.y++;
                        Manager<PathingManager>.Instance.SetWalkableTerrain(above, false);
                    }
                    break;
            }
        }

        // The tile below stands under this one, and its walkability depends on this tile's type,
        // so it is refreshed first and this tile's own state after it.
        if (index.iy > 0)
        {
            TileIndex below = index;
            below.iy--;
            if (tileType[below] != (byte)TerrainTileType.Empty)
            {
                UpdatePathing(below);
            }
        }
        UpdatePathing(index);

        // Room, floor and gatherable notifications only fire in play, not during generation or
        // loading. Each neighbour is sent only when it lies inside the ±Radius and ±HalfHeight
        // bounds.
        if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing)
        {
            Manager<RoomManager>.Instance.TileModified(pos);
            if (pos.x < Radius)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(1, 0, 0));
            }
            if (pos.x > -Radius)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(-1, 0, 0));
            }
            if (pos.y < HalfHeight)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(0, 1, 0));
            }
            if (pos.y > -HalfHeight)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(0, -1, 0));
            }
            if (pos.z < Radius)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(0, 0, 1));
            }
            if (pos.z > -Radius)
            {
                Manager<RoomManager>.Instance.TileModified(pos + new TilePos(0, 0, -1));
            }

            // Removing terrain shifts the floor of the tile above, and of this tile itself when it
            // was neither Full nor Hollow. Gatherables on either tile are destroyed.
            if (type == TerrainTileType.Empty)
            {
                TilePos above = index;
                above.y++;
                if (above.IsInBounds())
                {
                    ManagerBehavior.Instance.FloorShifted(above);
                }
                if (oldType != (byte)TerrainTileType.Full && oldType != (byte)TerrainTileType.Hollow)
                {
                    ManagerBehavior.Instance.FloorShifted(pos);
                }
                // Backward loop, so actors may leave the list during Destroy without unvisited
                // entries shifting past the index.
                for (int i = gatherableActors.Count - 1; i >= 0; i--)
                {
                    TerrainGatherableActor actor = gatherableActors[i];
                    if (actor.tilePos == above || actor.tilePos == pos)
                    {
                        actor.Destroy();
                    }
                }
                // TerrainRemoved fires only when the tile really changed from a non-empty type.
                if (oldType != (byte)type)
                {
                    ManagerBehavior.Instance.TerrainRemoved(pos);
                }
            }
        }

        // During ClearMap and GenerateMap initialized is false, so single edits skip dirtying, and
        // those methods rebuild every mesh at the end.
        if (initialized)
        {
            DirtySlices(pos);
            capDirty = true;
        }
    }
    /// <summary>
    /// Marks the slice holding pos and, when pos sits on the first or last column of that slice,
    /// the slice across the border, because the neighbour's faces read this tile's type and shared
    /// corners. Slices cover indices 1 to 8, 9 to 16 and so on, hence the -1. Example: index x 9
    /// gives sliceX (9 - 1) / 8 = 1 and localX 1, so slices 0 and 1 are dirtied; index x 16 gives
    /// localX 8 and also dirties slice 2.
    /// </summary>
    void DirtySlices(TilePos pos)
    {
        TileIndex index = pos;
        int sliceX = Mathf.Max(index.ix - 1, 0) / SliceRadius;
        int sliceZ = Mathf.Max(index.iz - 1, 0) / SliceRadius;
        int localX = Mathf.Max(index.ix, 0) - sliceX * SliceRadius;
        int localZ = Mathf.Max(index.iz, 0) - sliceZ * SliceRadius;
        if (localX == 1 && sliceX > 0)
        {
            dirtySlices.Add(sliceX - 1 + sliceZ * SlicesPerDim);
        }
        else if (localX == SliceRadius && sliceX < SlicesPerDim - 1)
        {
            dirtySlices.Add(sliceX + 1 + sliceZ * SlicesPerDim);
        }
        if (localZ == 1 && sliceZ > 0)
        {
            dirtySlices.Add(sliceX + (sliceZ - 1) * SlicesPerDim);
        }
        else if (localZ == SliceRadius && sliceZ < SlicesPerDim - 1)
        {
            dirtySlices.Add(sliceX + (sliceZ + 1) * SlicesPerDim);
        }
        dirtySlices.Add(sliceX + sliceZ * SlicesPerDim);
    }
    /// <summary>
    /// Linear search by name that returns the position in substances, which equals the substance
    /// index once BeginInitialization has run; 0xFF when no name matches.
    /// </summary>
    byte GetSubstance(string name)
    {
        for (byte i = 0; i < substances.Count; i++)
        {
            if (substances[i].name == name)
            {
                return i;
            }
        }
        return 0xFF;
    }
    /// <summary>
    /// One-time setup after registration. It adds debug tool entries, fills the overlay table,
    /// patches mining prefab shaders, copies mask and detail textures into the arrays, re-slots
    /// substances by index while filling substanceData, computes gatherable bounds and caches the
    /// grass and dirt indices. It throws if a substance index exceeds 255 or two substances share
    /// an index.
    /// </summary>
    public override void BeginInitialization()
    {
        base.BeginInitialization();
        // A Terrain group in the debug tools with non-modal toggles for debug and digImmediate.
        TabToolEntry terrainEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Terrain", null);
        new TabToolEntry(Manager<ToolsManager>.Instance.debug, terrainEntry, null, "ToggleDebug", null).SetModal(false).AddActivatedCallback(ToggleDebug);
        new TabToolEntry(Manager<ToolsManager>.Instance.debug, terrainEntry, null, "ToggleDigImmediate", null).SetModal(false).AddActivatedCallback(
            delegate ()
            {
                digImmediate = !digImmediate;
            });

        // Every mask without an entry below maps to 13, the same value that mask 255 gets.
        for (int overlayTexture = 0; overlayTexture < 256; overlayTexture++)
        {
            overlayTextures[overlayTexture] = 13;
        }
        // Explicit entries exist only for masks whose diagonal bits come with both adjacent
        // orthogonal bits, the only kind PickMask produces. Each value is an atlas cell that
        // PackMaskCoords reads as column value % 8 and row value / 8.
        overlayTextures[0] = 40;
        overlayTextures[1] = 23;
        overlayTextures[4] = 41;
        overlayTextures[16] = 31;
        overlayTextures[64] = 47;
        overlayTextures[5] = 32;
        overlayTextures[20] = 0;
        overlayTextures[80] = 7;
        overlayTextures[65] = 39;
        overlayTextures[7] = 44;
        overlayTextures[28] = 4;
        overlayTextures[112] = 3;
        overlayTextures[193] = 43;
        overlayTextures[17] = 15;
        overlayTextures[68] = 1;
        overlayTextures[21] = 8;
        overlayTextures[84] = 9;
        overlayTextures[81] = 26;
        overlayTextures[69] = 33;
        overlayTextures[23] = 24;
        overlayTextures[92] = 2;
        overlayTextures[113] = 30;
        overlayTextures[197] = 46;
        overlayTextures[29] = 16;
        overlayTextures[116] = 6;
        overlayTextures[209] = 22;
        overlayTextures[71] = 42;
        overlayTextures[31] = 27;
        overlayTextures[124] = 5;
        overlayTextures[241] = 14;
        overlayTextures[199] = 45;
        overlayTextures[85] = 18;
        overlayTextures[87] = 10;
        overlayTextures[93] = 34;
        overlayTextures[117] = 17;
        overlayTextures[213] = 25;
        overlayTextures[95] = 19;
        overlayTextures[125] = 29;
        overlayTextures[245] = 38;
        overlayTextures[215] = 21;
        overlayTextures[119] = 35;
        overlayTextures[221] = 11;
        overlayTextures[127] = 12;
        overlayTextures[253] = 28;
        overlayTextures[247] = 20;
        overlayTextures[223] = 36;
        overlayTextures[255] = 13;
        // Outline children get the terrain mining shader and Tile children the null shader.
        // sharedMaterial is changed, so every renderer using those materials is affected.
        foreach (GameObject miningPrefab in miningPrefabs)
        {
            Transform outline = miningPrefab.transform.FindInChildren("Outline");
            if (outline != null)
            {
                outline.GetComponent<Renderer>().sharedMaterial.shader = ManagerBehavior.Instance.TerrainMiningShader;
            }
            Transform tile = miningPrefab.transform.FindInChildren("Tile");
            if (tile != null)
            {
                tile.GetComponent<Renderer>().sharedMaterial.shader = ManagerBehavior.Instance.NullShader;
            }
        }

        // Keeps the registration-order list; substances is rebuilt below in index order.
        List<TerrainSubstance> oldSubstances = substances;

        // Copies each registered mask, normal map and detail texture into the array layer that
        // matches its index. Empty slots leave their layer as it was.
        for (int mi = 0; mi < 16; mi++)
        {
            if (masks[mi] != null)
            {
                Graphics.CopyTexture(masks[mi].mask, 0, substanceMasks, mi);
                Graphics.CopyTexture(masks[mi].normals, 0, substanceMaskNormals, mi);
            }
        }
        for (int mi = 0; mi < 16; mi++)
        {
            if (details[mi] != null)
            {
                Graphics.CopyTexture(details[mi].details, 0, substanceDetails, mi);
            }
        }
        // Rebuilds the list so that substances[i] is the substance with index i, padding gaps with
        // null. An index above 255 cannot be stored in a tile byte, and two substances sharing an
        // index would make tile bytes ambiguous; both cases throw.
        substances = new List<TerrainSubstance>();
        foreach (TerrainSubstance substance in oldSubstances)
        {
            if (substance.index > 255)
            {
                throw new System.Exception("Invalid substance index, limit is 255, first 32 reserved");
            }
            // Missing masks and details fall back to the defaults, so row 1 below always has layer
            // indices to write.
            if (substance.mask == null)
            {
                substance.mask = defaultMask;
            }
            if (substance.macroDetails == null)
            {
                substance.macroDetails = defaultDetails;
            }
            if (substance.microDetails == null)
            {
                substance.microDetails = defaultDetails;
            }
            // Grows the list with nulls until the substance's index is a valid position.
            while (substances.Count <= substance.index)
            {
                substances.Add(null);
            }

            if (substances[substance.index] != null)
            {
                throw new System.Exception("Substance conflict! index " + substance.index + " between " + substance.name + " and " + substances[substance.index].name);
            }
            substances[substance.index] = substance;

            // Row 0: the base colour, with alpha (hueRange + 1) / 2, so hueRange 0 stores 0.5. Row
            // 1: macro detail, micro detail and mask layers as index / 16 (layer 4 stores 0.25),
            // and 1 or 0 for burns.
            substanceData.SetPixel(substance.index, 0, substance.color.WithAlpha((substance.hueRange + 1f) / 2f));
            substanceData.SetPixel(substance.index, 1, new Color(
                substance.macroDetails.index / 16f,
                substance.microDetails.index / 16f,
                substance.mask.index / 16f,
                substance.burns ? 1f : 0f));
        }
        // Uploads all rows at once.
        substanceData.Apply();

        // Variant bounds are computed once here, before GenerateMap spawns any gatherable.
        foreach (TerrainGatherableType type in gatherableTypes)
        {
            foreach (TerrainGatherableTypeVariant variant in type.variants)
            {
                variant.CalculateBounds();
            }
        }

        // Cached for grass growth, ClearGrass and PickMask. The lookup returns positions in
        // substances, so it has to come after the index-order rebuild.
        grass = GetSubstance("Grass");
        dirt = GetSubstance("Dirt");
    }
    /// <summary>
    /// Recomputes state not held in the loaded arrays: highest per column, parameter texels, zero
    /// offsets for flattened lattice points, missing substance colour data and gatherable
    /// behaviours.
    /// </summary>
    public override void PostLoad()
    {
        base.PostLoad();

        for (int ix = 0; ix < Diameter; ix++)
        {
            for (int iz = 0; iz < Diameter; iz++)
            {
                bool foundHighest = false;
                for (int indexY = SlicesPerDim; indexY >= 0; indexY--)
                {
                    TileIndex ind = new TileIndex(ix, indexY, iz);
                    if (tileType[ind] != (byte)TerrainTileType.Empty)
                    {
                        highest[ind.ix, ind.iz] = indexY - HalfHeight;
                        foundHighest = true;
                        break;
                    }
                }
                if (!foundHighest)
                {
                    highest[ix, iz] = -HalfHeight - 1;
                }

                for (int indexY = SlicesPerDim; indexY >= 0; indexY--)
                {
                    UpdateParameters(ix, indexY, iz);
                    TileIndex index = new TileIndex(ix, indexY, iz);
                    // Flattened points are written as zero offset, which encodes to (0.5, 0.5, 0).
                    if (tileOffsetMuted[index] > 0)
                    {
                        Vector3 offset = Vector3.zero;
                        Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                        offsets.SetPixel(index.ix, index.iz, index.iy, offsetColor);
                        offsetsDirty = true;
                    }
                }
            }
        }
        // Uploads only when something was written, since Apply sends the whole 3D texture to the
        // GPU.
        if (offsetsDirty)
        {
            offsets.Apply();
        }

        // Only substances without an entry get fresh colour data; entries already present are
        // kept.
        foreach (TerrainSubstance substance in substances)
        {
            if (!substanceDatas.ContainsKey(substance))
            {
                substanceDatas[substance] = new TerrainSubstanceData(substance);
            }
        }

        RefreshGatherableBehaviors();
    }
    /// <summary>
    /// Clears per-game state: immediate digging is switched off and substance colour data is
    /// dropped, for NewGame or PostLoad to recreate.
    /// </summary>
    public override void ResetGame()
    {
        base.ResetGame();

        digImmediate = false;

        substanceDatas.Clear();
    }
    /// <summary>
    /// Creates colour state for every registered substance, overwriting any entry already there.
    /// </summary>
    public override void NewGame()
    {
        base.NewGame();
        
        foreach (TerrainSubstance substance in substances)
        {
            substanceDatas[substance] = new TerrainSubstanceData(substance);
        }
    }
    /// <summary>
    /// Resets the map without generating one. Tiles are written straight into the arrays, not
    /// through SetTileType, so pathing and rooms are not told. It draws fresh random corner
    /// offsets, destroys gatherables and rebuilds every slice plus the cap and the skirt before
    /// setting initialized.
    /// </summary>
    public override void ClearMap()
    {
        initialized = false;

        for (int ix = 0; ix < Diameter; ix++)
        {
            for (int iz = 0; iz < Diameter; iz++)
            {
                highest[ix, iz] = -HalfHeight - 1;

                for (int iy = SlicesPerDim; iy >= 0; iy--)
                {
                    // Each visited tile becomes Empty with no substance, water, rain or flatten
                    // requests.
                    TileIndex index = new TileIndex(ix, iy, iz);
                    tileSubstance[index] = 0xFF;
                    tileType[index] = (byte)TerrainTileType.Empty;
                    tileWater[index] = 0;
                    tileRain[index] = 0;
                    tileOffsetMuted[index] = 0;

                    // Draws this point's jitter and encodes it into 0 to 1 colour channels: R = x
                    // / 0.3 + 0.5, G = z / 0.3 + 0.5, B = y / 0.2. Example: offset (0.15, 0.1,
                    // -0.15) becomes (1, 0, 0.5).
                    Vector3 offset = new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(0f, 0.2f), Random.Range(-0.15f, 0.15f));
                    tileCornerOffset[index] = offset;
                    Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                    offsets.SetPixel(ix, iz, iy, offsetColor);

                    UpdateParameters(ix, iy, iz);
                }
            }
        }
        offsets.Apply();

        // Backward loop, so actors may leave the list as they are destroyed.
        for (int i = gatherableActors.Count - 1; i >= 0; i--)
        {
            gatherableActors[i].Destroy();
        }

        const int numSlices = SlicesPerDim * SlicesPerDim;
        for (int i = 0; i < numSlices; i++)
        {
            RefreshSlice(i);
        }

        RefreshCap();
        RefreshSkirt();

        // From here on, single edits dirty slices and the cap as usual.
        initialized = true;
        base.ClearMap();
    }
    /// <summary>
    /// Builds a new map in stages: clearing, mineral deposits, base layers, sea level and flooding,
    /// slope shapes, surface substances, grass and gatherables, then one parameter upload and a
    /// rebuild of every mesh. initialized stays false throughout, so SetTileType skips per-edit
    /// mesh dirtying. All randomness comes from UnityEngine.Random, so results follow its current
    /// state.
    /// </summary>
    public override void GenerateMap()
    {
        base.GenerateMap();

        initialized = false;

        // Emptying through SetTileType also resets health, highest and pathing for each tile.
        for (int ix = 0; ix < Diameter; ix++)
        {
            for (int iz = 0; iz < Diameter; iz++)
            {
                highest[ix, iz] = -HalfHeight - 1;
                for (int iy = SlicesPerDim; iy >= 0; iy--)
                {
                    TileIndex index = new TileIndex(ix, iy, iz);
                    tileSubstance[index] = 0xFF;
                    SetTileType(index, TerrainTileType.Empty);
                    UpdateParameters(ix, iy, iz);
                }
            }
        }

        // Minerals go first, in ascending mineralOrder. Each one overwrites earlier minerals
        // wherever it passes its threshold.
        List<TerrainSubstance> orderedSubstances = new List<TerrainSubstance>();
        orderedSubstances.AddRange(substances);
        orderedSubstances.Sort((TerrainSubstance a, TerrainSubstance b) => { return a.mineralOrder.CompareTo(b.mineralOrder); });

        for (int substanceI = 0; substanceI < orderedSubstances.Count; substanceI++)
        {
            TerrainSubstance substance = orderedSubstances[substanceI];
            if (!substance.mineral) continue;

            // A separate random noise offset per substance, so substances with equal settings
            // still differ.
            float terrainSeed = Random.Range(1024, 2048);
            for (int ix = 0; ix < Diameter - 1; ix++)
            {
                for (int iz = 0; iz < Diameter - 1; iz++)
                {
                    // material sums a fine and a coarse Perlin sample (periods of 25 and 50 tiles
                    // times mineralDensity) and subtracts 0.5 + mineralRarity / 2. With both
                    // samples at 0.5 and rarity 0 the result is 0.5; higher rarity lowers it
                    // everywhere.
                    float perlinValue = (ix * (1f / (25f * substance.mineralDensity))) + terrainSeed;
                    float gy = (iz * (1f / (25f * substance.mineralDensity))) + terrainSeed;
                    float material = Mathf.PerlinNoise(perlinValue, gy);

                    float sg1 = (ix * (1f / (50f * substance.mineralDensity))) + terrainSeed;
                    float sgy1 = (iz * (1f / (50f * substance.mineralDensity))) + terrainSeed;
                    material += Mathf.PerlinNoise(sg1, sgy1) - (substance.mineralRarity * 0.5f) - 0.5f;

                    // Depth reference for this column: its current surface index, clamped between
                    // HalfHeight and (1 + mineralHardCeil) * 16. Before any mineral is placed, the
                    // surface is -17, which is index -1, so it clamps up to 16.
                    int hardLevel = Mathf.Clamp(highest[ix, iz] + HalfHeight, HalfHeight, Mathf.RoundToInt((1f + substance.mineralHardCeil) * 16f));
                    // Fills the column from the bottom while material beats the layer's threshold
                    // and stops at the first layer that fails. Each deposit is therefore a solid
                    // run upward from index 0.
                    for (int iy = 0; iy < Height - 2; iy++)
                    {
                        // The threshold is piecewise linear in segLevel, the layers above
                        // hardLevel divided by 16: 0 at mineralFloor, 0.5 at mineralMed and 1 at
                        // mineralCeil. With floor -1, med 0, ceil 1 and hardLevel 16, layer 8
                        // gives segLevel -0.5 and threshold 0.25, and layer 24 gives 0.5 and 0.75.
                        float segLevel = (iy - hardLevel) * (1f / 16f);
                        float threshold = 0f;
                        if (segLevel < substance.mineralMed)
                        {
                            threshold = (segLevel - substance.mineralFloor) / (substance.mineralMed - substance.mineralFloor) * 0.5f;
                        }
                        else
                        {
                            threshold = 0.5f + (segLevel - substance.mineralMed) / (substance.mineralCeil - substance.mineralMed) * 0.5f;
                        }

                        // Strictly greater here, whereas the base-layer pass below accepts
                        // equality.
                        if (material > threshold)
                        {
                            TileIndex index = new TileIndex(ix, iy, iz);
                            tileSubstance[index] = substance.index;
                            SetTileType(index, TerrainTileType.Full);
                            UpdateParameters(ix, iy, iz);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        // Non-mineral substances follow in index order with the same noise and threshold, but
        // measured from the world middle (HalfHeight). They claim only empty tiles, so mineral
        // tiles stay and the base substance fills around and above them.
        for (int substance = 0; substance < substances.Count; substance++)
        {
            TerrainSubstance tile = substances[substance];
            if (tile.mineral) continue;

            float terrainSeed = Random.Range(1024, 2048);
            for (int ix = 0; ix < Diameter - 1; ix++)
            {
                for (int iz = 0; iz < Diameter - 1; iz++)
                {
                    float perlinValue = (ix * (1f / (25f * tile.mineralDensity))) + terrainSeed;
                    float gy = (iz * (1f / (25f * tile.mineralDensity))) + terrainSeed;
                    float material = Mathf.PerlinNoise(perlinValue, gy);

                    float sg1 = (ix * (1f / (50f * tile.mineralDensity))) + terrainSeed;
                    float sgy1 = (iz * (1f / (50f * tile.mineralDensity))) + terrainSeed;
                    material += Mathf.PerlinNoise(sg1, sgy1) - (tile.mineralRarity * 0.5f) - 0.5f;

                    for (int Level = 0; Level < Height - 2; Level++)
                    {
                        float segLevel = (Level - HalfHeight) * (1f / 16f);
                        float threshold = 0f;
                        if (segLevel < tile.mineralMed)
                        {
                            threshold = (segLevel - tile.mineralFloor) / (tile.mineralMed - tile.mineralFloor) * 0.5f;
                        }
                        else
                        {
                            threshold = 0.5f + (segLevel - tile.mineralMed) / (tile.mineralCeil - tile.mineralMed) * 0.5f;
                        }

                        // The run ends at the first failing layer, but tiles already taken are
                        // skipped without ending it.
                        if (material >= threshold)
                        {
                            TileIndex index = new TileIndex(ix, Level, iz);
                            if (tileType[index] == (byte)TerrainTileType.Empty)
                            {
                                tileSubstance[index] = (byte)substance;
                                SetTileType(index, TerrainTileType.Full);
                                UpdateParameters(ix, Level, iz);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        // Sea level scan: start at HalfHeight - 1 and step down until fewer than 15% of all 66,049
        // columns (about 9,907) have their surface below the level. If no level qualifies, the
        // loop ends with SeaLevel at -HalfHeight.
        SeaLevel = HalfHeight - 1;
        for (; SeaLevel >= -HalfHeight + 1; SeaLevel--)
        {
            int lowestLandCount = 0;
            for (int ix = 0; ix < Diameter; ix++)
            {
                for (int iz = 0; iz < Diameter; iz++)
                {
                    int surfaceHeight = highest[ix, iz];
                    if (surfaceHeight < SeaLevel)
                    {
                        lowestLandCount++;
                    }
                }
            }
            float percent = lowestLandCount * 1f / (Diameter * Diameter);
            if (percent < 0.15f)
            {
                break;
            }
        }
        // Columns whose surface lies below sea level are dug deeper, flooded, and spread wetness
        // to their surroundings.
        for (int ix = 0; ix < Diameter - 1; ix++)
        {
            for (int iz = 0; iz < Diameter - 1; iz++)
            {
                int surfaceHeight = highest[ix, iz];
                if (surfaceHeight < SeaLevel)
                {
                    // Removes SeaLevel - surface - 1 tiles from the top down. Example: sea level 3
                    // and surface 0 remove the tiles at y 0 and -1.
                    int extraLandCount = SeaLevel - surfaceHeight - 1;
                    for (int extraLand = 0; extraLand < extraLandCount; extraLand++)
                    {
                        TilePos tile = new TilePos(ix - Radius, surfaceHeight - extraLand, iz - Radius);
                        SetTileType(tile, TerrainTileType.Empty);
                    }

                    // Water fills every layer from SeaLevel down to the new surface, both ends
                    // included. Pathing is refreshed for each layer because UpdatePathing reads
                    // WaterManager.
                    surfaceHeight = highest[ix, iz];
                    for (int iy = SeaLevel; iy >= surfaceHeight; iy--)
                    {
                        TilePos tilePos = new TilePos(ix - Radius, iy, iz - Radius);
                        Manager<WaterManager>.Instance.SetWater(tilePos);
                        UpdatePathing(tilePos);
                    }

                    // Spreads wetness to the surface tiles of nearby columns (within 5 tiles on
                    // each axis) whose surface is at or below sea level. wetness = clamp((distance
                    // - 1) / 4, 0, 1), and water becomes the larger of its old value and 255 * (1
                    // - wetness). Distance 1 or less gives 255, 3 gives 128, and 5 or more gives
                    // 0.
                    TilePos floodPos = new TilePos(ix - Radius, SeaLevel, iz - Radius);
                    for (int sx = Mathf.Max(ix - 5, 0); sx <= Mathf.Min(ix + 5, Diameter - 1); sx++)
                    {
                        for (int sz = Mathf.Max(iz - 5, 0); sz <= Mathf.Min(iz + 5, Diameter - 1); sz++)
                        {
                            int surfaceHeightS = highest[sx, sz];
                            if (surfaceHeightS <= SeaLevel)
                            {
                                Vector3 closestPoint = new TilePos(sx - Radius, SeaLevel, sz - Radius);

                                float wetness = Mathf.Clamp(((closestPoint - (Vector3)floodPos).magnitude - 1f) / 4f, 0f, 1f);
                                if (wetness >= 0f)
                                {
                                    TileIndex index = new TileIndex(sx, surfaceHeightS + HalfHeight, sz);
                                    tileWater[index] = (byte)Mathf.Max(tileWater[index], Mathf.RoundToInt(255f * (1f - wetness)));
                                }
                            }
                        }
                    }
                }
            }
        }

        // Shapes slopes. Each empty tile resting on a Full tile checks which of its eight
        // horizontal neighbours on the same layer are Full, and becomes a ramp (one orthogonal
        // side Full), a nook (two adjacent orthogonal sides) or a ridge (only diagonals), taking
        // the substance of the tile below. N is +z and E is +x, matching the corner choices in
        // RefreshSlice.
        for (int ix = 0; ix < Diameter - 1; ix++)
        {
            for (int iz = 0; iz < Diameter - 1; iz++)
            {
                for (int iy = 1; iy < SlicesPerDim; iy++)
                {
                    TileIndex index = new TileIndex(ix, iy, iz);
                    if (tileType[index] == (byte)TerrainTileType.Empty)
                    {
                        TileIndex below = new TileIndex(ix, iy - 1, iz);
                        if (tileType[below] == (byte)TerrainTileType.Full)
                        {
                            // Full-neighbour flags: pzg for +z, ng for -z, px for +x, nx for -x,
                            // and the diagonals pzpx, pzngx, ngpx and ngngx, named by their z and
                            // then x direction.
                            bool pzg = (iz < Diameter) && (tileType[index + new TileIndex(0, 0, 1)] == (byte)TerrainTileType.Full);
                            bool ng = (iz > 0) && (tileType[index + new TileIndex(0, 0, -1)] == (byte)TerrainTileType.Full);
                            bool px = (ix < Diameter) && (tileType[index + new TileIndex(1, 0, 0)] == (byte)TerrainTileType.Full);
                            bool nx = (ix > 0) && (tileType[index + new TileIndex(-1, 0, 0)] == (byte)TerrainTileType.Full);
                            bool pzpx = (iz < Diameter) && (ix < Diameter) && (tileType[index + new TileIndex(1, 0, 1)] == (byte)TerrainTileType.Full);
                            bool pzngx = (iz < Diameter) && (ix > 0) && (tileType[index + new TileIndex(-1, 0, 1)] == (byte)TerrainTileType.Full);
                            bool ngpx = (iz > 0) && (ix < Diameter) && (tileType[index + new TileIndex(1, 0, -1)] == (byte)TerrainTileType.Full);
                            bool ngngx = (iz > 0) && (ix > 0) && (tileType[index + new TileIndex(-1, 0, -1)] == (byte)TerrainTileType.Full);

                            // Full on +z. If -z is Full as well, the tile stays empty. With +x it
                            // becomes NookNE unless -x or the -x -z diagonal is Full; with -x it
                            // becomes NookNW unless the +x -z diagonal is Full; otherwise it
                            // becomes RampN unless either -z diagonal is Full.
                            if (pzg)
                            {
                                if (ng)
                                {
                                    // Filled on both sides
                                }
                                else if (px)
                                {
                                    if (!(nx || ngngx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.NookNE);
                                        // tileWater records 255 when WaterManager has water in the
                                        // new slope tile, else 0; the other shape branches repeat
                                        // this.
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                                else if (nx)
                                {
                                    if (!(ngpx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.NookNW);
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                                else
                                {
                                    if (!(ngpx || ngngx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.RampN);
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                            }
                            else if (ng)
                            {
                                // Full on -z only. With +x it becomes NookSE unless -x or the -x
                                // +z diagonal is Full; with -x it becomes NookSW unless the +x +z
                                // diagonal is Full; otherwise it becomes RampS unless either +z
                                // diagonal is Full.
                                if (px)
                                {
                                    if (!(nx || pzngx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.NookSE);
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                                else if (nx)
                                {
                                    if (!(pzpx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.NookSW);
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                                else
                                {
                                    if (!(pzpx || pzngx))
                                    {
                                        tileSubstance[index] = tileSubstance[below];
                                        SetTileType(index, TerrainTileType.RampS);
                                        tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                    }
                                }
                            }
                            else if (px)
                            {
                                // No Full z neighbour. +x gives RampE unless -x or a -x diagonal
                                // is Full; -x gives RampW unless a +x diagonal is Full.
                                if (!(nx || ngngx || pzngx))
                                {
                                    tileSubstance[index] = tileSubstance[below];
                                    SetTileType(index, TerrainTileType.RampE);
                                    tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                }
                            }
                            else if (nx)
                            {
                                if (!(ngpx || pzpx))
                                {
                                    tileSubstance[index] = tileSubstance[below];
                                    SetTileType(index, TerrainTileType.RampW);
                                    tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                }
                            }
                            else if (pzpx)
                            {
                                // Only diagonals are Full. A single Full diagonal makes the ridge
                                // named after it; two or more Full diagonals leave the tile empty.
                                if (!(pzngx || ngngx || ngpx))
                                {
                                    tileSubstance[index] = tileSubstance[below];
                                    SetTileType(index, TerrainTileType.RidgeNE);
                                    tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                }
                            }
                            else if (pzngx)
                            {
                                if (!(ngngx || ngpx))
                                {
                                    tileSubstance[index] = tileSubstance[below];
                                    SetTileType(index, TerrainTileType.RidgeNW);
                                    tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                }
                            }
                            else if (ngpx)
                            {
                                if (!ngngx)
                                {
                                    tileSubstance[index] = tileSubstance[below];
                                    SetTileType(index, TerrainTileType.RidgeSE);
                                    tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                                }
                            }
                            else if (ngngx)
                            {
                                tileSubstance[index] = tileSubstance[below];
                                SetTileType(index, TerrainTileType.RidgeSW);
                                tileWater[index] = (byte)(Manager<WaterManager>.Instance.WaterAt(index) ? 0xFF : 0x00);
                            }
                        }
                    }
                }
            }
        }

        // Surface repaint. Each non-mineral substance, in index order, claims surface tiles where
        // its own Perlin sample (period mineralDensity tiles) is at least 0.25, so later
        // substances win overlaps.
        for (int substance = 0; substance < substances.Count; substance++)
        {
            TerrainSubstance tile = substances[substance];
            if (tile.mineral) continue;

            float terrainSeed = Random.Range(1024, 2048);
            for (int ix = 0; ix < Diameter - 1; ix++)
            {
                for (int iz = 0; iz < Diameter - 1; iz++)
                {
                    TileIndex index = new TileIndex(ix, highest[ix, iz] + HalfHeight, iz);
                    if (tileSubstance[index] == (byte)substance) continue;

                    float perlinValue = (ix * (1f / tile.mineralDensity)) + terrainSeed;
                    float gy = (iz * (1f / tile.mineralDensity)) + terrainSeed;
                    float material = Mathf.PerlinNoise(perlinValue, gy);
                    if (material < 0.25f) continue;

                    tileSubstance[index] = (byte)substance;
                    UpdateParameters(ix, index.iy, iz);
                }
            }
        }

        // Grass and gatherable pass over each surface tile. Grass reuses grassSeed and the
        // thresholds from UpdateGrass.
        grassSeed = Random.Range(0, 100);
        // One noise offset per gatherable type, drawn before the column loop.
        float[] gatheringSeeds = new float[gatherableTypes.Count];
        for (int i = 0; i < gatherableTypes.Count; i++)
        {
            gatheringSeeds[i] = Random.Range(0, 100);
        }
        // One lock grid per gatherable type over blocks of spacing by spacing columns, allowing
        // one spawn of that type per block. The grid is sized by Diameter, which covers every
        // block for any spacing of 1 or more.
        bool[,,] spacingLocks = new bool[gatherableTypes.Count, Diameter, Diameter];
        for (int ix = 0; ix < Diameter - 1; ix++)
        {
            for (int iz = 0; iz < Diameter - 1; iz++)
            {
                int iy = highest[ix, iz] + HalfHeight;
                float sx = ix * (1f / 10f) + grassSeed;
                float sgy = iz * (1f / 10f) + grassSeed;
                float mg = Mathf.PerlinNoise(sx, sgy);

                TileIndex index = new TileIndex(ix, iy, iz);
                // This local shadows the grass field, so the substance index is written through
                // this.grass below.
                bool grass = false;
                // Dry dirt becomes grass where the noise (period 10) exceeds 0.25 on Full or
                // Hollow tiles and 0.5 on slopes.
                if (tileWater[index] == 0 && tileSubstance[index] == dirt)
                {
                    if (tileType[index] == (byte)TerrainTileType.Full)
                    {
                        grass = (mg > 0.25f);
                    }
                    else if (tileType[index] == (byte)TerrainTileType.Hollow)
                    {
                        grass = (mg > 0.25f);
                    }
                    else
                    {
                        grass = (mg > 0.5f);
                    }
                }
                // Saturated surface tiles at sea level are registered as water access points. The
                // debug line marks each one in the scene view for 100000 seconds.
                if (tileWater[index] >= 255 && iy == SeaLevel + HalfHeight)
                {
                    TilePos tilePos = index;
                    // WaterManager takes world coordinates, so Radius and HalfHeight are
                    // subtracted from the indices.
                    Manager<WaterManager>.Instance.AddWaterAccesPosition(new TilePos(ix - Radius, iy - HalfHeight, iz - Radius));
                    Debug.DrawLine(tilePos, (Vector3)tilePos + new Vector3(0, 50f, 0), Color.red, 100000f);
                }
                if (grass)
                {
                    tileSubstance[index] = this.grass;
                }

                TileIndex above = index;
                above.iy++;
                // Gatherables spawn only where the tile above the surface is walkable.
                if (tileWalkable[above] != 0)
                {
                    int pickedGatherable = -1;
                    float pickedWeightSum = 0f;
                    // Only about half of those tiles consider spawning at all.
                    if (Random.value >= 0.5f)
                    {
                        // Weighted reservoir choice. Each eligible type has weight w =
                        // (max(average of two Perlin samples - densityBasePerlin, 0) / (1 -
                        // densityBasePerlin))^2 and replaces the current pick with probability w /
                        // running total, so each type wins in proportion to its weight. Example:
                        // an average of 0.7 and a base of 0.5 give (0.2 / 0.5)^2 = 0.16.
                        for (int i = 0; i < gatherableTypes.Count; i++)
                        {
                            TerrainGatherableType type = gatherableTypes[i];
                            if (type.spacing > 1)
                            {
                                // A type whose block already holds one of its spawns is skipped
                                // for this tile.
                                int spacingX = ix / type.spacing;
                                int spacingZ = iz / type.spacing;
                                if (spacingLocks[i, spacingX, spacingZ])
                                {
                                    continue;
                                }
                            }
                            sx = ix * (1f / type.perlinScale) + gatheringSeeds[i];
                            sgy = iz * (1f / type.perlinScale) + gatheringSeeds[i];
                            float perlin1 = Mathf.PerlinNoise(sx, sgy);
                            sx = ix * (1f / (type.perlinScale * 2f)) + gatheringSeeds[i];
                            sgy = iz * (1f / (type.perlinScale * 2f)) + gatheringSeeds[i];
                            float finalValue = Mathf.Pow(Mathf.Max(((perlin1 + Mathf.PerlinNoise(sx, sgy)) * 0.5f) - type.densityBasePerlin, 0f) / (1f - type.densityBasePerlin), 2f);
                            if (finalValue > 0)
                            {
                                pickedWeightSum += finalValue;
                                if (Random.value * pickedWeightSum <= finalValue)
                                {
                                    pickedGatherable = i;
                                }
                            }
                        }
                    }
                    if (pickedGatherable != -1)
                    {
                        TerrainGatherableType picked = gatherableTypes[pickedGatherable];
                        // The spawn point is jittered by up to ±0.5 around the tile position on x
                        // and z.
                        Vector3 position = (TilePos)above;
                        position.x += Random.value - 0.5f;
                        position.z += Random.value - 0.5f;
                        // FloorHeight reads the tile arrays, so it reflects the shapes set above
                        // even though no mesh exists yet.
                        position.y = Manager<TerrainManager>.Instance.FloorHeight(position);
                        if (picked.spacing > 1)
                        {
                            int spacingX = ix / picked.spacing;
                            int spacingZ = iz / picked.spacing;
                            // Locks the block so that no other spawn of this type lands in it.
                            spacingLocks[pickedGatherable, spacingX, spacingZ] = true;
                        }
                        float totalWeight = 0f;
                        TerrainGatherableTypeVariant pickedVariant = null;
                        // Variants use the same reservoir scheme on their weight, so each wins in
                        // proportion to it.
                        foreach (TerrainGatherableTypeVariant variant in picked.variants)
                        {
                            totalWeight += variant.weight;
                            if (Random.value * totalWeight <= variant.weight)
                            {
                                pickedVariant = variant;
                            }
                        }
                        // Example: minScale 0.8, maxScale 1.2 and Random.value 0.5 give scale 1.0.
                        // The quantity passed on is round(scale * quantityPerScale), and each
                        // rotation axis is a random angle up to 360 degrees times
                        // rotationVariance.
                        float scale = pickedVariant.minScale + Random.value * (pickedVariant.maxScale - pickedVariant.minScale);
                        // The actor is created by reflection with (type, variant, position,
                        // rotation, quantity), so every actorType needs a public constructor with
                        // that parameter list.
                        System.Activator.CreateInstance(picked.actorType, picked, pickedVariant, position, new Rotator((float)Random.value * 360f * pickedVariant.rotationVariance.y, (float)Random.value * 360f * pickedVariant.rotationVariance.x, (float)Random.value * 360f * pickedVariant.rotationVariance.z), Mathf.RoundToInt(scale * pickedVariant.quantityPerScale));
                    }
                }
            }
        }

        // Surface substances changed above, so their texels are refreshed before the single
        // upload.
        for (int ix = 0; ix < Diameter - 1; ix++)
        {
            for (int iz = 0; iz < Diameter - 1; iz++)
            {
                int surfaceHeight = highest[ix, iz] + HalfHeight;
                UpdateParameters(ix, surfaceHeight, iz);
            }
        }
        parameters.Apply();

        // Behaviours, meshes and water visuals are built once, after all tiles are final.
        RefreshGatherableBehaviors();

        const int numSlices = SlicesPerDim * SlicesPerDim;
        for (int i = 0; i < numSlices; i++)
        {
            RefreshSlice(i);
        }

        RefreshCap();
        RefreshSkirt();

        Manager<WaterManager>.Instance.RefreshVisible();

        initialized = true;
    }

    /// <summary>
    /// Rebuilds runtime state after the arrays are restored: substance colours into substanceData,
    /// pathing for every tile, highest for every column, all meshes and the gatherable behaviours.
    /// </summary>
    public override void Loaded()
    {
        base.Loaded();
        // Saved colours go into row 0 so they show before Tick starts blending.
        foreach (var kv in substanceDatas)
        {
            substanceData.SetPixel(kv.Key.index, 0, kv.Value.color.WithAlpha((kv.Value.hueRange + 1f) / 2f));
        }
        substanceData.Apply();

        for (int ix = 0; ix < Diameter; ix++)
        {
            for (int iz = 0; iz < Diameter; iz++)
            {
                // Scans bottom-up and remembers the last non-empty layer. An empty column keeps
                // -1, which gives highest -1 - 16 = -17, the same empty marker used elsewhere.
                int highestGround = -1;
                for (int indexY = 0; indexY < Height; indexY++)
                {
                    TileIndex index = new TileIndex(ix, indexY, iz);
                    // Bottom-up order matters: a slope's own call comes after the call from the
                    // tile beneath it, so the slope's own rule has the last word on its
                    // walkability.
                    UpdatePathing(index);
                    if (tileType[index] != 0)
                    {
                        highestGround = indexY;
                    }
                }
                highest[ix, iz] = highestGround - HalfHeight;
            }
        }

        // Meshes are rebuilt only after highest and pathing are final.
        const int numSlices = SlicesPerDim * SlicesPerDim;
        for (int i = 0; i < numSlices; i++)
        {
            RefreshSlice(i);
        }

        RefreshCap();
        RefreshSkirt();
        
        RefreshGatherableBehaviors();
    }

    /// <summary>
    /// Retargets each substance's colour blend: from its current colour to the colour of its entry
    /// for the new season, or to itself when it has none. Tick recomputes t from TimeManager every
    /// frame and blends between these endpoints.
    /// </summary>
    public override void NewSeason()
    {
        base.NewSeason();

        foreach (TerrainSubstance substance in substances)
        {
            TerrainSubstanceData cdata;
            if (substanceDatas.TryGetValue(substance, out cdata))
            {
                bool found = false;
                foreach (TerrainSubstanceSeason season in substance.seasons)
                {
                    if (season.season == Manager<TimeManager>.Instance.season)
                    {
                        cdata.colorFrom = cdata.color;
                        cdata.colorTo = season.color;
                        cdata.hueRangeFrom = cdata.hueRange;
                        cdata.hueRangeTo = season.hueRange;
                        cdata.t = 0f;
                        found = true;
                        break;
                    }
                }
                // Substances with no entry for this season hold their current colour and hue.
                if (!found)
                {
                    cdata.colorFrom = cdata.color;
                    cdata.colorTo = cdata.color;
                    cdata.hueRangeFrom = cdata.hueRange;
                    cdata.hueRangeTo = cdata.hueRange;
                    cdata.t = 0f;
                }
            }
        }
    }
    /// <summary>
    /// Linear search that returns the first actor on the tile, or null.
    /// </summary>
    public TerrainGatherableActor GatherableAt(TilePos tile)
    {
        foreach (TerrainGatherableActor actor in gatherableActors)
        {
            if (actor.tilePos == tile) return actor;
        }
        return null;
    }
    /// <summary>
    /// Slices are not rebuilt here. _TerrainClip passes the cut height (the layer, or HalfHeight
    /// when not layered) to the shaders, while the cap, the skirt and gatherable visibility depend
    /// on the layer and are refreshed.
    /// </summary>
    public override void LevelChanged()
    {
        base.LevelChanged();
        Shader.SetGlobalFloat("_TerrainClip", Manager<PropManager>.Instance.layered ? Manager<PropManager>.Instance.layer : HalfHeight);
        RefreshCap();
        RefreshSkirt();
        RefreshGatherableBehaviors();
    }
    /// <summary>
    /// Adds one flatten request to a lattice point. Only the first request (0 to 1) zeroes its
    /// offset; further ones just count up to 255, so nested requests need as many UnflattenPoint
    /// calls to restore the jitter.
    /// </summary>
    public void FlattenPoint(TileIndex index)
    {
        if (tileOffsetMuted[index] < 255)
        {
            tileOffsetMuted[index]++;
            if (tileOffsetMuted[index] == 1)
            {
                Vector3 offset = Vector3.zero;
                Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                offsets.SetPixel(index.ix, index.iz, index.iy, offsetColor);
                offsetsDirty = true;

                //We also need to dirty out mesh above, because normals are projected into the cells above
                for (int ox = -1; ox <= 0; ox++)
                {
                    for (int oz = -1; oz <= 0; oz++)
                    {
                        // The point is a top corner of the tiles at offsets -1 and 0 in x and z,
                        // so those four columns get floor notifications and slice refreshes.
                        TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                        if (dirtyIndex.IsInBounds())
                        {
                            ManagerBehavior.Instance.FloorShifted(dirtyIndex);
                            DirtySlices(dirtyIndex);
                            capDirty = true;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Flattens the four lattice points of a tile's top (index, +x, +z and +x+z). If any point
    /// newly went flat, it refreshes the 3 by 3 block of columns around the tile; positions past
    /// the map edge mark the skirt dirty instead. Pair each call with UnflattenTile on the same
    /// index.
    /// </summary>
    public void FlattenTile(TileIndex index)
    {
        bool anyFlattened = false;
        for (int ox = 0; ox <= 1; ox++)
        {
            for (int oz = 0; oz <= 1; oz++)
            {
                TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                if (dirtyIndex.IsInBounds())
                {
                    if (tileOffsetMuted[dirtyIndex] < 255)
                    {
                        tileOffsetMuted[dirtyIndex]++;
                        if (tileOffsetMuted[dirtyIndex] == 1)
                        {
                            anyFlattened = true;
                            Vector3 offset = Vector3.zero;
                            Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                            offsets.SetPixel(dirtyIndex.ix, dirtyIndex.iz, dirtyIndex.iy, offsetColor);
                            offsetsDirty = true;
                        }
                    }
                }
            }
        }
        // The refresh spans -1 to 1 because the four flattened points are shared with the eight
        // surrounding tiles.
        if (anyFlattened)
        {
            for (int ox = -1; ox <= 1; ox++)
            {
                for (int oz = -1; oz <= 1; oz++)
                {
                    TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                    if (dirtyIndex.IsInBounds())
                    {
                        ManagerBehavior.Instance.FloorShifted(dirtyIndex);
                        DirtySlices(dirtyIndex);
                        capDirty = true;
                    }
                    else
                    {
                        skirtDirty = true;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Removes one flatten request. When the count returns to zero, the stored jitter from
    /// tileCornerOffset is written back. On a point whose count is already zero it does nothing.
    /// </summary>
    public void UnflattenPoint(TileIndex index)
    {
        if (tileOffsetMuted[index] > 0)
        {
            tileOffsetMuted[index]--;
            if (tileOffsetMuted[index] == 0)
            {
                Vector3 offset = tileCornerOffset[index];
                Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                offsets.SetPixel(index.ix, index.iz, index.iy, offsetColor);
                offsetsDirty = true;

                //We also need to dirty out mesh above, because normals are projected into the cells above
                for (int ox = -1; ox <= 0; ox++)
                {
                    for (int oz = -1; oz <= 0; oz++)
                    {
                        TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                        if (dirtyIndex.IsInBounds())
                        {
                            ManagerBehavior.Instance.FloorShifted(dirtyIndex);
                            DirtySlices(dirtyIndex);
                            capDirty = true;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Counterpart of FlattenTile: releases one request on each of the four points and refreshes
    /// the 3 by 3 block when any point regains its jitter.
    /// </summary>
    public void UnflattenTile(TileIndex index)
    {
        bool anyUnflattened = false;
        for (int ox = 0; ox <= 1; ox++)
        {
            for (int oz = 0; oz <= 1; oz++)
            {
                TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                if (dirtyIndex.IsInBounds())
                {
                    if (tileOffsetMuted[dirtyIndex] > 0)
                    {
                        tileOffsetMuted[dirtyIndex]--;
                        if (tileOffsetMuted[dirtyIndex] == 0)
                        {
                            anyUnflattened = true;
                            Vector3 offset = tileCornerOffset[dirtyIndex];
                            Color offsetColor = new Color(offset.x / 0.3f + 0.5f, offset.z / 0.3f + 0.5f, offset.y / 0.2f);
                            offsets.SetPixel(dirtyIndex.ix, dirtyIndex.iz, dirtyIndex.iy, offsetColor);
                            offsetsDirty = true;
                        }
                    }
                }
            }
        }
        if (anyUnflattened)
        {
            for (int ox = -1; ox <= 1; ox++)
            {
                for (int oz = -1; oz <= 1; oz++)
                {
                    TileIndex dirtyIndex = index + (ox * TileIndex.StepXPos) + (oz * TileIndex.StepZPos);
                    if (dirtyIndex.IsInBounds())
                    {
                        ManagerBehavior.Instance.FloorShifted(dirtyIndex);
                        DirtySlices(dirtyIndex);
                        capDirty = true;
                    }
                    else
                    {
                        skirtDirty = true;
                    }
                }
            }
        }
    }
    /// <summary>
    /// One order per tile: an existing order blocks a new one. With digImmediate, the tile is dug
    /// at once with unlimited damage, which Dig clamps to the remaining health. Otherwise a
    /// DigTerrainCommand for the player faction is queued, but only for non-empty tiles.
    /// </summary>
    public void QueueDig(TilePos pos, TerrainTileType goal)
    {
        if (Manager<TerrainManager>.Instance.GetDigCommand(pos) != null)
        {
            return;
        }

        if (digImmediate)
        {
            Dig(pos, goal, null, int.MaxValue);
        }
        else
        {
            TileIndex index = pos;
            if (tileType[index] != (byte)TerrainTileType.Empty)
            {
                DigTerrainCommand command = new DigTerrainCommand(Manager<FactionManager>.Instance.playerFaction, pos, goal);
                digCommands.Add(command);
                command.onDestroy += DigCommandDestroyed;
            }
        }
    }
    /// <summary>
    /// Adds delta as a fraction of full burn, capped at 255; delta 0.1 adds round(25.5) = 26. Empty
    /// tiles are ignored.
    /// </summary>
    public void Burn(TilePos pos, float delta)
    {
        TileIndex index = pos;
        if (tileType[index] != (byte)TerrainTileType.Empty)
        {
            tileBurned[index] = (byte)Mathf.Min(tileBurned[index] + Mathf.RoundToInt(delta * 255f), 255);
            DirtyParameters(index);
        }
    }
    /// <summary>
    /// Damages every non-empty, in-bounds tile in the axis-aligned box pos ± radius, a cube rather
    /// than a sphere. Damage is in substance health units, converted to the byte scale and capped
    /// at the remaining health; a tile that reaches 0 becomes Empty.
    /// </summary>
    public void Damage(Vector3 pos, float radius, Actor causer, float damage)
    {
        TilePos start = pos - (Vector3.one * radius);
        TilePos end = pos + (Vector3.one * radius);
        for (int ix = start.x; ix <= end.x; ix++)
        {
            for (int iy = start.y; iy <= end.y; iy++)
            {
                for (int iz = start.z; iz <= end.z; iz++)
                {
                    TilePos tilePos = new TilePos(ix, iy, iz);

                    if (!tilePos.IsInBounds())
                    {
                        continue;
                    }

                    TileIndex index = tilePos;
                    if (tileType[index] != (byte)TerrainTileType.Empty)
                    {
                        TerrainSubstance substance = substances[tileSubstance[index]];

                        // Example: substance health 100 and damage 20 remove 20 * 2.55 = 51 bytes.
                        byte damageInt = (byte)Mathf.Min(damage * (255f / substance.health), tileHealth[index]);
                        tileHealth[index] -= damageInt;
                        if (tileHealth[index] <= 0f)
                        {
                            SetTileType(index, TerrainTileType.Empty);
                        }

                        // Queues parameter refreshes for the 27 tiles around the hit, clamped at
                        // the map edge. The TileIndex arguments put oz second and oy third, but
                        // since all three loops span -1 to 1 the same 27 offsets are covered.
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            for (int oy = -1; oy <= 1; oy++)
                            {
                                for (int oz = -1; oz <= 1; oz++)
                                {
                                    DirtyParameters(index.ClampedAdd(new TileIndex(ox, oz, oy)));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Removes health like Damage, but converts the tile to goal once health falls to the goal
    /// threshold, then drops items for the health removed.
    /// </summary>
    public void Dig(TilePos pos, TerrainTileType goal, Actor causer, float damage)
    {
        TileIndex index = pos;
        if (tileType[index] != (byte)TerrainTileType.Empty)
        {
            TerrainSubstance substance = substances[tileSubstance[index]];
            // Real health before the hit, used with newTotalHealth to count items.
            float totalHealth = tileHealth[index] / (float)255 * substance.health;

            float goalHealth = 0f;
            // Goal thresholds on the byte scale: Hollow and slopes 127, Full 255, Empty 0.
            switch (goal)
            {
                case TerrainTileType.Hollow: goalHealth = 127; break;
                case TerrainTileType.Full: goalHealth = 255; break;
                case TerrainTileType.Empty: goalHealth = 0; break;
                default: goalHealth = 127; break;
            }
            byte damageInt = (byte)Mathf.Min(damage * (255f / substance.health), tileHealth[index]);
            tileHealth[index] -= damageInt;
            // Example: a Full tile at 255 dug toward Hollow switches once it has lost 128 or more,
            // and SetTileType then resets its health to 63.
            if (tileHealth[index] <= goalHealth)
            {
                SetTileType(index, goal);
            }

            float newTotalHealth = tileHealth[index] / (float)255 * substance.health;

            for (int ox = -1; ox <= 1; ox++)
            {
                for (int oy = -1; oy <= 1; oy++)
                {
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        DirtyParameters(index.ClampedAdd(new TileIndex(ox, oz, oy)));
                    }
                }
            }

            // Yield factor is 0.25 by default. A humanoid character currently using DigTerrainVerb
            // rolls its own factor through DistributedYieldRoll("Mining"), and its drops are
            // logged as mined.
            float factor = 0.25f;
            bool fed = false;
            Character character = causer as Character;
            if (character != null && character.type.genus == CharacterType.Genus.Humanoid && character.bodyVerbs.verb is DigTerrainVerb)
            {
                factor = character.DistributedYieldRoll("Mining");
                fed = true;
            }

            // Only substances whose digItemTypeName resolves to a StackedItemType drop anything.
            StackedItemType stackedItemType = Manager<ItemManager>.Instance.GetItemType(substance.digItemTypeName) as StackedItemType;
            if (stackedItemType != null)
            {
                // Items = round((ceil(old / (2 * healthPerDigItem)) - ceil(new / (2 *
                // healthPerDigItem))) * 2 * factor). Example: 10 health per item and health
                // falling from 100 to 80 give (5 - 4) * 2 * 0.25 = 0.5, which RoundToInt rounds to
                // the even 0; with factor 1 the same dig gives 2.
                int digItems = Mathf.RoundToInt(((OctoberMath.CeilToInt(totalHealth / (substance.healthPerDigItem * 2)) - Mathf.Max(OctoberMath.CeilToInt(newTotalHealth / (substance.healthPerDigItem * 2)), 0))) * 2 * factor);
                if (digItems > 0)
                {
                    if (fed)
                    {
                        Manager<ItemManager>.Instance.DropStack(pos, stackedItemType, digItems, 1f, Ignored.No, Log.Added, "mined");
                    }
                    else
                    {
                        Manager<ItemManager>.Instance.DropStack(pos, stackedItemType, digItems, 1f, Ignored.AwayFromHome, Log.None, null);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Searches outward from pos, clamped into bounds, over 6-connected tiles for one with
    /// tileWalkable 1 and writes it to spot. Each step expands a random open tile, so the result is
    /// a nearby walkable tile but not necessarily the nearest. Returns false when the search runs
    /// out of tiles.
    /// </summary>
    public bool ClosestWalkable(TilePos pos, ref TilePos spot)
    {
        open.Clear();
        // New stamp; tiles stamped by earlier searches now count as unvisited.
        query++;
        open.Add(pos.Clamped());
        while (open.Count > 0)
        {
            // Expanding a random entry rather than the oldest makes the search spread irregularly
            // instead of in rings.
            int r = Random.Range(0, open.Count);
            TilePos potPos = open[r];
            open.RemoveAt(r);
            TileIndex index = potPos;
            if (tileWalkable[index] == 1)
            {
                spot = potPos;
                return true;
            }

            // Local function capturing potPos. It queues an in-bounds, unvisited neighbour and
            // stamps it at once, so the neighbour is never queued twice.
            void ProcessChild(TilePos delta)
            {
                TilePos tilePos = potPos + delta;

                if (!tilePos.IsInBounds())
                {
                    return;
                }

                if (tileQuery[tilePos.x + Radius, tilePos.z + Radius, tilePos.y + HalfHeight] == query)
                {
                    return;
                }

                tileQuery[tilePos.x + Radius, tilePos.z + Radius, tilePos.y + HalfHeight] = query;
                open.Add(tilePos);
            }

            ProcessChild(new TilePos(1, 0, 0));
            ProcessChild(new TilePos(-1, 0, 0));
            ProcessChild(new TilePos(0, 0, 1));
            ProcessChild(new TilePos(0, 0, -1));
            ProcessChild(new TilePos(0, 1, 0));
            ProcessChild(new TilePos(0, -1, 0));
        }

        return false;
    }
    /// <summary>
    /// Same random expansion as ClosestWalkable, but it calls visitor on walkable tiles that pass
    /// filter, and returns true after count such visits or false when the search runs out. pos
    /// itself is not clamped.
    /// </summary>
    public bool VisitCloseWalkables(TilePos pos, System.Action<TilePos> visitor, int count = 5, System.Func<TilePos, bool> filter = null)
    {
        open.Clear();
        query++;
        open.Add(pos);
        while (open.Count > 0)
        {
            int r = Random.Range(0, open.Count);
            TilePos potPos = open[r];
            open.RemoveAt(r);
            TileIndex index = potPos;
            if (tileWalkable[index] == 1)
            {
                if (filter == null || filter(potPos))
                {
                    visitor(potPos);
                    // Pre-decrement: with the default count of 5, the fifth accepted tile returns
                    // true.
                    if (--count == 0)
                    {
                        return true;
                    }
                }
            }
            void ProcessChild(TilePos delta)
            {
                TilePos tilePos = potPos + delta;

                // These bounds reject the outermost layer on every side, unlike the IsInBounds
                // test in ClosestWalkable.
                if (tilePos.x <= -Radius)
                    return;
                if (tilePos.x >= Radius)
                    return;
                if (tilePos.z <= -Radius)
                    return;
                if (tilePos.z >= Radius)
                    return;
                if (tilePos.y <= -HalfHeight)
                    return;
                if (tilePos.y >= HalfHeight)
                    return;

                if (tileQuery[tilePos.x + Radius, tilePos.z + Radius, tilePos.y + HalfHeight] == query)
                {
                    return;
                }

                tileQuery[tilePos.x + Radius, tilePos.z + Radius, tilePos.y + HalfHeight] = query;
                open.Add(tilePos);
            }

            ProcessChild(new TilePos(1, 0, 0));
            ProcessChild(new TilePos(-1, 0, 0));
            ProcessChild(new TilePos(0, 0, 1));
            ProcessChild(new TilePos(0, 0, -1));
            ProcessChild(new TilePos(0, 1, 0));
            ProcessChild(new TilePos(0, -1, 0));
        }

        return false;
    }
    /// <summary>
    /// World y of the column's top non-empty tile, or -HalfHeight - 1 for an empty column; x and z
    /// are world coordinates.
    /// </summary>
    public int GetHeight(int x, int z)
    {
        return highest[x + Radius, z + Radius];
    }
    /// <summary>
    /// Used when meshing to decide exposure: faces next to a Hollow neighbour are still drawn.
    /// </summary>
    public bool IsEmptyOrHollow(TilePos tile)
    {
        TileIndex index = tile;
        if (tileType[index] == (byte)TerrainTileType.Empty) return true;
        if (tileType[index] == (byte)TerrainTileType.Hollow) return true;
        return false;
    }
    /// <summary>
    /// True for the two shapes with a level top.
    /// </summary>
    public bool GroundFlat(TilePos pos)
    {
        TileIndex index = pos;
        if (tileType[index] == (byte)TerrainTileType.Full) return true;
        if (tileType[index] == (byte)TerrainTileType.Hollow) return true;
        return false;
    }
    /// <summary>
    /// False for tiles with no substance.
    /// </summary>
    public bool MineralPresent(TilePos pos)
    {
        TileIndex index = pos;
        byte substance = tileSubstance[index];
        if (substance == 0xFF) return false;
        return substances[substance].mineral;
    }
    /// <summary>
    /// Turns grass back into dirt on surface tiles whose columns lie within radius of pos in the
    /// x-z plane; pos.y is zeroed so only horizontal distance counts. The scan box is one tile
    /// wider than the radius on each side, and the distance test trims it to a circle.
    /// </summary>
    public void ClearGrass(TilePos pos, float radius)
    {
        pos.y = 0;

        int minx = OctoberMath.FloorToInt(pos.x - radius);
        int maxx = OctoberMath.FloorToInt(pos.x + radius);
        int minz = OctoberMath.FloorToInt(pos.z - radius);
        int maxz = OctoberMath.FloorToInt(pos.z + radius);

        for (int ix = minx - 1; ix <= maxx + 1; ix++)
        {
            for (int iz = minz - 1; iz <= maxz + 1; iz++)
            {
                TilePos current = new TilePos(ix, 0, iz);

                if (!current.IsInBounds()) continue;

                TilePos around = current - pos;

                // highest gives world y, so current now addresses the column's surface tile.
                current.y = highest[ix + Radius, iz + Radius];
                TileIndex index = current;
                if (around.magnitude < radius && tileSubstance[index] == grass)
                {
                    SetSubstance(index, dirt);
                }
            }
        }
    }

    /// <summary>
    /// Non-Full tiles always count as visible. A Full tile is visible when the tile above it or any
    /// horizontal neighbour is Empty or Hollow, probed through ClampedAdd.
    /// </summary>
    public bool TileVisible(TilePos pos)
    {
        TerrainTileType type = TileType(pos);

        if (type == TerrainTileType.Full)
        {
            if (IsEmptyOrHollow(pos.ClampedAdd(TilePos.StepYPos))) return true;
            if (IsEmptyOrHollow(pos.ClampedAdd(TilePos.StepXPos))) return true;
            if (IsEmptyOrHollow(pos.ClampedAdd(TilePos.StepXNeg))) return true;
            if (IsEmptyOrHollow(pos.ClampedAdd(TilePos.StepZPos))) return true;
            if (IsEmptyOrHollow(pos.ClampedAdd(TilePos.StepZNeg))) return true;

            return false;
        }

        return true;
    }
    /// <summary>
    /// Null outside the map or for a tile without substance.
    /// </summary>
    public TerrainSubstance TileSubstance(TilePos pos)
    {
        if (!pos.IsInBounds()) return null;
        TileIndex index = pos;
        byte substance = tileSubstance[index];
        if (substance == 0xFF) return null;
        return substances[substance];
    }
    /// <summary>
    /// Water counts fully and rain at half weight, capped at 1. Example: water 128 and rain 255
    /// give 0.502 + 0.5, which caps to 1.
    /// </summary>
    public float TileWetness(TilePos pos)
    {
        if (!pos.IsInBounds()) return 0;
        TileIndex index = pos;
        return Mathf.Min(tileWater[index] / (float)255 + tileRain[index] / (float)255 * 0.5f, 1f);
    }
    public TerrainTileType TileType(TilePos pos)
    {
        if (!pos.IsInBounds()) return TerrainTileType.Empty;
        TileIndex index = pos;
        return (TerrainTileType)tileType[index];
    }
    /// <summary>
    /// Real health = byte / 255 * substance.health, the same scale Dig uses; 0 outside the map or
    /// for a tile without substance.
    /// </summary>
    public float TileHealth(TilePos pos)
    {
        if (!pos.IsInBounds()) return 0;
        TileIndex index = pos;
        byte substanceIndex = tileSubstance[index];
        if (substanceIndex == 0xFF) return 0;
        TerrainSubstance substance = substances[substanceIndex];
        return tileHealth[index] / (float)255 * substance.health;
    }
    /// <summary>
    /// The substance's digDifficulty, or 0 outside the map or for a tile without substance.
    /// </summary>
    public float TileDigDifficulty(TilePos pos)
    {
        if (!pos.IsInBounds()) return 0;
        TileIndex index = pos;
        byte substanceIndex = tileSubstance[index];
        if (substanceIndex == 0xFF) return 0;
        TerrainSubstance substance = substances[substanceIndex];
        return substance.digDifficulty;
    }
    /// <summary>
    /// Burn as a fraction from 0 to 1.
    /// </summary>
    public float TileBurned(TilePos pos)
    {
        if (!pos.IsInBounds()) return 0;
        TileIndex index = pos;
        return tileBurned[index] / (float)255;
    }
    /// <summary>
    /// True only for Full and Hollow; slopes and out-of-map positions return false.
    /// </summary>
    public bool GroundPresent(TilePos pos)
    {
        if (!pos.IsInBounds())
        {
            return false;
        }
        TileIndex index = pos;
        TerrainTileType type = (TerrainTileType)tileType[index];
        switch (type)
        {
            case TerrainTileType.Full:
            case TerrainTileType.Hollow:
                return true;
            default:
                return false;
        }
    }
    /// <summary>
    /// Per-frame upkeep while playing. It samples 256 random columns for drying, burn decay, health
    /// regrowth and grass, then flushes the dirty state in order (offsets, parameter texels, cap,
    /// skirt, slices) and blends the substance colours.
    /// </summary>
    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Playing)
            return;

        // Only the first ceil(dt * 30) samples also run UpdateGrass, on the layer chosen for
        // regrowth; at 60 frames per second that is 1 sample.
        int grassCount = OctoberMath.CeilToInt(dt * 30);
        // Mathf.Pow(Mathf.Ceil(16), 2) is 256 samples per tick.
        for (int i = 0; i < Mathf.Pow(Mathf.Ceil(16f), 2f); i++)
        {
            // Integer Random.Range excludes its upper bound, so world columns -128 to 127 are
            // drawn.
            int ox = Random.Range(-Radius, Radius);
            int oz = Random.Range(-Radius, Radius);
            int oy = highest[ox + Radius, oz + Radius];
            TileIndex index = new TileIndex(ox + Radius, oy + HalfHeight, oz + Radius);
            // Drying and burn decay only happen while precipitation is below the WeatherManager
            // threshold.
            if (Manager<WeatherManager>.Instance.precipitation < Manager<WeatherManager>.Instance.precipitationThreshold)
            {
                if (tileRain[index] > 0)
                {
                    // Rain dries by round(4080 * dt) per visit, 68 at dt 1/60. The branch keeps
                    // the byte from wrapping below zero.
                    byte change = (byte)Mathf.RoundToInt(4080 * dt);
                    if (tileRain[index] < change)
                    {
                        tileRain[index] = 0;
                    }
                    else
                    {
                        tileRain[index] -= change;
                    }
                    DirtyParameters(index);
                }

                if (tileBurned[index] > 0)
                {
                    // Burn decays by 16 * dt, and the fractional part becomes a 1 at random so the
                    // average matches. At dt 1/60 that is 0.267, giving a decrease of 1 with 26.7%
                    // chance.
                    float burnDecay = 16f * dt;
                    int burnChange = Mathf.FloorToInt(burnDecay) + (Random.value < burnDecay - Mathf.FloorToInt(burnDecay) ? 1 : 0);
                    tileBurned[index] = (byte)Mathf.Clamp(tileBurned[index] - burnChange, 0, 255);
                    DirtyParameters(index);
                }
            }

            // Regrowth targets a random layer between the bottom and the column's surface.
            oy = Random.Range(-HalfHeight, oy + 1);
            index = new TileIndex(ox + Radius, oy + HalfHeight, oz + Radius);
            // The regrowth cap matches the starting health SetTileType gives each shape. Empty has
            // cap 0, so empty tiles never reach the substance lookup with their 0xFF index.
            float fillMax = 127f;
            switch ((TerrainTileType)tileType[index])
            {
                case TerrainTileType.Hollow: fillMax = 63; break;
                case TerrainTileType.Full: fillMax = 255; break;
                case TerrainTileType.Empty: fillMax = 0; break;
            }
            if (tileHealth[index] < fillMax)
            {
                TerrainSubstance substance = substances[tileSubstance[index]];
                // Step = dilation * 255 / substance.health, truncated to a byte. Dilation 1 and
                // health 100 give 2, while any health above 255 gives 0 and no regrowth.
                byte change = (byte)(Manager<TimeManager>.Instance.dilation * (255f / substance.health));
                if (change > 0)
                {
                    tileHealth[index] = (byte)Mathf.Min(fillMax, tileHealth[index] + change);
                    DirtyParameters(index);
                }
            }

            // Post-decrement, so exactly grassCount samples run grass updates.
            if (grassCount-- > 0)
            {
                UpdateGrass(index);
            }
        }
        // Uploads pending offset pixels before slices are rebuilt; parameters is uploaded last,
        // once for the whole frame.
        if (offsetsDirty)
        {
            offsets.Apply();
            offsetsDirty = false;
        }

        // Each queued tile is recomputed once, however many edits hit it this frame.
        foreach (TileIndex index in dirtyParameters)
        {
            UpdateParameters(index.ix, index.iy, index.iz);
        }
        dirtyParameters.Clear();

        if (capDirty)
        {
            RefreshCap();
        }
        if (skirtDirty)
        {
            RefreshSkirt();
        }

        foreach (int dirtySlice in dirtySlices)
        {
            RefreshSlice(dirtySlice);
        }
        dirtySlices.Clear();

        // Colour blend: t follows TimeManager's cycleYear - 1 + yearLerp and replaces the t that
        // NewSeason set. The blended colour is written to row 0 and uploaded every tick.
        foreach (var kv in substanceDatas)
        {
            kv.Value.t = (Manager<TimeManager>.Instance.cycleYear - 1 + Manager<TimeManager>.Instance.yearLerp);
            kv.Value.color = Color.Lerp(kv.Value.colorFrom, kv.Value.colorTo, kv.Value.t);
            kv.Value.hueRange = Mathf.Lerp(kv.Value.hueRangeFrom, kv.Value.hueRangeTo, kv.Value.t);

            substanceData.SetPixel(kv.Key.index, 0, kv.Value.color.WithAlpha((kv.Value.hueRange + 1f) / 2f));
        }
        substanceData.Apply();
        if (colorsDirty)
        {
            parameters.Apply();
            colorsDirty = false;
        }
    }

    /// <summary>
    /// The corner helpers return a top corner of the tile at pos: the lattice point one layer up
    /// (pos.y - -1 raises y by one) on the named x and z side, plus that point's jitter unless
    /// ignoreOffset is set or the point is flattened. Passing the tile below yields the low corners
    /// that slopes use.
    /// </summary>
    public Vector3 NegXNegZCorner(TilePos pos, bool ignoreOffset = false)
    {
        pos.y -= -1;
        TileIndex index = pos;
        Vector3 offset = ignoreOffset || tileOffsetMuted[index] > 0 ? Vector3.zero : tileCornerOffset[index];
        return new Vector3(pos.x, pos.y, pos.z) + offset;
    }
    public Vector3 NegXPosZCorner(TilePos pos, bool ignoreOffset = false)
    {
        pos.y -= -1;
        pos.z += 1;
        TileIndex index = pos;
        Vector3 offset = ignoreOffset || tileOffsetMuted[index] > 0 ? Vector3.zero : tileCornerOffset[index];
        return new Vector3(pos.x, pos.y, pos.z) + offset;
    }
    public Vector3 PosXNegZCorner(TilePos pos, bool ignoreOffset = false)
    {
        pos.x += 1;
        pos.y += 1;
        TileIndex index = pos;
        Vector3 offset = ignoreOffset || tileOffsetMuted[index] > 0 ? Vector3.zero : tileCornerOffset[index];
        return new Vector3(pos.x, pos.y, pos.z) + offset;
    }
    public Vector3 PosXPosZCorner(TilePos pos, bool ignoreOffset = false)
    {
        pos.x += 1;
        pos.y += 1;
        pos.z += 1;
        TileIndex index = pos;
        Vector3 offset = ignoreOffset || tileOffsetMuted[index] > 0 ? Vector3.zero : tileCornerOffset[index];
        return new Vector3(pos.x, pos.y, pos.z) + offset;
    }
    /// <summary>
    /// Decides whether the neighbour of index in direction step continues the same surface for
    /// overlay blending. On top faces it follows slopes up or down one layer, and reports the shift
    /// in rampFaceDelta so that PickMask can follow the same path to diagonals. A neighbour matches
    /// if it has this substance, or if it is Empty and the substance does not set
    /// transitionToEmpty.
    /// </summary>
    private bool SameSubstance(TileIndex index, TerrainSubstance substance, TileIndex face, TileIndex step, out int rampFaceDelta)
    {
        TileIndex stepIndex = index.ClampedAdd(step);

        rampFaceDelta = 0;
        TileIndex rampSkip = new TileIndex(0, 0, 0);

        TerrainTileType type = (TerrainTileType)tileType[index];
        if (face == TileIndex.StepYPos)
        {
            switch (type)
            {
                // This tile's own slope: stepping toward its low side compares against the layer
                // below (rampFaceDelta -1). Each ridge has two low sides; nooks get no shift here.
                case TerrainTileType.RampN:
                    if (step.iz < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampE:
                    if (step.ix < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampS:
                    if (step.iz > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampW:
                    if (step.ix > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeSW:
                    if (step.iz > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeNW:
                    if (step.iz < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeSE:
                    if (step.iz > 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeNE:
                    if (step.iz < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix < 0)
                    {
                        rampFaceDelta--;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
            }

            // One layer above the neighbour: a slope whose low edge faces this tile shifts the
            // comparison up by one, and a Full tile there covers the neighbour.
            TileIndex altStepIndex = stepIndex.ClampedAdd(TileIndex.StepYPos);
            type = (TerrainTileType)tileType[altStepIndex];
            switch (type)
            {
                case TerrainTileType.RampN:
                    if (step.iz > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampE:
                    if (step.ix > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampS:
                    if (step.iz < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RampW:
                    if (step.ix < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeSW:
                    if (step.iz < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeNW:
                    if (step.iz > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeSE:
                    if (step.iz < 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                case TerrainTileType.RidgeNE:
                    if (step.iz > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    else if (step.ix > 0)
                    {
                        rampFaceDelta++;
                        stepIndex = stepIndex.ClampedAdd(rampFaceDelta * face);
                    }
                    break;
                // A Full tile covering the neighbour must also carry this substance, unless the
                // substance is topOnly.
                case TerrainTileType.Full:
                    if (!substance.topOnly)
                    {
                        rampSkip = face;
                    }
                    break;
            }
        }
        else
        {
            // Side faces only (face.iy 0): a non-empty tile beyond the neighbour in the face
            // direction must match as well. Bottom faces skip this test.
            if (face.iy > -1)
            {
                TileIndex above = stepIndex.ClampedAdd(face);
                if (tileType[above] != (byte)TerrainTileType.Empty)
                {
                    rampSkip = face;
                }
            }
        }

        // The neighbour itself: Empty is accepted unless transitionToEmpty is set, otherwise the
        // substance must match.
        if (tileType[stepIndex] == (byte)TerrainTileType.Empty)
        {
            if (substance.transitionToEmpty)
            {
                return false;
            }
        }
        else if (tileSubstance[stepIndex] != substance.index)
        {
            return false;
        }
        // The covering tile found above obeys the same rule.
        if (rampSkip.magnitude > 0f)
        {
            TileIndex extraStepIndex = stepIndex.ClampedAdd(rampSkip);
            if (tileType[extraStepIndex] == (byte)TerrainTileType.Empty)
            {
                if (substance.transitionToEmpty)
                {
                    return false;
                }
            }
            else if (tileSubstance[extraStepIndex] != substance.index)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Changes a tile's substance, clears its burn and refreshes its slice and parameter texel; the
    /// tile's shape and health are left as they are.
    /// </summary>
    public void SetSubstance(TilePos pos, TerrainSubstance substance)
    {
        SetSubstance(pos, substance.index);
    }
    /// <summary>
    /// Private overload used by grass growth and ClearGrass with raw substance indices.
    /// </summary>
    private void SetSubstance(TileIndex index, byte substance)
    {
        tileBurned[index] = 0;
        tileSubstance[index] = substance;
        DirtySlices(index);
        DirtyParameters(index);
    }

    /// <summary>
    /// Grows or removes grass on one dry dirt or grass tile. Grass is suppressed by a blockGrass
    /// prop on the tile above or by foliage whose noGrassRadius * maturity reaches that tile;
    /// otherwise it follows the same noise thresholds as GenerateMap. Dirt turns to grass with a
    /// 10% chance per visit, while grass reverts to dirt at once.
    /// </summary>
    void UpdateGrass(TileIndex index)
    {
        if (tileWater[index] == 0)
        {
            if (tileSubstance[index] == dirt || tileSubstance[index] == grass)
            {
                // Same period-10 noise and seed as the grass pass in GenerateMap.
                float grassValue = (index.ix * (1f / 10)) + grassSeed;
                float sgy = (index.iz * (1f / 10)) + grassSeed;
                float grassPerlin = Mathf.PerlinNoise(grassValue, sgy);
                TileIndex above = index.ClampedAdd(TileIndex.StepYPos);
                bool hasGrass = true;
                // A tile burned to 0xFF keeps its current substance.
                if (tileBurned[index] == 0xFF)
                {
                    return;
                }
                // A prop on the tile above whose type sets blockGrass keeps the tile bare.
                PropActor aboveProp = Manager<PathingManager>.Instance.GetProp(null, above, BlockingQuery.Movement, true, true, true) as PropActor;
                if (aboveProp != null && aboveProp.type.blockGrass)
                {
                    hasGrass = false;
                }
                // The predicate matches foliage whose no-grass circle, noGrassRadius scaled by
                // maturity, contains the tile above.
                if (hasGrass && Manager<FoliageManager>.Instance.ClosestFoliageByPred((TilePos)above, (Foliage foliage) =>
                {
                    // skip grass due to neighbors
                    float sunlight = foliage.type.noGrassRadius * foliage.maturity;
                    if (sunlight > 0f)
                    {
                        if ((foliage.pos - (Vector3)(TilePos)above).magnitude < sunlight)
                        {
                            return true;
                        }
                    }

                    return false;
                }, 3f) != null)
                {
                    hasGrass = false;
                }
                if (hasGrass)
                {
                    if (tileType[index] == (byte)TerrainTileType.Full)
                    {
                        hasGrass = grassPerlin > 0.25f;
                    }
                    else if (tileType[index] == (byte)TerrainTileType.Hollow)
                    {
                        hasGrass = grassPerlin > 0.25f;
                    }
                    else
                    {
                        hasGrass = grassPerlin > 0.5f;
                    }
                }

                // Growth is gradual, while loss is immediate.
                if (hasGrass)
                {
                    if (tileSubstance[index] == dirt && Random.value < 0.1f)
                    {
                        SetSubstance(index, grass);
                    }
                }
                else
                {
                    if (tileSubstance[index] == grass)
                    {
                        SetSubstance(index, dirt);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the 8-bit neighbour mask for one face and converts it through overlayTextures.
    /// Orthogonal bits: 1 (-zStep), 4 (+xStep), 16 (+zStep), 64 (-xStep). Corner bits 2, 8, 32 and
    /// 128 are set only when both adjacent orthogonal neighbours match and the diagonal matches
    /// when reached through each of them. Example: only -z, +x and the diagonal between them match,
    /// giving 1 | 4 | 2 = 7 and entry 44.
    /// </summary>
    private int PickMask(TileIndex index, TileIndex face, TileIndex xStep, TileIndex zStep)
    {
        int mask = 48;//Mask store in side bits as such: pln ppx ppz ppzn pp ppnxn ppnx ppnzn ppnxn
        byte substanceIndex = tileSubstance[index];
        // Dirt always returns 13 without any neighbour test. When no Dirt substance exists, dirt
        // is 0xFF, so tiles without substance take this branch too.
        if (substanceIndex == dirt)
        {
            return 13;
        }
        else if (substanceIndex != 0xFF)
        {
            TerrainSubstance substance = substances[substanceIndex];
            if (substance.topOnly && face.iy < 1)
            {
                return 48;
            }
            // Top-only substances on non-top faces and tiles without substance have already
            // returned 48 by this point.
            mask = 0;
            if (SameSubstance(index, substance, face, -zStep, out int zndelta))
            {
                mask |= 1;
            }
            if (SameSubstance(index, substance, face, xStep, out int xdelta))
            {
                mask |= 4;
            }
            if (SameSubstance(index, substance, face, zStep, out int zdelta))
            {
                mask |= 16;
            }
            if (SameSubstance(index, substance, face, -xStep, out int xndelta))
            {
                mask |= 64;
            }

            // Corner between -zStep and +xStep: step to each orthogonal neighbour, shifted by its
            // rampFaceDelta, and test the other direction from there.
            if ((mask & 0b00000101) == 0b00000101)
            {
                if (SameSubstance(index.ClampedAdd(-zStep).ClampedAdd(zndelta * face), substance, face, xStep, out int d2xdelta))
                {
                    if (SameSubstance(index.ClampedAdd(xStep).ClampedAdd(xdelta * face), substance, face, -zStep, out int d2zndelta))
                    {
                        mask |= 2;
                    }
                }
            }
            if ((mask & 0b00010100) == 0b00010100)
            {
                if (SameSubstance(index.ClampedAdd(zStep).ClampedAdd(zdelta * face), substance, face, xStep, out int d2xdelta))
                {
                    if (SameSubstance(index.ClampedAdd(xStep).ClampedAdd(xdelta * face), substance, face, zStep, out int d2zndelta))
                    {
                        mask |= 8;
                    }
                }
            }
            if ((mask & 0b01010000) == 0b01010000)
            {
                if (SameSubstance(index.ClampedAdd(zStep).ClampedAdd(zdelta * face), substance, face, -xStep, out int d2xdelta))
                {
                    if (SameSubstance(index.ClampedAdd(-xStep).ClampedAdd(xndelta * face), substance, face, zStep, out int d2zndelta))
                    {
                        mask |= 32;
                    }
                }
            }
            if ((mask & 0b01000001) == 0b01000001)
            {
                if (SameSubstance(index.ClampedAdd(-zStep).ClampedAdd(zndelta * face), substance, face, -xStep, out int d2xdelta))
                {
                    if (SameSubstance(index.ClampedAdd(-xStep).ClampedAdd(xndelta * face), substance, face, -zStep, out int d2zndelta))
                    {
                        mask |= 128;
                    }
                }
            }

            // Only the converted atlas cell leaves this method.
            mask = overlayTextures[mask];
        }
        return mask;
    }
    /// <summary>
    /// Recomputes one texel of the parameters texture. Water, rain and burn come from altIndex,
    /// which is the slope above when there is one and one layer down for an empty tile. Health is
    /// the byte value divided by the shape's maximum: Full 255, Hollow 63, anything else 127.
    /// </summary>
    private void UpdateParameters(int xIndex, int yIndex, int zIndex, bool includeNeighbors = false)
    {
        TileIndex index = new TileIndex(xIndex, yIndex, zIndex);

        byte substanceIndex = tileSubstance[index];
        TerrainSubstance substance = substanceIndex == 0xFF ? null : substances[tileSubstance[index]];

        TileIndex altIndex = index;
        // A slope resting on this tile supplies the water, rain and burn values.
        if (yIndex < Height - 1)
        {
            TileIndex above = index + TileIndex.StepYPos;
            switch ((TerrainTileType)tileType[above])
            {
                case TerrainTileType.RampN:
                case TerrainTileType.RampE:
                case TerrainTileType.RampS:
                case TerrainTileType.RampW:
                case TerrainTileType.NookNW:
                case TerrainTileType.NookNE:
                case TerrainTileType.NookSW:
                case TerrainTileType.NookSE:
                case TerrainTileType.RidgeNW:
                case TerrainTileType.RidgeNE:
                case TerrainTileType.RidgeSW:
                case TerrainTileType.RidgeSE:
                    altIndex = above;
                    break;
            }
        }
        // An empty tile takes them from one layer lower, which is the tile below or, when a slope
        // sits above, this tile itself.
        if (yIndex > 0 && tileType[index] == (byte)TerrainTileType.Empty)
        {
            altIndex += TileIndex.StepYNeg;
        }

        // Empty falls into the default 127, and its health byte of 0 gives 0.
        float fillMax = 127f;
        switch ((TerrainTileType)tileType[index])
        {
            case TerrainTileType.Full: fillMax = 255; break;
            case TerrainTileType.Hollow: fillMax = 63; break;
        }

        float health = tileHealth[index] / fillMax;
        byte tileS = tileSubstance[index];
        float hump = (tileWater[altIndex] / 255f) * 1f;
        float humpR = (tileRain[altIndex] / 255f) * 0.5f;
        float burned = tileBurned[altIndex] / 255f;

        // Channels: R is the health fraction (1 when there is no substance), G is 1 - min(water +
        // rain / 2, 0.5), B is (substance + 0.5) / 16, and A is burn. Example: water 255 gives G
        // 0.5, rain 128 alone gives G about 0.75, and substance 3 gives B 0.21875.
        Color color = new Color(substance != null ? health : 1, 1f - Mathf.Min(hump + humpR, 0.5f), (tileS + 0.5f) / 16f, burned);
        // Written at (x, z, y) to match the texture's layout; colorsDirty makes Tick upload it.
        parameters.SetPixel(xIndex, zIndex, yIndex, color);
        colorsDirty = true;
    }
    /// <summary>
    /// Adds rain where a drop lands. Positions on or outside the outermost ring of tiles are
    /// ignored, and a hit in empty space wets the tile below instead. Each hit adds round(64 *
    /// strength * dilation), capped at 255.
    /// </summary>
    public void RainHit(Vector3 pos, float strength = 1.0f)
    {
        TilePos tile = pos;

        if (tile.x <= -Radius)
            return;
        if (tile.x >= Radius)
            return;
        if (tile.z <= -Radius)
            return;
        if (tile.z >= Radius)
            return;
        if (tile.y <= -HalfHeight)
            return;
        if (tile.y >= HalfHeight)
            return;

        TileIndex index = tile;

        // Rain landing in an empty tile wets the ground beneath it.
        if (tileType[index] == (byte)TerrainTileType.Empty)
        {
            index.iy--;
        }
        // Example: strength 1 and dilation 1 add 64, so four hits saturate a dry tile.
        tileRain[index] = (byte)Mathf.Min(tileRain[index] + Mathf.RoundToInt(64 * strength * Manager<TimeManager>.Instance.dilation), 255);
        DirtyParameters(index);
    }

    /// <summary>
    /// Rebuilds slice number slice from scratch. For each tile in its 8 by 8 columns and layers -15
    /// to 15 it emits the exposed top face, a bottom face over empty space, and side faces toward
    /// Empty or Hollow neighbours; Hollow tiles get a recessed floor. UV and UV2 carry tile
    /// coordinates, UV3 carries the overlay atlas cell from PickMask, and normals are recalculated
    /// from the triangles.
    /// </summary>
    public void RefreshSlice(int slice)
    {
        // Maps atlas cell mask and in-cell coordinates (w, ps, each 0 to 1) to UVs in the 8 by 8
        // overlay atlas, with rows counted from the top. Example: mask 44 is column 4, row 5, so
        // (0, 0) maps to (0.5, 0.375).
        Vector2 PackMaskCoords(int mask, float w, float ps)
        {
            return new Vector2()
            {
                x = (Mathf.Floor(mask % 8) + w) * 0.125f,
                y = 1f - ((Mathf.Floor(mask / 8) + ps) * 0.125f),
            };
        }

        // Projection of mid onto the segment from→to as a fraction of its length: 0 at from, 1 at
        // to. Example: from (0,0,0), to (0,0,2) and mid (0,0,0.5) give 0.25.
        float MidToInterp(Vector3 from, Vector3 to, Vector3 mid)
        {
            Vector3 ray = to - from;
            float magn = ray.magnitude;
            Vector3 dir = ray / magn;
            return Vector3.Dot(mid - from, dir) / magn;
        }

        // The shared buffers and the slice's mesh are cleared, so stale geometry from another
        // slice cannot leak in.
        TerrainBehavior sliceBeh = sliceBehs[slice];
        sliceBeh.mesh.Clear();
        Vertices.Clear();
        UV1.Clear();
        UV2.Clear();
        UV3.Clear();
        Triangles.Clear();

        // Slice number to column block: row slice / 32 and column slice % 32, each 8 columns wide,
        // starting at world -127 (index 1). Mathf.Min makes the last block end at world 127.
        int yStart = slice / SlicesPerDim;
        int xStart = ((slice - yStart * SlicesPerDim) * 8) - Radius + 1;
        int xEnd = Mathf.Min(xStart + 8, Radius);
        int yStart1 = yStart * 8 - Radius + 1;
        int yEnd = Mathf.Min(yStart1 + 8, Radius);
        for (int ix = xStart; ix < xEnd; ix++)
        {
            for (int iz = yStart1; iz < yEnd; iz++)
            {
                // Layers from world -15 to 15; the top and bottom layers of the array are never
                // meshed here.
                for (int iy = 1 - HalfHeight; iy < HalfHeight; iy++)
                {
                    #region Draw Vertices

                    TilePos pos = new TilePos(ix, iy, iz);
                    
                    // A point at a fixed height on a wall, found by lerping from `from` toward
                    // top. When from is at bot's height, the result sits at pos.y + 0.975 - 0.1 *
                    // (height - 0.8) / 0.4; with flat corners (height 1) that is 92.5% of the way
                    // up, 0.075 below the top.
                    Vector3 LerpSkirt(Vector3 top, Vector3 bot, Vector3 from)
                    {
                        float height = top.y - bot.y;
                        float dist = pos.y + 0.975f - (0.1f * ((height - 0.8f) / 0.4f));
                        return Vector3.Lerp(from, top, (dist - bot.y) / height);
                    }

                    TileIndex index = pos;
                    // Empty tiles emit nothing; their neighbours draw the faces that border them.
                    if (tileType[index] != (byte)TerrainTileType.Empty)
                    {
                        TilePos below = pos;
                        below.y -= 1;
                        TileIndex belowInd = index;
                        belowInd.iy -= 1;
                        TileIndex above = index;
                        above.iy++;

                        #region Top
                        // A top face appears when the tile is on the highest meshed layer or the
                        // tile above is Empty or Hollow.
                        if (iy == HalfHeight - 1 || IsEmptyOrHollow(above))
                        {
                            int faceIndex = -1;
                            int minusY = iy;

                            // Corners are chosen per shape: a slope takes the corners on its low
                            // side from the tile below, so RampN has its -z edge one layer lower
                            // and its +z edge at full height. minusY drops by one for every sloped
                            // shape.
                            switch ((TerrainTileType)tileType[index])
                            {
                                case TerrainTileType.RampN:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                    }
                                    break;
                                case TerrainTileType.RampS:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                    }
                                    break;
                                case TerrainTileType.RampE:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                    }
                                    break;
                                case TerrainTileType.RampW:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                    }
                                    break;
                                // Nooks have three high corners and one low one, and faceIndex is
                                // fixed to the low corner so the split runs through it.
                                case TerrainTileType.NookSW:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                        faceIndex = 3;
                                    }
                                    break;
                                case TerrainTileType.NookSE:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                        faceIndex = 2;
                                    }
                                    break;
                                case TerrainTileType.NookNW:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                        faceIndex = 1;
                                    }
                                    break;
                                case TerrainTileType.NookNE:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                        faceIndex = 0;
                                    }
                                    break;
                                // Ridges have one high corner, and faceIndex is fixed to it so the
                                // split runs through the peak.
                                case TerrainTileType.RidgeNE:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(pos);
                                        minusY--;
                                        faceIndex = 3;
                                    }
                                    break;
                                case TerrainTileType.RidgeNW:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                        faceIndex = 2;
                                    }
                                    break;
                                case TerrainTileType.RidgeSE:
                                    {
                                        points[0] = NegXNegZCorner(below);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                        faceIndex = 1;
                                    }
                                    break;
                                case TerrainTileType.RidgeSW:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(below);
                                        points[2] = NegXPosZCorner(below);
                                        points[3] = PosXPosZCorner(below);
                                        minusY--;
                                        faceIndex = 0;
                                    }
                                    break;
                                default:
                                    {
                                        points[0] = NegXNegZCorner(pos);
                                        points[1] = PosXNegZCorner(pos);
                                        points[2] = NegXPosZCorner(pos);
                                        points[3] = PosXPosZCorner(pos);
                                    }
                                    break;
                            }
                            // Flat tiles and ramps split on the diagonal through their lowest
                            // corner, the first found on ties. InterpPosition uses the same rule,
                            // so walking heights match the drawn surface.
                            if (faceIndex == -1)
                            {
                                float min = float.MaxValue;
                                for (int i = 0; i < 4; i++)
                                {
                                    if (points[i].y < min)
                                    {
                                        min = points[i].y;
                                        faceIndex = i;
                                    }
                                }
                            }

                            // Top faces take their mask with +Y as the face and x, z as the
                            // in-face axes.
                            int substanceMask = PickMask(index, TileIndex.StepYPos, TileIndex.StepXPos, TileIndex.StepZPos);

                            // faceIndex 0 or 3 splits along the 0–3 diagonal, and 1 or 2 along the
                            // 1–2 diagonal. UV3 follows the same corners, so the overlay stays
                            // aligned with the geometry.
                            if (faceIndex == 0 || faceIndex == 3)
                            {
                                //Triangle 1
                                Vertices.Add(points[0]);
                                Vertices.Add(points[2]);
                                Vertices.Add(points[3]);
                                //Triangle 2
                                Vertices.Add(points[0]);
                                Vertices.Add(points[3]);
                                Vertices.Add(points[1]);
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                            }
                            else
                            {
                                //Triangle 1
                                Vertices.Add(points[1]);
                                Vertices.Add(points[2]);
                                Vertices.Add(points[3]);
                                //Triangle 2
                                Vertices.Add(points[2]);
                                Vertices.Add(points[1]);
                                Vertices.Add(points[0]);
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                            }

                            // UV1 holds index x and y, and UV2 holds index z and minusY; all six
                            // vertices of a face get the same pair.
                            UV1.Add(new Vector2(index.ix, index.iy));//Terrain Tile
                            UV1.Add(new Vector2(index.ix, index.iy));
                            UV1.Add(new Vector2(index.ix, index.iy));

                            UV1.Add(new Vector2(index.ix, index.iy));//Terrain Tile
                            UV1.Add(new Vector2(index.ix, index.iy));
                            UV1.Add(new Vector2(index.ix, index.iy));

                            UV2.Add(new Vector2(index.iz, minusY));//Terrain Above
                            UV2.Add(new Vector2(index.iz, minusY));
                            UV2.Add(new Vector2(index.iz, minusY));

                            UV2.Add(new Vector2(index.iz, minusY));//Terrain Above
                            UV2.Add(new Vector2(index.iz, minusY));
                            UV2.Add(new Vector2(index.iz, minusY));

                            // Indices point at the six vertices just added. Faces share no
                            // vertices, so RecalculateNormals gives each face flat normals.
                            Triangles.Add(Vertices.Count - 6);
                            Triangles.Add(Vertices.Count - 5);
                            Triangles.Add(Vertices.Count - 4);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                        #endregion

                        #region Bottom
                        // Bottom faces are drawn for non-Hollow tiles above an Empty tile, except
                        // on the lowest meshed layer. Their corners come from the tile below, the
                        // winding is reversed so the face points down, and UV2 uses minusY - 1.
                        if (tileType[index] != (byte)TerrainTileType.Hollow)
                        {
                            if (iy > 1 - HalfHeight && tileType[belowInd] == (byte)TerrainTileType.Empty)
                            {
                                int faceIndex = -1;
                                int minusY = iy;

                                points[0] = NegXNegZCorner(below);
                                points[1] = PosXNegZCorner(below);
                                points[2] = NegXPosZCorner(below);
                                points[3] = PosXPosZCorner(below);

                                if (faceIndex == -1)
                                {
                                    float min = float.MaxValue;
                                    for (int i = 0; i < 4; i++)
                                    {
                                        if (points[i].y < min)
                                        {
                                            min = points[i].y;
                                            faceIndex = i;
                                        }
                                    }
                                }

                                int substanceMask = PickMask(index, TileIndex.StepYNeg, TileIndex.StepXPos, TileIndex.StepZPos);

                                if (faceIndex == 0 || faceIndex == 3)
                                {
                                    Vertices.Add(points[0]);
                                    Vertices.Add(points[3]);
                                    Vertices.Add(points[2]);

                                    Vertices.Add(points[0]);
                                    Vertices.Add(points[1]);
                                    Vertices.Add(points[3]);
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                }
                                else
                                {
                                    Vertices.Add(points[1]);
                                    Vertices.Add(points[3]);
                                    Vertices.Add(points[2]);

                                    Vertices.Add(points[2]);
                                    Vertices.Add(points[0]);
                                    Vertices.Add(points[1]);
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                }

                                UV1.Add(new Vector2(index.ix, index.iy));
                                UV1.Add(new Vector2(index.ix, index.iy));
                                UV1.Add(new Vector2(index.ix, index.iy));

                                UV1.Add(new Vector2(index.ix, index.iy));
                                UV1.Add(new Vector2(index.ix, index.iy));
                                UV1.Add(new Vector2(index.ix, index.iy));

                                UV2.Add(new Vector2(index.iz, minusY - 1));//Terrain Below
                                UV2.Add(new Vector2(index.iz, minusY - 1));
                                UV2.Add(new Vector2(index.iz, minusY - 1));

                                UV2.Add(new Vector2(index.iz, minusY - 1));//Terrain Below
                                UV2.Add(new Vector2(index.iz, minusY - 1));
                                UV2.Add(new Vector2(index.iz, minusY - 1));

                                //Add indicies
                                Triangles.Add(Vertices.Count - 6);
                                Triangles.Add(Vertices.Count - 5);
                                Triangles.Add(Vertices.Count - 4);

                                Triangles.Add(Vertices.Count - 3);
                                Triangles.Add(Vertices.Count - 2);
                                Triangles.Add(Vertices.Count - 1);
                            }
                        }
                        #endregion

                        // Side geometry: Hollow tiles build walls plus a recessed floor, and every
                        // other shape emits a quad or triangle on each side that faces an Empty or
                        // Hollow neighbour.
                        switch ((TerrainTileType)tileType[index])
                        {
                            case TerrainTileType.Hollow:
                                {
                                    //Add sides
                                    Vector3 negXNegZ = NegXNegZCorner(pos);
                                    Vector3 negXPosZ = NegXPosZCorner(pos);
                                    Vector3 posXNegZ = PosXNegZCorner(pos);
                                    Vector3 posXPosZ = PosXPosZCorner(pos);

                                    // The alt corners are the top corners of the tile below, which
                                    // form this tile's base.
                                    Vector3 altNegXNegZ = NegXNegZCorner(pos + TilePos.StepYNeg);
                                    Vector3 altNegXPosZ = NegXPosZCorner(pos + TilePos.StepYNeg);
                                    Vector3 altPosXNegZ = PosXNegZCorner(pos + TilePos.StepYNeg);
                                    Vector3 altPosXPosZ = PosXPosZCorner(pos + TilePos.StepYNeg);

                                    Vector3 ramp1;
                                    Vector3 ramp2;
                                    Vector3 ramp3;
                                    Vector3 ramp4;
                                    float t1 = 0f;
                                    float t2 = 0f;
                                    float t3 = 0f;
                                    float t4 = 0f;
                                    bool ramp1Done = false;
                                    bool ramp2Done = false;
                                    bool ramp3Done = false;
                                    bool ramp4Done = false;
                                    // One mask for all four walls, with +Z as the face and x, y as
                                    // the in-face axes.
                                    int substanceMask = PickMask(index, TileIndex.StepZPos, TileIndex.StepXPos, TileIndex.StepYPos);
                                    TerrainTileType side;
                                    // For each side, a notch point (ramp1 to ramp4) is placed by
                                    // LerpSkirt toward one of the side's top corners, chosen by
                                    // whether the neighbour there is a ramp. t1 to t4 record how
                                    // far along the top edge each notch lies, for UV3, and the
                                    // ramp*Done flags force a wall to be drawn even when that
                                    // neighbour is not Empty.
                                    side = TileType(pos + TilePos.StepXNeg);
                                    switch ((TerrainTileType)tileType[index])
                                    {
                                        default:
                                            if (side == TerrainTileType.RampS || tileType[index] == (byte)TerrainTileType.NookSW || tileType[index] == (byte)TerrainTileType.RidgeSE)
                                            {
                                                ramp1 = LerpSkirt(negXNegZ, altNegXNegZ, altNegXPosZ);
                                                t2 = MidToInterp(negXNegZ, negXPosZ, ramp1);
                                                ramp2Done = true;
                                            }
                                            else
                                            {
                                                ramp1 = LerpSkirt(negXPosZ, altNegXPosZ, altNegXNegZ);
                                                t2 = MidToInterp(negXNegZ, negXPosZ, ramp1);
                                                ramp2Done = (side == TerrainTileType.RampN || tileType[index] == (byte)TerrainTileType.NookNW || tileType[index] == (byte)TerrainTileType.RidgeNE);
                                            }

                                            side = TileType(pos + TilePos.StepXPos);
                                            if (side == TerrainTileType.RampS || tileType[index] == (byte)TerrainTileType.NookSE || tileType[index] == (byte)TerrainTileType.RidgeSW)
                                            {
                                                ramp2 = LerpSkirt(posXNegZ, altPosXNegZ, altPosXPosZ);
                                                t1 = MidToInterp(posXNegZ, posXPosZ, ramp2);
                                                ramp1Done = true;
                                            }
                                            else
                                            {
                                                ramp2 = LerpSkirt(posXPosZ, altPosXPosZ, altPosXNegZ);
                                                t1 = MidToInterp(posXNegZ, posXPosZ, ramp2);
                                                ramp1Done = (side == TerrainTileType.RampN || tileType[index] == (byte)TerrainTileType.NookNE || tileType[index] == (byte)TerrainTileType.RidgeNW);
                                            }

                                            side = TileType(pos + TilePos.StepZNeg);
                                            if (side == TerrainTileType.RampW || tileType[index] == (byte)TerrainTileType.NookSW || tileType[index] == (byte)TerrainTileType.RidgeNW)
                                            {
                                                ramp3 = LerpSkirt(negXNegZ, altNegXNegZ, altPosXNegZ);
                                                t4 = MidToInterp(negXNegZ, posXNegZ, ramp3);
                                                ramp4Done = true;
                                            }
                                            else
                                            {
                                                ramp3 = LerpSkirt(posXNegZ, altPosXNegZ, altNegXNegZ);
                                                t4 = MidToInterp(negXNegZ, posXNegZ, ramp3);
                                                ramp4Done = (side == TerrainTileType.RampE || tileType[index] == (byte)TerrainTileType.NookSE || tileType[index] == (byte)TerrainTileType.RidgeNE);
                                            }

                                            side = TileType(pos + TilePos.StepZPos);
                                            if (side == TerrainTileType.RampW || tileType[index] == (byte)TerrainTileType.NookNW || tileType[index] == (byte)TerrainTileType.RidgeSW)
                                            {
                                                ramp4 = LerpSkirt(negXPosZ, altNegXPosZ, altPosXPosZ);
                                                t3 = MidToInterp(negXPosZ, posXPosZ, ramp4);
                                                ramp3Done = true;
                                            }
                                            else
                                            {
                                                ramp4 = LerpSkirt(posXPosZ, altPosXPosZ, altNegXPosZ);
                                                t3 = MidToInterp(negXPosZ, posXPosZ, ramp4);
                                                ramp3Done = (side == TerrainTileType.RampE || tileType[index] == (byte)TerrainTileType.NookNE || tileType[index] == (byte)TerrainTileType.RidgeSE);
                                            }

                                            // The base corners are lifted by LerpSkirt to the
                                            // recessed floor height, 92.5% of the way up for flat
                                            // corners.
                                            altNegXNegZ = LerpSkirt(negXNegZ, altNegXNegZ, altNegXNegZ);
                                            altNegXPosZ = LerpSkirt(negXPosZ, altNegXPosZ, altNegXPosZ);
                                            altPosXNegZ = LerpSkirt(posXNegZ, altPosXNegZ, altPosXNegZ);
                                            altPosXPosZ = LerpSkirt(posXPosZ, altPosXPosZ, altPosXPosZ);
                                            break;
                                    }
                                    //X
                                    if (ix > 0 - 127)
                                    {
                                        // The -x wall is drawn when forced by its flag or when the
                                        // -x neighbour is Empty, as three triangles around the
                                        // notch point; no -x wall is built on world column -127.
                                        if (ramp2Done || TileType(index + new TileIndex(-1, 0, 0)) == TerrainTileType.Empty)
                                        {
                                            #region Vertices
                                            //Method 1:
                                            Vertices.Add(negXNegZ); Vertices.Add(altNegXNegZ); Vertices.Add(ramp1);
                                            //Method 2:
                                            Vertices.Add(negXNegZ); Vertices.Add(ramp1); Vertices.Add(negXPosZ);
                                            //Triangle 3
                                            Vertices.Add(ramp1); Vertices.Add(altNegXPosZ); Vertices.Add(negXPosZ);
                                            #endregion

                                            #region Materials
                                            // Wall UV1 uses world x + 128 and y + HalfHeight, and
                                            // UV2 uses world z + 128 and world y, the same
                                            // index-space values the top faces carry.
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            // UV3 keeps the wall within the 0.8 to 1 band of the
                                            // atlas cell along one axis, with the notch at t2
                                            // along the other.
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, 0f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t2));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t2));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t2));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            #endregion

                                            #region Triangles
                                            //Method 1:
                                            Triangles.Add(Vertices.Count - 9);
                                            Triangles.Add(Vertices.Count - 8);
                                            Triangles.Add(Vertices.Count - 7);
                                            //Method 2:
                                            Triangles.Add(Vertices.Count - 6);
                                            Triangles.Add(Vertices.Count - 5);
                                            Triangles.Add(Vertices.Count - 4);
                                            //Triangle 3
                                            Triangles.Add(Vertices.Count - 3);
                                            Triangles.Add(Vertices.Count - 2);
                                            Triangles.Add(Vertices.Count - 1);
                                            #endregion
                                        }
                                    }
                                    // The +x wall mirrors the -x wall; none is built on world
                                    // column 127.
                                    if (ix < 127)
                                    {
                                        if (ramp1Done || TileType(index + new TileIndex(1, 0, 0)) == TerrainTileType.Empty)
                                        {
                                            #region Vertices
                                            //Method 1: 
                                            Vertices.Add(posXPosZ); Vertices.Add(altPosXPosZ); Vertices.Add(ramp2);
                                            //Method 2:
                                            Vertices.Add(posXPosZ); Vertices.Add(ramp2); Vertices.Add(posXNegZ);
                                            //Triangle 3
                                            Vertices.Add(ramp2); Vertices.Add(altPosXNegZ); Vertices.Add(posXNegZ);
                                            #endregion

                                            #region Materials
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t1));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t1));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, t1));
                                            UV3.Add(PackMaskCoords(substanceMask, 0.8f, 0f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                            #endregion

                                            #region Triangles
                                            //Method 1:
                                            Triangles.Add(Vertices.Count - 9);
                                            Triangles.Add(Vertices.Count - 8);
                                            Triangles.Add(Vertices.Count - 7);
                                            //Method 2: 
                                            Triangles.Add(Vertices.Count - 6);
                                            Triangles.Add(Vertices.Count - 5);
                                            Triangles.Add(Vertices.Count - 4);
                                            //Triangle 3
                                            Triangles.Add(Vertices.Count - 3);
                                            Triangles.Add(Vertices.Count - 2);
                                            Triangles.Add(Vertices.Count - 1);
                                            #endregion
                                        }
                                    }
                                    // The -z and +z walls follow the same pattern along z, using
                                    // t4 and t3.
                                    if (iz > 0 - 127)
                                    {
                                        if (ramp4Done || TileType(index + new TileIndex(0, 0, -1)) == TerrainTileType.Empty)
                                        {
                                            #region Vertices
                                            //Method 1: 
                                            Vertices.Add(posXNegZ); Vertices.Add(altPosXNegZ); Vertices.Add(ramp3);
                                            //Method 2: 
                                            Vertices.Add(posXNegZ); Vertices.Add(ramp3); Vertices.Add(negXNegZ);
                                            //Triangle 3
                                            Vertices.Add(ramp3); Vertices.Add(altNegXNegZ); Vertices.Add(negXNegZ);
                                            #endregion

                                            #region Materials
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, t4, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, t4, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, t4, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                            #endregion

                                            #region Triangles
                                            //Method 1:
                                            Triangles.Add(Vertices.Count - 9);
                                            Triangles.Add(Vertices.Count - 8);
                                            Triangles.Add(Vertices.Count - 7);
                                            //Method 2: 
                                            Triangles.Add(Vertices.Count - 6);
                                            Triangles.Add(Vertices.Count - 5);
                                            Triangles.Add(Vertices.Count - 4);
                                            //Triangle 3
                                            Triangles.Add(Vertices.Count - 3);
                                            Triangles.Add(Vertices.Count - 2);
                                            Triangles.Add(Vertices.Count - 1);
                                            #endregion
                                        }
                                    }
                                    if (iz < 127)
                                    {
                                        if (ramp3Done || TileType(index + new TileIndex(0, 0, 1)) == TerrainTileType.Empty)
                                        {
                                            #region Vertices
                                            //Method 1: 
                                            Vertices.Add(negXPosZ); Vertices.Add(altNegXPosZ); Vertices.Add(ramp4);
                                            //Method 2:
                                            Vertices.Add(negXPosZ); Vertices.Add(ramp4); Vertices.Add(posXPosZ);
                                            //Triangle 3
                                            Vertices.Add(ramp4); Vertices.Add(altPosXPosZ); Vertices.Add(posXPosZ);
                                            #endregion

                                            #region Materials
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                            UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));
                                            UV2.Add(new Vector2(pos.z + 128, iy));

                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, t3, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, t3, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            UV3.Add(PackMaskCoords(substanceMask, t3, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 0.8f));
                                            UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                            #endregion

                                            #region Triangles
                                            //Method 1:
                                            Triangles.Add(Vertices.Count - 9);
                                            Triangles.Add(Vertices.Count - 8);
                                            Triangles.Add(Vertices.Count - 7);
                                            //Method 2:
                                            Triangles.Add(Vertices.Count - 6);
                                            Triangles.Add(Vertices.Count - 5);
                                            Triangles.Add(Vertices.Count - 4);
                                            //Triangle 3
                                            Triangles.Add(Vertices.Count - 3);
                                            Triangles.Add(Vertices.Count - 2);
                                            Triangles.Add(Vertices.Count - 1);
                                            #endregion
                                        }
                                    }


                                    // Floor of the recess: four corner triangles, each from a
                                    // lifted base corner to its two notch points, and two centre
                                    // triangles joining the notches.
                                    Vertices.Add(altNegXNegZ);
                                    Vertices.Add(ramp3);
                                    Vertices.Add(ramp1);

                                    Vertices.Add(altPosXNegZ);
                                    Vertices.Add(ramp2);
                                    Vertices.Add(ramp3);

                                    Vertices.Add(altNegXPosZ);
                                    Vertices.Add(ramp1);
                                    Vertices.Add(ramp4);

                                    Vertices.Add(altPosXPosZ);
                                    Vertices.Add(ramp4);
                                    Vertices.Add(ramp2);

                                    Vertices.Add(ramp1);
                                    Vertices.Add(ramp3);
                                    Vertices.Add(ramp4);

                                    Vertices.Add(ramp2);
                                    Vertices.Add(ramp4);
                                    Vertices.Add(ramp3);
                                    #region Materials
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));
                                    UV2.Add(new Vector2(pos.z + 128, iy));

                                    // The floor is mapped with the bottom-face mask and the notch
                                    // fractions t1 to t4, so its overlay meets the walls' cuts.
                                    substanceMask = PickMask(index, TileIndex.StepYNeg, TileIndex.StepXPos, TileIndex.StepZPos);
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, t4, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, t2));

                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, t1));
                                    UV3.Add(PackMaskCoords(substanceMask, t4, 0f));

                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 0f, t2));
                                    UV3.Add(PackMaskCoords(substanceMask, t3, 1f));

                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, t3, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, 1f, t1));

                                    UV3.Add(PackMaskCoords(substanceMask, 0f, t2));
                                    UV3.Add(PackMaskCoords(substanceMask, t4, 0f));
                                    UV3.Add(PackMaskCoords(substanceMask, t3, 1f));

                                    UV3.Add(PackMaskCoords(substanceMask, 1f, t1));
                                    UV3.Add(PackMaskCoords(substanceMask, t3, 1f));
                                    UV3.Add(PackMaskCoords(substanceMask, t4, 0f));
                                    #endregion

                                    #region Triangles
                                    // 1
                                    Triangles.Add(Vertices.Count - 18);
                                    Triangles.Add(Vertices.Count - 17);
                                    Triangles.Add(Vertices.Count - 16);
                                    // 2
                                    Triangles.Add(Vertices.Count - 15);
                                    Triangles.Add(Vertices.Count - 14);
                                    Triangles.Add(Vertices.Count - 13);
                                    // 3
                                    Triangles.Add(Vertices.Count - 12);
                                    Triangles.Add(Vertices.Count - 11);
                                    Triangles.Add(Vertices.Count - 10);
                                    // 4
                                    Triangles.Add(Vertices.Count - 9);
                                    Triangles.Add(Vertices.Count - 8);
                                    Triangles.Add(Vertices.Count - 7);
                                    // 5
                                    Triangles.Add(Vertices.Count - 6);
                                    Triangles.Add(Vertices.Count - 5);
                                    Triangles.Add(Vertices.Count - 4);
                                    // 6
                                    Triangles.Add(Vertices.Count - 3);
                                    Triangles.Add(Vertices.Count - 2);
                                    Triangles.Add(Vertices.Count - 1);
                                    #endregion
                                    break;
                                }
                            default:
                                {
                                    //Above
                                    TilePos posDn = new TilePos(pos.x, (iy - 1), pos.z);
                                    TilePos posUp = new TilePos(pos.x, iy, pos.z);
                                    //X
                                    int substanceMask = PickMask(index, TileIndex.StepXNeg, TileIndex.StepYPos, TileIndex.StepZPos);
                                    // +x side toward an Empty or Hollow neighbour. Full, RampE,
                                    // NookNE and NookSE are high along +x and get a quad. RampN,
                                    // RidgeNE and NookNW rise only at the +z end, and RampS,
                                    // RidgeSE and NookSW only at the -z end; each of these gets
                                    // one triangle. Shapes low along +x add nothing.
                                    if (ix < 127 && IsEmptyOrHollow(index + new TileIndex(1, 0, 0)))
                                    {
                                        switch ((TerrainTileType)tileType[index])
                                        {
                                            case TerrainTileType.Full:
                                            case TerrainTileType.RampE:
                                            case TerrainTileType.NookNE:
                                            case TerrainTileType.NookSE:
                                                {
                                                    #region Vertices
                                                    //Triangle 1
                                                    Vertices.Add(PosXNegZCorner(posUp));
                                                    Vertices.Add(PosXPosZCorner(posUp));
                                                    Vertices.Add(PosXNegZCorner(posDn));
                                                    //Triangle 2
                                                    Vertices.Add(PosXNegZCorner(posDn));
                                                    Vertices.Add(PosXPosZCorner(posUp));
                                                    Vertices.Add(PosXPosZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle 1
                                                    Triangles.Add(Vertices.Count - 6);
                                                    Triangles.Add(Vertices.Count - 5);
                                                    Triangles.Add(Vertices.Count - 4);
                                                    //Triangle 2
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                            case TerrainTileType.RampN:
                                            case TerrainTileType.RidgeNE:
                                            case TerrainTileType.NookNW:
                                                #region Vertices
                                                Vertices.Add(PosXPosZCorner(posUp));
                                                Vertices.Add(PosXPosZCorner(posDn));
                                                Vertices.Add(PosXNegZCorner(posDn));
                                                #endregion

                                                #region Materials
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                #endregion

                                                #region Triangles
                                                //Triangle
                                                Triangles.Add(Vertices.Count - 3);
                                                Triangles.Add(Vertices.Count - 2);
                                                Triangles.Add(Vertices.Count - 1);
                                                #endregion
                                                break;
                                            case TerrainTileType.RampS:
                                            case TerrainTileType.RidgeSE:
                                            case TerrainTileType.NookSW:
                                                {
                                                    #region Vertices
                                                    Vertices.Add(PosXNegZCorner(posUp));
                                                    Vertices.Add(PosXPosZCorner(posDn));
                                                    Vertices.Add(PosXNegZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                        }
                                    }
                                    // -x side, same rule. Full, RampW, NookSW and NookNW are high
                                    // along -x. RampN, RidgeNW and NookNE rise at the +z end, and
                                    // RampS, RidgeSW and NookSE at the -z end.
                                    if (ix > 0 - 127 && IsEmptyOrHollow(index + new TileIndex(-1, 0, 0)))
                                    {
                                        switch ((TerrainTileType)tileType[index])
                                        {
                                            case TerrainTileType.Full:
                                            case TerrainTileType.RampW:
                                            case TerrainTileType.NookSW:
                                            case TerrainTileType.NookNW:
                                                {
                                                    #region Vertices
                                                    //Triangle 1
                                                    Vertices.Add(NegXNegZCorner(posUp));
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    Vertices.Add(NegXPosZCorner(posUp));
                                                    //Triangle 2
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    Vertices.Add(NegXPosZCorner(posDn));
                                                    Vertices.Add(NegXPosZCorner(posUp));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle 1
                                                    Triangles.Add(Vertices.Count - 6);
                                                    Triangles.Add(Vertices.Count - 5);
                                                    Triangles.Add(Vertices.Count - 4);
                                                    //Triangle 2
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                            case TerrainTileType.RampN:
                                            case TerrainTileType.RidgeNW:
                                            case TerrainTileType.NookNE:
                                                #region Vertices
                                                Vertices.Add(NegXPosZCorner(posUp));
                                                Vertices.Add(NegXNegZCorner(posDn));
                                                Vertices.Add(NegXPosZCorner(posDn));
                                                #endregion

                                                #region Materials
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                #endregion

                                                #region Triangles
                                                //Triangle
                                                Triangles.Add(Vertices.Count - 3);
                                                Triangles.Add(Vertices.Count - 2);
                                                Triangles.Add(Vertices.Count - 1);
                                                #endregion
                                                break;
                                            case TerrainTileType.RampS:
                                            case TerrainTileType.RidgeSW:
                                            case TerrainTileType.NookSE:
                                                {
                                                    #region Vertices
                                                    Vertices.Add(NegXNegZCorner(posUp));
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    Vertices.Add(NegXPosZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                        }
                                    }
                                    // +z side. Full, RampN, NookNE and NookNW are high along +z.
                                    // RampE, RidgeNE and NookSE rise at the +x end, and RampW,
                                    // RidgeNW and NookSW at the -x end.
                                    if (iz < 127 && IsEmptyOrHollow(index + new TileIndex(0, 0, 1)))
                                    {
                                        switch ((TerrainTileType)tileType[index])
                                        {
                                            case TerrainTileType.Full:
                                            case TerrainTileType.RampN:
                                            case TerrainTileType.NookNE:
                                            case TerrainTileType.NookNW:
                                                {
                                                    #region Vertices
                                                    //Triangle 1
                                                    Vertices.Add(NegXPosZCorner(posUp));
                                                    Vertices.Add(NegXPosZCorner(posDn));
                                                    Vertices.Add(PosXPosZCorner(posUp));
                                                    //Triangle 2
                                                    Vertices.Add(NegXPosZCorner(posDn));
                                                    Vertices.Add(PosXPosZCorner(posDn));
                                                    Vertices.Add(PosXPosZCorner(posUp));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle 1
                                                    Triangles.Add(Vertices.Count - 6);
                                                    Triangles.Add(Vertices.Count - 5);
                                                    Triangles.Add(Vertices.Count - 4);
                                                    //Triangle 2
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                            case TerrainTileType.RampE:
                                            case TerrainTileType.RidgeNE:
                                            case TerrainTileType.NookSE:
                                                #region Vertices
                                                Vertices.Add(PosXPosZCorner(posUp));
                                                Vertices.Add(NegXPosZCorner(posDn));
                                                Vertices.Add(PosXPosZCorner(posDn));
                                                #endregion

                                                #region Materials
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                #endregion

                                                #region Triangles
                                                //Triangle
                                                Triangles.Add(Vertices.Count - 3);
                                                Triangles.Add(Vertices.Count - 2);
                                                Triangles.Add(Vertices.Count - 1);
                                                #endregion
                                                break;
                                            case TerrainTileType.RampW:
                                            case TerrainTileType.RidgeNW:
                                            case TerrainTileType.NookSW:
                                                {
                                                    #region Vertices
                                                    Vertices.Add(NegXPosZCorner(posUp));
                                                    Vertices.Add(NegXPosZCorner(posDn));
                                                    Vertices.Add(PosXPosZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                        }
                                    }
                                    // -z side. Full, RampS, NookSE and NookSW are high along -z.
                                    // RampE, RidgeSE and NookNE rise at the +x end, and RampW,
                                    // RidgeSW and NookNW at the -x end.
                                    if (iz > 0 - 127 && IsEmptyOrHollow(index + new TileIndex(0, 0, -1)))
                                    {
                                        switch ((TerrainTileType)tileType[index])
                                        {
                                            case TerrainTileType.Full:
                                            case TerrainTileType.RampS:
                                            case TerrainTileType.NookSE:
                                            case TerrainTileType.NookSW:
                                                {
                                                    #region Vertices
                                                    //Triangle 1
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    Vertices.Add(NegXNegZCorner(posUp));
                                                    Vertices.Add(PosXNegZCorner(posUp));
                                                    //Triangle 2
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    Vertices.Add(PosXNegZCorner(posUp));
                                                    Vertices.Add(PosXNegZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle 1
                                                    Triangles.Add(Vertices.Count - 6);
                                                    Triangles.Add(Vertices.Count - 5);
                                                    Triangles.Add(Vertices.Count - 4);
                                                    //Triangle 2
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                            case TerrainTileType.RampE:
                                            case TerrainTileType.RidgeSE:
                                            case TerrainTileType.NookNE:
                                                #region Vertices
                                                Vertices.Add(PosXNegZCorner(posUp));
                                                Vertices.Add(PosXNegZCorner(posDn));
                                                Vertices.Add(NegXNegZCorner(posDn));
                                                #endregion

                                                #region Materials
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 1f));
                                                UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                #endregion

                                                #region Triangles
                                                //Triangle
                                                Triangles.Add(Vertices.Count - 3);
                                                Triangles.Add(Vertices.Count - 2);
                                                Triangles.Add(Vertices.Count - 1);
                                                #endregion
                                                break;
                                            case TerrainTileType.RampW:
                                            case TerrainTileType.RidgeSW:
                                            case TerrainTileType.NookNW:
                                                {
                                                    #region Vertices
                                                    Vertices.Add(NegXNegZCorner(posUp));
                                                    Vertices.Add(PosXNegZCorner(posDn));
                                                    Vertices.Add(NegXNegZCorner(posDn));
                                                    #endregion

                                                    #region Materials
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));//Terrain Tile
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));
                                                    UV1.Add(new Vector2(pos.x + 128, pos.y + HalfHeight));

                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));
                                                    UV2.Add(new Vector2(pos.z + 128, iy - 1));

                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 1f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 1f, 0f));
                                                    UV3.Add(PackMaskCoords(substanceMask, 0f, 0f));
                                                    #endregion

                                                    #region Triangles
                                                    //Triangle
                                                    Triangles.Add(Vertices.Count - 3);
                                                    Triangles.Add(Vertices.Count - 2);
                                                    Triangles.Add(Vertices.Count - 1);
                                                    #endregion
                                                }
                                                break;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    #endregion
                }
            }
        }
        // Hands the buffers to the mesh. ToArray copies them, so the shared lists can be reused by
        // the next rebuild.
        sliceBeh.mesh.vertices = Vertices.ToArray();
        sliceBeh.mesh.uv = UV1.ToArray();
        sliceBeh.mesh.uv2 = UV2.ToArray();
        sliceBeh.mesh.uv3 = UV3.ToArray();
        sliceBeh.mesh.triangles = Triangles.ToArray();
        sliceBeh.mesh.RecalculateNormals();
        sliceBeh.UpdateMesh();
    }

    //Refresh the cap above terrain slices when the world is cut
    public void RefreshCap()
    {
        // The flag is cleared at the start. 32-bit indices are needed because a full layer of 255
        // by 255 quads takes about 390,000 vertices, beyond the 65,535 that 16-bit indices can
        // address.
        capDirty = false;
        capBeh.mesh.Clear();
        capBeh.mesh.indexFormat = IndexFormat.UInt32;
        // With no cut layer, the cap stays empty.
        if (!Manager<PropManager>.Instance.layered)
            return;

        Vertices.Clear();
        if (debug)
        {
            UV1.Clear();
            UV2.Clear();
            UV3.Clear();
        }
        Triangles.Clear();
        // World columns -127 to 127 on both axes, the same columns the slices cover. Each Full
        // tile at the cut layer gets a flat quad at its top corners, in the same 0–3 diagonal
        // order as a slice top face.
        for (int ix = 0 - 127; ix < Radius; ix++)
        {
            for (int iz = 0 - 127; iz < Radius; iz++)
            {
                //Create a quad for every full tile
                TileIndex index = new TileIndex(ix + 128, Manager<PropManager>.Instance.layer + (HalfHeight), iz + 128);
                if (tileType[index] == (byte)TerrainTileType.Full)
                {
                    //Triangle 1
                    TilePos pos = index;
                    points[0] = NegXNegZCorner(pos);
                    points[1] = PosXNegZCorner(pos);
                    points[2] = NegXPosZCorner(pos);
                    points[3] = PosXPosZCorner(pos);
                    Vertices.Add(points[0]); Vertices.Add(points[2]); Vertices.Add(points[3]);
                    //Triangle 2
                    Vertices.Add(points[0]); Vertices.Add(points[3]); Vertices.Add(points[1]);
                    //Debug uvs
                    if (debug)
                    {
                        UV1.Add(new Vector2(index.ix, index.iy));
                        UV1.Add(new Vector2(index.ix, index.iy));
                        UV1.Add(new Vector2(index.ix, index.iy));

                        UV1.Add(new Vector2(index.ix, index.iy));
                        UV1.Add(new Vector2(index.ix, index.iy));
                        UV1.Add(new Vector2(index.ix, index.iy));

                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));
                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));
                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));

                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));
                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));
                        UV2.Add(new Vector2(index.iz, Manager<PropManager>.Instance.layer + (HalfHeight)));
                        // The debug UV3 stores the substance as (index + 0.5) / 16 together with a
                        // fixed 0.25.
                        float substanceMask = (tileSubstance[index] + 0.5f) / 16f;
                        UV3.Add(new Vector2(substanceMask, 0.25f));
                        UV3.Add(new Vector2(substanceMask, 0.25f));
                        UV3.Add(new Vector2(substanceMask, 0.25f));

                        UV3.Add(new Vector2(substanceMask, 0.25f));
                        UV3.Add(new Vector2(substanceMask, 0.25f));
                        UV3.Add(new Vector2(substanceMask, 0.25f));
                    }
                    //Triangle 1
                    Triangles.Add(Vertices.Count - 6);
                    Triangles.Add(Vertices.Count - 5);
                    Triangles.Add(Vertices.Count - 4);
                    //Triangle 2
                    Triangles.Add(Vertices.Count - 3);
                    Triangles.Add(Vertices.Count - 2);
                    Triangles.Add(Vertices.Count - 1);
                }
            }
        }
        // UVs are assigned only in debug mode, because only then were they filled to match the
        // vertex count.
        capBeh.mesh.vertices = Vertices.ToArray();
        if (debug)
        {
            capBeh.mesh.uv = UV1.ToArray();
            capBeh.mesh.uv2 = UV2.ToArray();
            capBeh.mesh.uv3 = UV3.ToArray();
        }
        capBeh.mesh.triangles = Triangles.ToArray();
        capBeh.mesh.RecalculateNormals();
        capBeh.UpdateMesh();
    }

    public void RefreshSkirt()
    {
        // Fills points with the surface corners of column ind, using the same per-shape corner
        // rules as the slice top faces.
        void GeneratePoints(TileIndex ind)
        {
            // While layered, the surface is clamped to the cut layer, so the skirt follows the
            // cut.
            ind.iy = highest[ind.ix, ind.iz] + HalfHeight;
            if (Manager<PropManager>.Instance.layered)
            {
                ind.iy = Mathf.Min(ind.iy, Manager<PropManager>.Instance.layer + HalfHeight);
            }
            TilePos tilePos = ind;
            TilePos below = tilePos;
            below.y -= 1;
            switch ((TerrainTileType)tileType[ind])
            {
                case TerrainTileType.RampN:
                    points[0] = NegXNegZCorner(below);
                    points[1] = PosXNegZCorner(below);
                    points[2] = NegXPosZCorner(tilePos);
                    points[3] = PosXPosZCorner(tilePos);
                    break;
                case TerrainTileType.RampS:
                    points[0] = NegXNegZCorner(tilePos);
                    points[1] = PosXNegZCorner(tilePos);
                    points[2] = NegXPosZCorner(below);
                    points[3] = PosXPosZCorner(below);
                    break;
                case TerrainTileType.RampE:
                    points[0] = NegXNegZCorner(below);
                    points[1] = PosXNegZCorner(tilePos);
                    points[2] = NegXPosZCorner(below);
                    points[3] = PosXPosZCorner(tilePos);
                    break;
                case TerrainTileType.RampW:
                    points[0] = NegXNegZCorner(tilePos);
                    points[1] = PosXNegZCorner(below);
                    points[2] = NegXPosZCorner(tilePos);
                    points[3] = PosXPosZCorner(below);
                    break;
                case TerrainTileType.NookSW:
                    {
                        points[0] = NegXNegZCorner(tilePos);
                        points[1] = PosXNegZCorner(tilePos);
                        points[2] = NegXPosZCorner(tilePos);
                        points[3] = PosXPosZCorner(below);
                    }
                    break;
                case TerrainTileType.NookSE:
                    {
                        points[0] = NegXNegZCorner(tilePos);
                        points[1] = PosXNegZCorner(tilePos);
                        points[2] = NegXPosZCorner(below);
                        points[3] = PosXPosZCorner(tilePos);
                    }
                    break;
                case TerrainTileType.NookNW:
                    {
                        points[0] = NegXNegZCorner(tilePos);
                        points[1] = PosXNegZCorner(below);
                        points[2] = NegXPosZCorner(tilePos);
                        points[3] = PosXPosZCorner(tilePos);
                    }
                    break;
                case TerrainTileType.NookNE:
                    {
                        points[0] = NegXNegZCorner(below);
                        points[1] = PosXNegZCorner(tilePos);
                        points[2] = NegXPosZCorner(tilePos);
                        points[3] = PosXPosZCorner(tilePos);
                    }
                    break;
                case TerrainTileType.RidgeNE:
                    {
                        points[0] = NegXNegZCorner(below);
                        points[1] = PosXNegZCorner(below);
                        points[2] = NegXPosZCorner(below);
                        points[3] = PosXPosZCorner(tilePos);
                    }
                    break;
                case TerrainTileType.RidgeNW:
                    {
                        points[0] = NegXNegZCorner(below);
                        points[1] = PosXNegZCorner(below);
                        points[2] = NegXPosZCorner(tilePos);
                        points[3] = PosXPosZCorner(below);
                    }
                    break;
                case TerrainTileType.RidgeSE:
                    {
                        points[0] = NegXNegZCorner(below);
                        points[1] = PosXNegZCorner(tilePos);
                        points[2] = NegXPosZCorner(below);
                        points[3] = PosXPosZCorner(below);
                    }
                    break;
                case TerrainTileType.RidgeSW:
                    {
                        points[0] = NegXNegZCorner(tilePos);
                        points[1] = PosXNegZCorner(below);
                        points[2] = NegXPosZCorner(below);
                        points[3] = PosXPosZCorner(below);
                    }
                    break;
                default:
                    {
                        points[0] = NegXNegZCorner(tilePos);
                        points[1] = PosXNegZCorner(tilePos);
                        points[2] = NegXPosZCorner(tilePos);
                        points[3] = PosXPosZCorner(tilePos);
                    }
                    break;
            }
        }
        // Walks one map edge: baseInd + primary * stepDir picks each position along the edge, and
        // neiDir moves one column inward. For each column, the outward pair of surface corners is
        // replaced by points 50 units further out at height lowest, giving a quad that slopes away
        // from the map.
        void GenerateEdge(TileIndex baseInd, TileIndex stepDir, TileIndex neiDir)
        {
            // lowest sits at world -15, or 15 below the cut layer when that layer is negative.
            int lowest = -HalfHeight + 1;
            if (Manager<PropManager>.Instance.layered && Manager<PropManager>.Instance.layer < 0)
            {
                lowest = Manager<PropManager>.Instance.layer - HalfHeight + 1;
            }
            for (int primary = 1; primary < Diameter - 1; primary++)
            {
                // Keeps the previous quad's corners so the height step between it and this quad
                // can be stitched.
                prevPoints[0] = points[0];
                prevPoints[1] = points[1];
                prevPoints[2] = points[2];
                prevPoints[3] = points[3];
                TileIndex ind = baseInd + (primary * stepDir) + neiDir;
                GeneratePoints(ind);

                // neiDir gives the inward direction. For +x (the -x edge) the -x corners stay as
                // the inner edge and the outer pair moves 50 units toward -x; the other branches
                // do the same for their sides.
                if (neiDir.ix > 0)
                {
                    points[1] = points[0];
                    // Outer points are rounded to whole x and z, so they ignore corner jitter.
                    points[0] = new Vector3(Mathf.Round(points[1].x) - 50, lowest, Mathf.Round(points[1].z));
                    points[3] = points[2];
                    points[2] = new Vector3(Mathf.Round(points[3].x) - 50, lowest, Mathf.Round(points[3].z));
                }
                else if (neiDir.ix < 0)
                {
                    points[0] = points[1];
                    points[1] = new Vector3(Mathf.Round(points[0].x) + 50, lowest, Mathf.Round(points[0].z));
                    points[2] = points[3];
                    points[3] = new Vector3(Mathf.Round(points[2].x) + 50, lowest, Mathf.Round(points[2].z));
                }
                else if (neiDir.iz > 0)
                {
                    points[2] = points[0];
                    points[0] = new Vector3(Mathf.Round(points[2].x), lowest, Mathf.Round(points[2].z) - 50);
                    points[3] = points[1];
                    points[1] = new Vector3(Mathf.Round(points[3].x), lowest, Mathf.Round(points[3].z) - 50);
                }
                else if (neiDir.iz < 0)
                {
                    points[0] = points[2];
                    points[2] = new Vector3(Mathf.Round(points[0].x), lowest, Mathf.Round(points[0].z) + 50);
                    points[1] = points[3];
                    points[3] = new Vector3(Mathf.Round(points[1].x), lowest, Mathf.Round(points[1].z) + 50);
                }

                //Add triangle
                Vertices.Add(points[0]); Vertices.Add(points[2]); Vertices.Add(points[3]);
                Vertices.Add(points[0]); Vertices.Add(points[3]); Vertices.Add(points[1]);

                Triangles.Add(Vertices.Count - 6);
                Triangles.Add(Vertices.Count - 5);
                Triangles.Add(Vertices.Count - 4);

                Triangles.Add(Vertices.Count - 3);
                Triangles.Add(Vertices.Count - 2);
                Triangles.Add(Vertices.Count - 1);

                // From the second quad on, a height difference between the previous quad's inner
                // corner and this quad's adjoining inner corner is closed with one triangle.
                if (primary > 1)
                {
                    if (neiDir.ix > 0)
                    {
                        if (prevPoints[3].y - points[1].y > Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(prevPoints[2]);
                            Vertices.Add(points[1]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                        else if (prevPoints[3].y - points[1].y < -Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(prevPoints[2]);
                            Vertices.Add(points[1]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                    }
                    else if (neiDir.ix < 0)
                    {
                        if (prevPoints[2].y - points[0].y > Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[2]);
                            Vertices.Add(points[0]);
                            Vertices.Add(prevPoints[3]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                        else if (prevPoints[2].y - points[0].y < -Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[2]);
                            Vertices.Add(points[0]);
                            Vertices.Add(prevPoints[3]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                    }
                    else if (neiDir.iz > 0)
                    {
                        if (prevPoints[3].y - points[2].y > Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(points[2]);
                            Vertices.Add(prevPoints[1]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                        else if (prevPoints[3].y - points[2].y < -Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(points[2]);
                            Vertices.Add(prevPoints[1]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                    }
                    else if (neiDir.iz < 0)
                    {
                        if (prevPoints[1].y - points[0].y > Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[1]);
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(points[0]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                        else if (prevPoints[1].y - points[0].y < -Mathf.Epsilon)
                        {
                            Vertices.Add(prevPoints[1]);
                            Vertices.Add(prevPoints[3]);
                            Vertices.Add(points[0]);

                            Triangles.Add(Vertices.Count - 3);
                            Triangles.Add(Vertices.Count - 2);
                            Triangles.Add(Vertices.Count - 1);
                        }
                    }
                }
            }
        }
        // Fills one map corner with a quad from the corner column's inner surface corner out to
        // the square 50 by 50 units beyond it, at height lowest.
        void GenerateCorner(TileIndex baseInd, TileIndex neiDir)
        {
            // Samples the column one step diagonally inward from the corner.
            GeneratePoints(baseInd + neiDir);
            int lowest = -HalfHeight + 1;
            if (Manager<PropManager>.Instance.layered && Manager<PropManager>.Instance.layer < 0)
            {
                lowest = Manager<PropManager>.Instance.layer - HalfHeight + 1;
            }
            if (neiDir.ix > 0)
            {
                if (neiDir.iz > 0)
                {
                    points[3] = points[0];
                    points[0] = new Vector3(Mathf.Round(points[3].x) - 50, lowest, Mathf.Round(points[3].z) - 50);
                    points[1] = new Vector3(Mathf.Round(points[3].x), lowest, Mathf.Round(points[3].z) - 50);
                    points[2] = new Vector3(Mathf.Round(points[3].x) - 50, lowest, Mathf.Round(points[3].z));

                    Vertices.Add(points[0]); Vertices.Add(points[2]); Vertices.Add(points[3]);
                    Vertices.Add(points[0]); Vertices.Add(points[3]); Vertices.Add(points[1]);
                }
                else
                {
                    points[1] = points[2];
                    points[0] = new Vector3(Mathf.Round(points[1].x) - 50, lowest, Mathf.Round(points[1].z));
                    points[2] = new Vector3(Mathf.Round(points[1].x) - 50, lowest, Mathf.Round(points[1].z) + 50);
                    points[3] = new Vector3(Mathf.Round(points[1].x), lowest, Mathf.Round(points[1].z) + 50);

                    Vertices.Add(points[2]); Vertices.Add(points[3]); Vertices.Add(points[1]);
                    Vertices.Add(points[1]); Vertices.Add(points[0]); Vertices.Add(points[2]);
                }
            }
            else if (neiDir.iz > 0)
            {
                points[2] = points[1];
                points[0] = new Vector3(Mathf.Round(points[2].x), lowest, Mathf.Round(points[2].z) - 50);
                points[1] = new Vector3(Mathf.Round(points[2].x) + 50, lowest, Mathf.Round(points[2].z) - 50);
                points[3] = new Vector3(Mathf.Round(points[2].x) + 50, lowest, Mathf.Round(points[2].z));

                Vertices.Add(points[2]); Vertices.Add(points[3]); Vertices.Add(points[1]);
                Vertices.Add(points[1]); Vertices.Add(points[0]); Vertices.Add(points[2]);
            }
            else
            {
                points[0] = points[3];
                points[1] = new Vector3(Mathf.Round(points[0].x) + 50, lowest, Mathf.Round(points[0].z));
                points[2] = new Vector3(Mathf.Round(points[0].x), lowest, Mathf.Round(points[0].z) + 50);
                points[3] = new Vector3(Mathf.Round(points[0].x) + 50, lowest, Mathf.Round(points[0].z) + 50);

                Vertices.Add(points[0]); Vertices.Add(points[2]); Vertices.Add(points[3]);
                Vertices.Add(points[0]); Vertices.Add(points[3]); Vertices.Add(points[1]);
            }

            Triangles.Add(Vertices.Count - 6);
            Triangles.Add(Vertices.Count - 5);
            Triangles.Add(Vertices.Count - 4);

            Triangles.Add(Vertices.Count - 3);
            Triangles.Add(Vertices.Count - 2);
            Triangles.Add(Vertices.Count - 1);
        }
        // Edges along all four sides come first, then the four corners; 256 is the last index on
        // each axis.
        skirtDirty = false;
        skirtBeh.mesh.Clear();
        skirtBeh.mesh.indexFormat = IndexFormat.UInt32;

        Vertices.Clear();
        Triangles.Clear();

        GenerateEdge(new TileIndex(0, 0, 0), TileIndex.StepZPos, TileIndex.StepXPos);
        GenerateEdge(new TileIndex(256, 0, 0), TileIndex.StepZPos, TileIndex.StepXNeg);
        GenerateEdge(new TileIndex(0, 0, 0), TileIndex.StepXPos, TileIndex.StepZPos);
        GenerateEdge(new TileIndex(0, 0, 256), TileIndex.StepXPos, TileIndex.StepZNeg);

        GenerateCorner(new TileIndex(0, 0, 0), TileIndex.StepXPosZPos);
        GenerateCorner(new TileIndex(256, 0, 0), TileIndex.StepXNegZPos);
        GenerateCorner(new TileIndex(0, 0, 256), TileIndex.StepXPosZNeg);
        GenerateCorner(new TileIndex(256, 0, 256), TileIndex.StepXNegZNeg);

        skirtBeh.mesh.vertices = Vertices.ToArray();
        skirtBeh.mesh.triangles = Triangles.ToArray();
        skirtBeh.mesh.RecalculateNormals();
        skirtBeh.UpdateMesh();
    }

    /// <summary>
    /// Height of the surface at the fraction (x, z), each 0 to 1, inside the column of tilePos. It
    /// steps down to the first non-empty tile, rebuilds that tile's four top corners and split
    /// diagonal exactly as RefreshSlice does, and interpolates barycentrically in the triangle that
    /// contains the point. If the column is empty all the way down, it returns tilePos itself.
    /// </summary>
    public Vector3 InterpPosition(TilePos tilePos, float x, float z, bool ignoreOffset = false)
    {
        TileIndex index = tilePos;
        TerrainTileType type = (TerrainTileType)tileType[index];
        // A Hollow start is skipped, so the surface beneath it is used.
        if (type == TerrainTileType.Hollow)
        {
            tilePos.y -= 1;
            index = tilePos;
            type = (TerrainTileType)tileType[index];
            while (tilePos.y > -HalfHeight && type == TerrainTileType.Empty)
            {
                tilePos.y -= 1;
                index = tilePos;
                type = (TerrainTileType)tileType[index];
            }
        }
        else
        {
            while (tilePos.y > -HalfHeight && type == TerrainTileType.Empty)
            {
                tilePos.y -= 1;
                index = tilePos;
                type = (TerrainTileType)tileType[index];
            }
        }
        // Only an empty column reaches this return.
        if (type == TerrainTileType.Empty)
        {
            return tilePos;
        }
        TilePos below = tilePos;
        below.y -= 1;
        // Uses the same corner and faceIndex rules as the slice top faces.
        int faceIndex = -1;
        switch (type)
        {
            case TerrainTileType.RampN:
                points[0] = NegXNegZCorner(below, ignoreOffset);
                points[1] = PosXNegZCorner(below, ignoreOffset);
                points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                break;
            case TerrainTileType.RampS:
                points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                points[2] = NegXPosZCorner(below, ignoreOffset);
                points[3] = PosXPosZCorner(below, ignoreOffset);
                break;
            case TerrainTileType.RampE:
                points[0] = NegXNegZCorner(below, ignoreOffset);
                points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                points[2] = NegXPosZCorner(below, ignoreOffset);
                points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                break;
            case TerrainTileType.RampW:
                points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                points[1] = PosXNegZCorner(below, ignoreOffset);
                points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                points[3] = PosXPosZCorner(below, ignoreOffset);
                break;
            case TerrainTileType.NookSE:
                {
                    points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                    points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                    points[2] = NegXPosZCorner(below, ignoreOffset);
                    points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                    faceIndex = 2;
                }
                break;
            case TerrainTileType.NookNE:
                {
                    points[0] = NegXNegZCorner(below, ignoreOffset);
                    points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                    points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                    points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                    faceIndex = 0;
                }
                break;
            case TerrainTileType.NookNW:
                {
                    points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                    points[1] = PosXNegZCorner(below, ignoreOffset);
                    points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                    points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                    faceIndex = 1;
                }
                break;
            case TerrainTileType.NookSW:
                {
                    points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                    points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                    points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                    points[3] = PosXPosZCorner(below, ignoreOffset);
                    faceIndex = 3;
                }
                break;
            case TerrainTileType.RidgeSE:
                {
                    points[0] = NegXNegZCorner(below, ignoreOffset);
                    points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                    points[2] = NegXPosZCorner(below, ignoreOffset);
                    points[3] = PosXPosZCorner(below, ignoreOffset);
                    faceIndex = 1;
                }
                break;
            case TerrainTileType.RidgeNE:
                {
                    points[0] = NegXNegZCorner(below, ignoreOffset);
                    points[1] = PosXNegZCorner(below, ignoreOffset);
                    points[2] = NegXPosZCorner(below, ignoreOffset);
                    points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                    faceIndex = 3;
                }
                break;
            case TerrainTileType.RidgeNW:
                {
                    points[0] = NegXNegZCorner(below, ignoreOffset);
                    points[1] = PosXNegZCorner(below, ignoreOffset);
                    points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                    points[3] = PosXPosZCorner(below, ignoreOffset);
                    faceIndex = 2;
                }
                break;
            case TerrainTileType.RidgeSW:
                {
                    points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                    points[1] = PosXNegZCorner(below, ignoreOffset);
                    points[2] = NegXPosZCorner(below, ignoreOffset);
                    points[3] = PosXPosZCorner(below, ignoreOffset);
                    faceIndex = 0;
                }
                break;
            default:
                {
                    points[0] = NegXNegZCorner(tilePos, ignoreOffset);
                    points[1] = PosXNegZCorner(tilePos, ignoreOffset);
                    points[2] = NegXPosZCorner(tilePos, ignoreOffset);
                    points[3] = PosXPosZCorner(tilePos, ignoreOffset);
                }
                break;
        }
        // The lowest corner, the first found on ties, picks the split for flat tiles and ramps.
        if (faceIndex == -1)
        {
            float min = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                if (points[i].y < min)
                {
                    min = points[i].y;
                    faceIndex = i;
                }
            }
        }
        Vector3 r1 = Vector3.zero;
        Vector3 r2 = Vector3.zero;
        Vector3 r3 = Vector3.zero;
        float t;
        float s;
        // Split along the 0–3 diagonal: with t = x and s = 1 - z, t + s < 1 means x < z, the -x +z
        // triangle (corners 3, 0, 2); otherwise the other half with mirrored weights. Example:
        // corner heights 0, 0, 1, 1 (a ramp rising to +z) at x 0.25, z 0.5 give 0.25 * 1 + 0.5 * 0
        // + 0.25 * 1 = 0.5.
        if (faceIndex == 0 || faceIndex == 3)
        {
            t = x;
            s = 1f - z;
            if (t + s < 1) //Flip
            {
                r1 = points[3];
                r2 = points[0];
                r3 = points[2];
            }
            else
            {
                t = 1f - t;
                s = 1f - s;
                r1 = points[0];
                r2 = points[3];
                r3 = points[1];
            }
        }
        else
        {
            // Split along the 1–2 diagonal: t = x and s = z, and t + s < 1 picks the -x -z half
            // (corners 1, 2, 0).
            t = x;
            s = z;
            if (t + s < 1) //Flip
            {
                r1 = points[1];
                r2 = points[2];
                r3 = points[0];
            }
            else
            {
                t = 1f - t;
                s = 1f - s;
                r1 = points[2];
                r2 = points[1];
                r3 = points[3];
            }
        }

        // The weights t, s and 1 - t - s sum to 1, so a flat tile returns its own height.
        return (t * r1) + (s * r2) + ((1f - t - s) * r3);
    }
    /// <summary>
    /// Finds the tile an actor would stand in at or below tile. Empty layers are skipped downward;
    /// a Full or Hollow floor yields the tile above it, and a slope yields the slope itself. The
    /// scan stops at index 0, and positions outside the map give TilePos.Invalid.
    /// </summary>
    public TilePos FloorBelow(TilePos tile)
    {
        if (tile.IsInBounds())
        {
            TileIndex index = tile;
            // A Hollow start searches from the tile beneath it.
            if (tileType[index] == (byte)TerrainTileType.Hollow)
            {
                index.iy--;
            }

            // When the scan reaches index 0, that bottom index is returned as it is.
            while (index.iy > 0)
            {
                TerrainTileType type = (TerrainTileType)tileType[index];
                if (type == TerrainTileType.Empty)
                {
                    index.iy--;
                }
                else if (type == TerrainTileType.Full || type == TerrainTileType.Hollow)
                {
                    index.iy++;
                    return index;
                }
                else
                {
                    return index;
                }
            }

            return index;
        }

        return TilePos.Invalid;
    }

    /// <summary>
    /// Takes the tile containing pos and samples InterpPosition at pos's offset inside it. The
    /// method is virtual, so subclasses can replace the height query.
    /// </summary>
    public virtual float FloorHeight(Vector3 pos, bool ignoreOffset = false)
    {
        TilePos tile = ((TilePos)pos).Clamped();
        return InterpPosition(tile, pos.x - tile.x, pos.z - tile.z, ignoreOffset).y;
    }

    /// <summary>
    /// 26 offsets around a tile. The first 8 lie on the same level at 0.75 along the axes and
    /// diagonals; then come 9 one layer up and 9 one layer down (straight up or down plus the same
    /// 8). The sign of y decides whether includeAbove or includeBelow gates an entry.
    /// </summary>
    public static Vector3[] InteractPositions = new Vector3[]
    {
        new Vector3(0.75f, 0f, 0f),
        new Vector3(-0.75f, 0f, 0f),
        new Vector3(0f, 0f, 0.75f),
        new Vector3(0f, 0f, -0.75f),
        new Vector3(0.75f, 0f, 0.75f),
        new Vector3(0.75f, 0f, -0.75f),
        new Vector3(-0.75f, 0f, 0.75f),
        new Vector3(-0.75f, 0f, -0.75f),
        
        new Vector3(0f, 1f, 0f),
        new Vector3(0.75f, 1f, 0f),
        new Vector3(-0.75f, 1f, 0f),
        new Vector3(0f, 1f, 0.75f),
        new Vector3(0f, 1f, -0.75f),
        new Vector3(0.75f, 1f, 0.75f),
        new Vector3(0.75f, 1f, -0.75f),
        new Vector3(-0.75f, 1f, 0.75f),
        new Vector3(-0.75f, 1f, -0.75f),
        
        new Vector3(0f, -1f, 0f),
        new Vector3(0.75f, -1f, 0f),
        new Vector3(-0.75f, -1f, 0f),
        new Vector3(0f, -1f, 0.75f),
        new Vector3(0f, -1f, -0.75f),
        new Vector3(0.75f, -1f, 0.75f),
        new Vector3(0.75f, -1f, -0.75f),
        new Vector3(-0.75f, -1f, 0.75f),
        new Vector3(-0.75f, -1f, -0.75f),
    };
    /// <summary>
    /// True when any allowed interaction spot is reachable; firstValid stops the search at the
    /// first one.
    /// </summary>
    public bool CanPathTo(TilePos tile, Actor actor, bool includeAbove, bool includeBelow)
    {
        Vector3 interactPos;
        return GetPathingTargetPos(tile, actor, actor.pos, out interactPos, includeAbove, includeBelow, true);
    }
    /// <summary>
    /// Lists allowed interaction spots without checking reachability. Upper spots are dropped when
    /// a floor prop there blocks line of sight.
    /// </summary>
    public void GetPathingTargetPositions(TilePos tile, Actor actor, List<TilePos> positions, bool includeAbove, bool includeBelow)
    {
        Vector3 pos = tile;

        for (int i = 0; i < InteractPositions.Length; i++)
        {
            Vector3 interactPos = pos + InteractPositions[i];
            if (InteractPositions[i].y > 0)
            {
                if (!includeAbove)
                    continue;
                if (Manager<PathingManager>.Instance.GetFloorProp(null, interactPos, BlockingQuery.LineOfSight) != null)
                    continue;
            }
            else if (InteractPositions[i].y < 0 && !includeBelow)
                continue;

            positions.Add(interactPos);
        }
    }
    /// <summary>
    /// Picks the reachable interaction spot around tile that is closest to from, ignoring floor
    /// height. A penalty of 10000 is added when characters stand on the tile above the target.
    /// Returns false and leaves interactPos at negative infinity when no spot qualifies.
    /// </summary>
    public bool GetPathingTargetPos(TilePos tile, Actor actor, Vector3 from, out Vector3 interactPos, bool includeAbove, bool includeBelow, bool firstValid = false)
    {
        // The start and each candidate are both snapped to navigable positions before distances
        // are compared.
        from = Manager<PathingManager>.Instance.ResolveNavPos(from, null, BlockingQuery.Pathing);

        Vector3 pos = tile;
        float best = float.MaxValue;
        interactPos = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        for (int i = 0; i < InteractPositions.Length; i++)//could optimize this a lot using pathfinding info
        {
            Vector3 infPos = pos + InteractPositions[i];
            if (InteractPositions[i].y > 0)
            {
                if (!includeAbove)
                    continue;
                if (Manager<PathingManager>.Instance.GetFloorProp(null, infPos, BlockingQuery.LineOfSight) != null)
                    continue;
            }
            else if (InteractPositions[i].y < 0 && !includeBelow)
                continue;

            infPos = Manager<PathingManager>.Instance.ResolveNavPos(infPos, null, BlockingQuery.Pathing);

            TilePos infTile = infPos;
            if (Manager<PathingManager>.Instance.IsWalkableAndReachable(actor, infTile))
            {
                // Priority is the penalty plus the horizontal distance.
                float prio = 0f;
                if (Manager<CharacterManager>.Instance.CharactersAt(tile + TilePos.StepYPos))
                {
                    prio += 10000;
                }
                prio += OctoberMath.DiffIgnoreFloorHeight(infPos, from).magnitude;
                if (prio < best)
                {
                    interactPos = infPos;
                    best = prio;

                    // best starts at MaxValue, so with firstValid the first reachable spot in
                    // InteractPositions order is returned.
                    if (firstValid)
                        break;
                }
            }
        }
        // Any accepted spot lowers best below MaxValue.
        return best < float.MaxValue;
    }

    /// <summary>
    /// Distance from the actor's resolved position to the best spot, or float.MaxValue when no spot
    /// is reachable.
    /// </summary>
    public float GetPathingTargetDistance(TilePos tile, Actor actor, bool includeAbove, bool includeBelow)
    {
        Vector3 from = Manager<PathingManager>.Instance.ResolveNavPos(actor.pos, null, BlockingQuery.Pathing);

        Vector3 interactPos;
        if (!GetPathingTargetPos(tile, actor, actor.pos, out interactPos, includeAbove, includeBelow))
            return float.MaxValue;

        return OctoberMath.DiffIgnoreFloorHeight(interactPos, from).magnitude;
    }

    /// <summary>
    /// In debug mode, offers a context action that recomputes the parameter texel of the clicked
    /// tile, or of the tile below when the clicked one is empty.
    /// </summary>
    public void VisitContextFunctions(TilePos pos, IContextFunctionVisitor visitor)
    {
        if (debug)
        {
            TileIndex index = pos;
            if (tileType[index] == (byte)TerrainTileType.Empty)
            {
                index = index.ClampedAdd(TileIndex.StepYNeg);
            }
            visitor.VisitContextFunction("Terrain: Refresh Params", () => Manager<TerrainManager>.Instance.UpdateParameters(index.ix, index.iy, index.iz));
        }
    }

    /// <summary>
    /// Creates the actor's visual from its variant prefab on first use, parented under
    /// ManagerBehavior. It then shows or hides the visual depending on whether PropManager hides
    /// the actor's tile at the current layer.
    /// </summary>
    void RefreshGatherableBehavior(TerrainGatherableActor actor)
    {
        if (actor.behavior == null)
        {
            TerrainGatherableBehavior behavior = OctBehavior.InstantiatePrefab<TerrainGatherableBehavior>(actor.variant.prefab);
            if (behavior != null)
            {
                behavior.transform.parent = ManagerBehavior.Instance.transform;
                actor.SetBehavior(behavior);
            }
        }

        // Visuals already in the requested state are left alone.
        if (!Manager<PropManager>.Instance.LayerHidden(actor.tilePos))
        {
            if (!actor.behavior.layerVisible)
            {
                actor.behavior.LayerShown();
            }
        }
        else if (actor.behavior && actor.behavior.layerVisible)
        {
            actor.behavior.LayerHidden();
        }
    }
    /// <summary>
    /// Called after generation, loading and layer changes, and from PostLoad.
    /// </summary>
    void RefreshGatherableBehaviors()
    {
        foreach (TerrainGatherableActor actor in gatherableActors)
        {
            RefreshGatherableBehavior(actor);
        }
    }
}

/*
 * Runs the game's lifecycle from one MonoBehaviour singleton. Awake constructs the managers and
 * opens the main menu, and Update then runs a state machine over GameState. While Initializing,
 * each frame advances one manager's staged initialization. While Loading, each frame pumps the
 * save loader. In the remaining states other than Initialized, it handles the Back key, autosave
 * timing and the combat fade-out, then ticks the managers in list order, eight passes per frame
 * while simming. Broadcast methods pass an event to each manager in list order, while ResetGame
 * and OnApplicationQuit walk the list in reverse. A new game runs NewGame, then simming until a
 * world-time condition triggers map generation and StartPlaying.
 */
using System.Linq;


using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Audio;

using MoonSharp.Interpreter;

using MoonSharp.Interpreter.Interop.LuaStateInterop;
using MoonSharp.Interpreter.Tree.Fast_Interface;

using Knife.DeferredDecals;
using TMPro;

using Unity.Profiling;

public partial class ManagerBehavior : MonoBehaviour
{
    /// <summary>
    /// True only in development builds. It decides whether the -skipmenu argument is read in Awake
    /// and whether Update keeps running while a user report is being created.
    /// </summary>
    public static bool IncludeDebug { get { return Debug.isDebugBuild; } }
    /// <summary>
    /// Set from the -skipmenu command-line argument in Awake, and only when IncludeDebug is true.
    /// </summary>
    public static bool SkipMainMenu;

    /// <summary>
    /// Update has its own branch for Initializing, Initialized and Loading. Every other state,
    /// including Simming, Playing and AutoSaving, falls into the shared per-frame loop that ticks
    /// managers.
    /// </summary>
    public enum GameState { Empty, Initializing, Initialized, Reseting, CreatingMap, CreatingGame, Simming, Playing, Saving, Loading, AutoSaving }
    public string status { get; private set; }
    public void SetStatus(string status = null) { this.status = status; }
    /// <summary>
    /// Filled in Awake from the shaders array, keyed by each entry's name. A later entry with the
    /// same name replaces an earlier one.
    /// </summary>
    public Dictionary<string, Shader> unityShaders { get; private set; } = new Dictionary<string, Shader>();

    /// <summary>
    /// Assigned in Awake, so it stays null until this component has woken. The last instance to
    /// wake wins.
    /// </summary>
    public static ManagerBehavior Instance { get; private set; }
    public bool isIntro { get; private set; }
    public void SetIntro(bool isIntro) { this.isIntro = isIntro; }
    public bool isMainMenu { get; private set; }
    public void SetMainMenu(bool isMainMenu) { this.isMainMenu = isMainMenu; }
    public bool inCombat { get; private set; }
    public double lastInCombat { get; private set; }
    /// <summary>
    /// Callers must keep calling this to stay in combat, because Update clears inCombat once more
    /// than one realtime second has passed since lastInCombat. PropManager.BlueprintsToggled runs
    /// only on the transition into combat, not on every call.
    /// </summary>
    public void InCombat()
	{
        lastInCombat = Manager<TimeManager>.Instance.realtimeSeconds;
        if(!inCombat)
		{
            inCombat = true;
            Manager<PropManager>.Instance.BlueprintsToggled();
		}
	}

    public string filename { get; private set; }
    public GameState state { get; private set; }

    /// <summary>
    /// Number of full manager tick passes per frame while the state is Simming. Every other state
    /// uses one pass per frame.
    /// </summary>
    public const int SimSteps = 8;

    public const bool RequireValidMap = true;
    public const bool IsDebug = false;

    public void AddManager(BaseManager manager)
    {
        managers.Add(manager);
    }
    public void RemoveManager(BaseManager manager)
    {
        managers.Remove(manager);
    }

    /// <summary>
    /// Order matters: ticks, broadcasts, NewGame, map generation and staged initialization all run
    /// front to back. ClearMap, ResetGame and Destroy run back to front.
    /// </summary>
    public List<BaseManager> managers = new List<BaseManager>();

    public enum Prefab { Wood, CandleLight, TileHighlight, WallPost, Wall, LowWall, Floor, Terrain, Button, Window, Label, HorizontalGroup, VerticalGroup, Roof, Outline, Toggle, PortraitCamera, Image, WorldProgressBar, FloatingIcon, IconCamera, BloodFountain, Debris, ItemIcon, HealthBar, Water, Portrait, Padding, VerticalScroll, CellHighlight, TerrainCap, WallTorchLight, TorchLight, WorldText, WeaponTrail, ProjectileTrail, FirePitLight, AbilityIcon, EffectImage, Pawn, Editor, Slider, TileImage, PopupTriggerImage, ScrollView, Line, ClickableLabel, Panel, InputBox, IconButton, NeedBar, Scene, WorldIcon, Blank, ResearchProgress, WorldArrow, Highlight, Decal, Mask, Updates, Hotkey, TerrainSkirt, ImageButton, Sprite, GoToCursor, ColorButton }

    public enum EffectPrefab { None = -1, Sleeping, HookLand, CatpultProjectileInAir, CatpultProjectilePunch, CatpultProjectileExplode, Breach, MagicMissile, MagicMissileLand, BreacherAttackCast, BreacherAttack, BreacherAttackLand, SealbreaCast, SealbreaImpact, BreachOpened, BreachSealed, BreachEnemySpawned, HealingAura, ChimneySmoke }

    public enum InstanceColor { None = -1, Skin = 0, Edge = 1 }

    [Header("Other")]
    public UnityShader[] shaders;
    public List<GameObject> prefabs;
    public List<GameObject> effectPrefabs;
    /// <summary>
    /// Holds the saving screen pushed during an autosave. Together with saved and cleared it forms
    /// the stage machine that the tick loop advances while the state is AutoSaving.
    /// </summary>
    UISavingScene saveScene;
    bool saved;
    bool cleared;

    public Color outlineColor = OctoberUtils.WithAlpha(Color.black, .5f);

    public Color playerColor = new Color(0f, 0.9f, 1f);
    public Color serfColor = new Color(0f, 0.9f, 1f);
    public Color prisonerColor = new Color(0f, 0.9f, 1f);
    public Color neutralColor = new Color(1f, 0.9f, 0f);
    public Color enemyColor = new Color(1f, 0, 0f);

    public Color playerTacticalColorFrom = new Color(0f, 0.62f, 1f);
    public Color playerTacticalColorTo = new Color(0f, 0.05f, 1f);

    public Color neutralTacticalColorFrom = new Color(0.5f, 0.5f, 0.5f);
    public Color neutralTacticalColorTo = new Color(1f, 1f, 1f);

    public Color enemyTacticalColorFrom = new Color(1f, 0.31f, 0.0f);
    public Color enemyTacticalColorTo = new Color(1f, 0.0f, 0.34f);
    
    public Color textColor = Color.white;
    public Color disabledTextColor = Color.white;
    public Color clickableTextColor = Color.white;
    public Color headerTextColor = Color.white;
    public Color titleTextColor = Color.white;
    public Color updateTextColor = Color.white;

    /// <summary>
    /// Index of the manager whose staged initialization is in progress. It only increases, and once
    /// it reaches managers.Count, Initialize switches to its finishing branch.
    /// </summary>
    int managerIter;
    [Header("References")]
    public Canvas canvas;
    public GameObject gameUI;
    public RawImage outlines;
    public RectTransform selection;
    public UILayerElementBehavior inWorld;
    public UILayerElementBehavior center;
    public UILayerElementBehavior upperLeft;
    public UILayerElementBehavior upperCenter;
    public UILayerElementBehavior upperRightOuter;
    public UILayerElementBehavior upperRight;
    public UILayerElementBehavior upperMidRight;
    public UILayerElementBehavior bottomLeft;
    public UILayerElementBehavior bottomRightOuter;
    public UILayerElementBehavior bottomRight;
    public UILayerElementBehavior bottomMidRight;
    public UILayerElementBehavior bottomCenter;
    public UILayerElementBehavior scenes;
    public UILayerElementBehavior frontUpperLeft;
    public UILayerElementBehavior frontUpperCenter;
    public UILayerElementBehavior frontBottomLeft;
    public UILayerElementBehavior popups;
    public UISpriteBehavior fade;
    public GameObject letterbox;
    public GameObject throbber;
    public GameObject keyArt;
    public GameObject credits;
    public GameObject PrefabsParent;
    public GameObject AudioParent;
    public ReflectionProbe reflectionProbe;
    public ReflectionProbe[] reflectionCaptures;
    public VolumetricFogAndMist.VolumetricFog edge;
    public VolumetricFogAndMist.VolumetricFog clouds;
    public PostProcessLayer postLayer;
    public PostProcessVolume postVolume;
    public DeferredDecalsSystem decalSystem;
    public AudioMixer mixer;
    public Material BaseMaterial;
    public Shader InteractionPointShader;
    public Shader BaseShader;
    public Shader PropShader;
    public Shader PropBlueprintDepthShader;
    public Shader PropBlueprintShader;
    public Shader PartialShader;
    public Shader ItemShader;
    public Shader IconStampShader;
    public Shader CharacterShader;
    public Shader CharacterCosmeticShader;
    public Shader FireShader;
    public Shader FoliageShader;
    public Shader FlameShader;
    public Shader NullShader;
    public Shader CarpetShader;
    public Shader DynamicTableShader;
    public Shader EmblemShader;
    public Shader FlagShader;
    public Shader CursorShader;
    public Shader OutlineMeshShader;
    public Shader TerrainGatherableShader;
    public GameObject Overworld;
    public GameObject OverworldMap;
    public OverworldCamera OverworldCamera;
    public Material PortraitMaterial;
    public Material PropCategoryIconMaterial;
    public Shader ImageEffectShader;
    public Shader ImageEffectWriteAndIgnoreDepthShader;
    public Shader TerrainMiningShader;
    public GameObject SunRotator;
    public Light Skylight;
    public Light NightLight;
    public Sprite BlankSprite;
    public Texture BlackTexture;
    public Texture BlankTexture;
    public Texture WhiteTexture;
    public Texture CracksTexture;
    public Texture BloodTexture;
    public Texture StitchTexture;
    public Texture DefaultTerrainDetailsTexture;
    public Texture DefaultTerrainMaskTexture;
    public Texture DefaultTerrainMaskNormalsTexture;
    public TMP_FontAsset notoSerif;
    public Material notoSerifInWorld;
    public Material notoSerifLight;
    public Material notoSerifRegular;
    public TMP_FontAsset modernAntiqua;
    public TMP_FontAsset texturina;
    public Material texturinaMedium;
    public Material texturinaSemiBold;
    public TMP_FontAsset fastHand;
    public Texture xobermon;
    public Texture cornerGradiant;
    public Texture Borders4;
    public Texture BorderRemove;
    public Texture SampleEmblem;
    public Texture burningMask;
    public Texture burningScroll;
    public Texture burned;
    public Texture HighLowGradient;
    public Texture TerrainTiles;
    public Transform IconWorkspace;
    public Camera ItemIconCamera;
    public Camera PropIconCamera;
    public Color stockpileColor;
    public Color commandColor;
    public Color areaColor;
    public Color buildingColor;
    public Color roomColor;
    public Color zoneColor;
    public Color digColor;
    public Color experienceColor;
    public Color playerOpinionColor;
    public Color playerObedienceColor;
    public Color itemDurabilityColorDefault;
    public Color itemDurabilityColorWarning;
    public Color itemDurabilityColorCritical;
    public Color[] preferenceColors;
    public Color freeResearchColor;
    public Color researchedColor;
    public Color learningResearchColor;
    public Color availableResearchColor;
    public Color lockedResearchColor;
    public Color valueColor;
    public Color goodUIColor;
    public Color badUIColor;
    public Color buttonColor;
    public Color buttonDisabledColor;
    public Material decalMaterial;
    public Material noNormalsDecalMaterial;

    public AudioMixerGroup uiMixerGroup;
    public AudioMixerGroup sfxMixerGroup;
    public AudioMixerGroup ambientMixerGroup;

    public AudioSource[] musicSources;
    public AudioSource stingerSource;
    public AudioSource ambientSource;

    public Sprite logoSprite;
    public Sprite logoUncutSprite;
    public Sprite whiteNameSprite;
    public Sprite minusUISprite;
    public Sprite plusUISprite;
    public Sprite infinityUISprite;
    public Sprite crossUISprite;
    public Sprite tildeUISprite;
    public Sprite checkUISprite;
    public Sprite prioritizeUISprite;
    public Sprite filterUISprite;
    public Sprite configureUISprite;
    public Sprite lockUISprite;
    public Sprite removeUISprite;
    public Sprite expandClosedUISprite;
    public Sprite expandOpenedUISprite;
    public Texture2D dragCursor;

    /// <summary>
    /// Realtime deadline, in seconds since startup, for the next timed autosave. It is set to
    /// float.MaxValue when the autosave setting is zero or negative, which disables timed saves.
    /// </summary>
    float nextAutoSave;

    public void Awake()
    {
        Instance = this;

        // Builds the name-to-shader lookup before any manager is constructed.
        foreach (UnityShader us in shaders)
        {
            unityShaders[us.name] = us.shader;
        }

        // The -skipmenu flag is honoured only in development builds. The loop stops at the first
        // match.
        if (IncludeDebug)
		{
            var commands = System.Environment.GetCommandLineArgs();

            foreach (var t in commands)
            {
                if (t == "-skipmenu")
                {
                    SkipMainMenu = true;
                    break;
                }
            }
        }

        // The managers are constructed in a fixed sequence. Manager<T>.Instance lookups used
        // later, such as in the lines just below, rely on these constructions having run.
        new FileManager();
        new OctTypeManager();
        new OctSaveManager();
        new OctDatManager();
        new SettingsManager();
        new StatManager();
        new AudioManager();
        new FlowManager();
        new UIManager();
        new ListsManager();
        new ToolsManager();
        new ToastManager();
        new NotificationManager();
        new SelectionManager();
        new TimeManager();
        new AssetManager();
        new InformationManager();
        new FeelingManager();
        new HistoryManager();
        new PawnManager();
        new KingdomManager();
        new WaterManager();
        new PathingManager();
        new TerrainManager();
        new FoliageManager();
        new ItemManager();
        new PropManager();
        new BelongingsManager();
        new CommandManager();
        new ResearchManager();
        new VerbManager();
        new StatusEffectManager();
        new RoomManager();
        new BuildingManager();
        new AreaManager();
        new StockpileManager();
        new ZoneManager();
        new FarmingManager();
        new PortalManager();
        new CharacterManager();
        new FactionManager();
        new MomentManager();
        new DebrisManager();
        new FireManager();
        new WeatherManager();
        new MusicManager();
        new WantsManager();
        new ProjectileManager();
        new DecalManager();
        new AbilityManager();
        new EffectsManager();
        new ConversationManager();
        new CameraManager();
        new InputManager();
        new GeneratorManager();
        new CrisisManager();
        new PetitionManager();
        new TutorialManager();
        new TipsManager();
        new ObjectivesManager();
        new OverworldManager();
        new DioramaManager();
        new GrammarManager();
        new StrategyManager();
        new BreachManager();
        new LodgingManager();

        // These steps run after every manager is constructed, because they use
        // Manager<OctSaveManager> and Manager<UIManager>. The state becomes Initializing so that
        // Update starts the staged Initialize calls on the next frame.
        Manager<OctSaveManager>.Instance.AddSystemVersion("ProjectOctober v0.24.0");
        state = GameState.Initializing;
        clouds.updateId = 1;

        // The game starts in the main menu. Update's main-menu branch then limits Back handling to
        // popups, the settings window and credits.
        isMainMenu = true;
        Manager<UIManager>.Instance.PushScene<UIMenuScene>();
	}

    public void Start()
    {
        // Runs after every Awake, once the settings and audio managers exist. It pushes the five
        // stored audio levels out to their targets.
        Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Audio.Master");
        Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Audio.Music");
        Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Audio.UI");
        Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Audio.InWorld");
        Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Audio.Ambient");
    }

    public void AddAnimatedBehavior(ActorBehavior behavior)
    {
        animatedBehaviors.Add(behavior);
    }
    public void RemoveAnimatedBehavior(ActorBehavior behavior)
    {
        animatedBehaviors.Remove(behavior);
    }
    /// <summary>
    /// Update walks this list in reverse each frame, so an actor removing itself during
    /// UpdateAnimations does not skip or repeat another entry.
    /// </summary>
    public List<ActorBehavior> animatedBehaviors = new List<ActorBehavior>();

    /// <summary>
    /// This and the broadcast methods below follow one pattern. They call the same-named hook on
    /// every manager in list order, inside that manager's profiler marker, so the time spent shows
    /// up per manager.
    /// </summary>
    public void SelectionChanged()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.SelectionChanged();
            }
        }
    }

    public void LevelChanged()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.LevelChanged();
            }
        }
    }

    public void NewHour()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.NewHour();
            }
        }
    }
    public void NewDay()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.NewDay();
            }
        }
    }

    public void NewYear()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.NewYear();
            }
        }
    }

    public void NewSeason()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.NewSeason();
            }
        }
    }

    public void StripStartupSave()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.StripStartupSave();
            }
        }
    }

    /// <summary>
    /// Tiles whose floor has shifted and that still await broadcast. As a set, it reports a tile
    /// marked several times before the next flush only once.
    /// </summary>
    HashSet<TilePos> floorShifted = new HashSet<TilePos>();
    /// <summary>
    /// Only queues the tile. Managers hear about it when ApplyFloorShifts runs after each tick
    /// pass.
    /// </summary>
    public void FloorShifted(TilePos tilePos)
    {
        floorShifted.Add(tilePos);
    }

    /// <summary>
    /// Takes one tile at a time and breaks out of the foreach right after removing it, so the set
    /// is never changed while it is still being enumerated. The outer while then restarts
    /// enumeration. Tiles that a manager queues from inside its own FloorShifted hook are therefore
    /// also processed before this returns.
    /// </summary>
    public void ApplyFloorShifts()
    {
        while (floorShifted.Count > 0)
        {
            foreach (TilePos tilePos in floorShifted)
            {
                floorShifted.Remove(tilePos);
                foreach (BaseManager m in managers)
                {
                    using (m.profiler.Auto())
                    {
                        m.FloorShifted(tilePos);
                    }
                }
                break;
            }
        }
    }

    public void RoomUpdated(TilePos tilePos)
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.RoomUpdated(tilePos);
            }
        }
    }

    public void HomeUpdated(TilePos tilePos)
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.HomeUpdated(tilePos);
            }
        }
    }

    public void TileBlocked(TilePos tilePos)
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.TileBlocked(tilePos);
            }
        }
    }

    public void TerrainRemoved(TilePos tilePos)
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.TerrainRemoved(tilePos);
            }
        }
    }

    public void ResearchChanged()
    {
        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.ResearchChanged();
            }
        }
    }

    /// <summary>
    /// Each call makes progress on at most one manager and returns false until every manager is
    /// done. BeginInitialization is called only while that manager is not yet initializing. Its
    /// Initialize is retried on later frames until it returns true, at which point Initialized is
    /// called and the index moves on. For example, with three managers where the second needs two
    /// calls, true is returned on the fifth call.
    /// </summary>
    public bool Initialize()
    {
        if (managerIter < managers.Count)
        {
            if (!managers[managerIter].initializing)
            {
                managers[managerIter].BeginInitialization();
            }
            if (managers[managerIter].Initialize())
            {
                managers[managerIter].Initialized();
                managerIter += 1;
            }
            return false;
        }
        else
        {
            // Runs once, after all managers report initialized. It binds global shader textures
            // that any shader can sample.
            Shader.SetGlobalTexture("_HighLowGradient", HighLowGradient);
            Shader.SetGlobalTexture("_BurnedTexture", burned);
            Shader.SetGlobalTexture("_BurningMaskTexture", burningMask);
            Shader.SetGlobalTexture("_BurningScrollTexture", burningScroll);

            // Registers three debug tool entries. Exception logs a test exception. Save Debug
            // saves with the debug dump. Save Startup strips startup data first and then saves
            // with the startup suffix and flag.
            var test = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Exception");
            test.SetModal(false);
            test.AddActivatedCallback(() => { DebugException(); });

            var saveRoot = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Save");
            test = new TabToolEntry(Manager<ToolsManager>.Instance.debug, saveRoot, null, "Save Debug");
            test.SetModal(false);
            test.AddActivatedCallback(() => { SaveGame(out var _, null, false, true); });

            test = new TabToolEntry(Manager<ToolsManager>.Instance.debug, saveRoot, null, "Save Startup");
            test.SetModal(false);
            test.AddActivatedCallback(() => { StripStartupSave(); SaveGame(out var _, "startup", true, true); });

            Debug.Log("End Initialize: " + Time.realtimeSinceStartup);
            // Update's Initialized branch does nothing, so the game stays idle here until NewGame
            // or LoadGame changes the state.
            state = GameState.Initialized;

            return true;
        }
    }

    /// <summary>
    /// Returns goodUIColor for any positive delta and badUIColor for any negative one. Only an
    /// exact zero gets white, so 0.001 is good and -0.001 is bad.
    /// </summary>
    public Color GoodBadOrNeutralColor(float delta)
    {
        if (delta > 0)
        {
            return goodUIColor;
        }
        if (delta < 0)
        {
            return badUIColor;
        }
        return Color.white;
    }

    /// <summary>
    /// Resets everything, then lets each manager set up a new game while the state is CreatingGame.
    /// It ends in Simming with TimeManager simming on. Update then ticks eight passes per frame
    /// until the spring-of-year-one condition triggers map generation.
    /// </summary>
    public void NewGame()
    {
        ResetGame();
        state = GameState.CreatingGame;

        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.NewGame();
            }
        }

        state = GameState.Simming;
        Manager<TimeManager>.Instance.SetSimming(true);
    }

    /// <summary>
    /// Ends simming. Each manager's StartPlaying hook runs only after the state is Playing and
    /// TimeManager has stopped simming.
    /// </summary>
    public void StartPlaying()
	{
        state = GameState.Playing;
        Manager<TimeManager>.Instance.SetSimming(false);

        foreach (BaseManager m in managers)
        {
            using (m.profiler.Auto())
            {
                m.StartPlaying();
            }
        }
    }

    public void DebugException()
    {
        Debug.LogException(new System.Exception("Test!"));
	}

    /// <summary>
    /// Returns the game to an empty world. lastInCombat is reset to 0, which makes the
    /// tactical-view term collapse to zero once realtime passes one second.
    /// </summary>
    public void ResetGame()
    {
        isMainMenu = false;
        lastInCombat = 0;
        state = GameState.Reseting;

        // The disposable scope returned by KingdomManager stays open for the whole reset loop. It
        // is disposed when the using block exits, even if a manager throws.
        using (Manager<KingdomManager>.Instance.BlockOpinionBasedTransfers())
        {
            // Walks managers from last to first, the reverse of tick order. Each manager clears
            // its map and then resets, before the next one does.
            for (int impl = managers.Count - 1; impl >= 0; impl -= 1)
            {
                managers[impl].ClearMap();
                managers[impl].ResetGame();
            }
        }

        state = GameState.Empty;

        // Drops queued floor shifts from the old world so they are not broadcast into the next
        // one.
        floorShifted.Clear();

        ResetAutoSaveTimer();
    }

    /// <summary>
    /// Resets the world, then starts a staged load. If BeginLoad reports failure right away, it
    /// falls back to NewGame and leaves filename unchanged. Otherwise the state stays Loading and
    /// Update calls UpdateLoading each frame until the load finishes.
    /// </summary>
    public void LoadGame(string filename, string path = null)
    {
        ResetGame();
        state = GameState.Loading;
        if(Manager<OctSaveManager>.Instance.BeginLoad(filename, path) == LoadingResult.Failed)
        {
            NewGame();
            return;
        }
        this.filename = filename;
    }

    /// <summary>
    /// The setting is in minutes. A value of 5 sets the deadline 300 realtime seconds from now, and
    /// 0 or less sets float.MaxValue so the timer never fires.
    /// </summary>
    public void ResetAutoSaveTimer()
	{
        float autoSaveDuration = Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.Saves.AutoSave");
        if (autoSaveDuration > 0)
        {
            nextAutoSave = Time.realtimeSinceStartup + (autoSaveDuration * 60.0f);
        }
        else
		{
            nextAutoSave = float.MaxValue;
		}
    }

    /// <summary>
    /// Only arms the autosave. The work happens over later frames in the tick loop, which advances
    /// one stage per pass: showing the saving screen, saving, a spare pass, then closing and
    /// returning to Playing.
    /// </summary>
    public void AutoSave()
    {
        state = GameState.AutoSaving;
        saved = false;
        cleared = false;
    }

    /// <summary>
    /// Managers are notified and filename is updated only when OctSaveManager reports that a save
    /// happened. The debug dump also runs only in that case. The result is passed back so callers
    /// can tell whether anything was written.
    /// </summary>
    public bool SaveGame(out string filename, string suffix = null, bool startup = false, bool debug = false)
    {
        bool performed = Manager<OctSaveManager>.Instance.Save(out filename, suffix, startup);
        if(performed)
        {
            if (debug)
            {
                Manager<OctSaveManager>.Instance.SaveDebug(startup);
            }
            foreach (BaseManager m in ManagerBehavior.Instance.managers)
            {
                m.SaveGame(filename);
            }
            this.filename = filename;
        }
        return performed;
    }

    /// <summary>
    /// Advances the staged load by one step. On failure it resets and starts a new game instead. On
    /// completion it runs a full reachability query before the GameLoaded hooks, so managers see
    /// up-to-date reachability, and then switches to Playing.
    /// </summary>
    LoadingResult UpdateLoading()
    {
        LoadingResult result = Manager<OctSaveManager>.Instance.Load();

        if (result == LoadingResult.Failed)
        {
            ResetGame();
            NewGame();
        }
        else if (result == LoadingResult.Complete)
        {
            Manager<PathingManager>.Instance.PerformReachabilityQuery(int.MaxValue);
            foreach (BaseManager m in managers)
            {
                using (m.profiler.Auto())
                {
                    m.GameLoaded(filename);
                }
            }
            state = GameState.Playing;
        }
        return result;
    }

    /// <summary>
    /// Waits until the end of the current frame before clearing the shared pointer-enter target, so
    /// input handling for this frame still sees it.
    /// </summary>
    IEnumerator ClearTargetAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        UIElementBehavior.eventData.pointerEnter = null;
        yield return null;
    }
    
    public void ClearPointerTarget()
    {
        StartCoroutine(ClearTargetAtEndOfFrame());
    }

    /// <summary>
    /// Sets quitting first so code reacting to the teardown can tell it apart from a normal reset.
    /// Managers are reset and then destroyed in reverse list order.
    /// </summary>
    void OnApplicationQuit()
    {
        quitting = true;

        ResetGame();

        for (int impl = managers.Count - 1; impl >= 0; impl -= 1)
        {
            managers[impl].Destroy();
        }
    }

    public bool quitting { get; private set; }

    public void Update()
    {
        // In non-development builds the whole update, including manager ticks, pauses while a user
        // report is being created.
        if (!IncludeDebug && UserReportingScript.Instance.isCreatingUserReport)
		{
            return;
		}

        switch (state)
        {
            case GameState.Initializing:
                Initialize();
                break;
            case GameState.Initialized:
                break;
            case GameState.Loading:
                UpdateLoading();
                break;
            default:
                // The tactical view fades out over one second after the last InCombat call. For
                // example, 0.25 s since lastInCombat gives 1 - 0.25 = 0.75, and 2 s or more gives
                // 0.
                Shader.SetGlobalFloat("_TacticalView", 1 - Mathf.Clamp((float)(Manager<TimeManager>.Instance.realtimeSeconds - lastInCombat), 0, 1));

                if (!isMainMenu)
				{
                    // One Back press performs at most one action, tried in priority order: popups,
                    // conversation, tool navigation, escape-closable windows, the top window
                    // scene, the selection, an open menu, the third-person cursor.
                    // allBackActionsTried turns false once an action is taken, and only if none
                    // applies does the menu open.
                    if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.UI.Back"))
                    {
                        bool allBackActionsTried = true;

                        if (Manager<UIManager>.Instance.popupStack.Count > 0)
                        {
                            Manager<UIManager>.Instance.ClosePopups();
                            allBackActionsTried = false;
                        }

                        if (allBackActionsTried && Manager<ConversationManager>.Instance.inConversation)
                        {
                            Manager<ConversationManager>.Instance.EndConversation();
                            allBackActionsTried = false;
                        }

                        // With an active tab tool entry, Back steps up the entry tree. If neither
                        // step-up path handles it, for instance when uiTabToolEntries is null, the
                        // tools are deactivated instead.
                        if (allBackActionsTried && Manager<ToolsManager>.Instance.root.activeChild != null)
                        {
                            if (Manager<ToolsManager>.Instance.root.activeChild as TabTool is TabTool tabtool && tabtool.activeEntry != null)
                            {
                                // A leaf entry (no children) jumps to its parent's parent,
                                // skipping the group that contains it. An entry with children
                                // moves only to its own parent.
                                if (tabtool.activeEntry.children == null)
                                {
                                    if (tabtool.activeEntry.parent != null)
                                    {
                                        tabtool.SetActiveEntry(tabtool.activeEntry.parent.parent);
                                        if (Manager<ToolsManager>.Instance.uiTabToolEntries != null)
                                        {
                                            Manager<ToolsManager>.Instance.uiTabToolEntries.UpdateList();
                                            allBackActionsTried = false;
                                        }
                                    }
                                }
                                else
                                {
                                    tabtool.SetActiveEntry(tabtool.activeEntry.parent);
                                    if (Manager<ToolsManager>.Instance.uiTabToolEntries != null)
                                    {
                                        Manager<ToolsManager>.Instance.uiTabToolEntries.UpdateList();
                                        allBackActionsTried = false;
                                    }
                                }
                            }

                            if (allBackActionsTried)
                            {
                                Manager<ToolsManager>.Instance.DeactivateAll();
                                allBackActionsTried = false;
                            }
                        }

                        if (allBackActionsTried && Instance.center.GetComponentInChildren<UIWindowBehavior>() != null)
                        {
                            UIWindowBehavior[] windows = Instance.center.GetComponentsInChildren<UIWindowBehavior>();
                            // Scans from the last child found, closing only the first window that
                            // allows closing by escape, so a single press closes one window.
                            for (int i = windows.Length - 1; i >= 0; i--)
                            {
                                if (windows[i].escapeCloses)
                                {
                                    windows[i].Close();
                                    allBackActionsTried = false;
                                    break;
                                }
                            }
                        }

                        if (allBackActionsTried && Manager<UIManager>.Instance.sceneStack.Count > 0 && Manager<UIManager>.Instance.sceneStack[Manager<UIManager>.Instance.sceneStack.Count - 1] is UIWindowScene windowScene)
                        {
                            windowScene.Close();
                            allBackActionsTried = false;
                        }

                        // The selection is cleared only when propertiesInFront is zero.
                        if (allBackActionsTried && Manager<SelectionManager>.Instance.selected.Count > 0 && Manager<SelectionManager>.Instance.propertiesInFront == 0)
                        {
                            Manager<SelectionManager>.Instance.ClearSelection(true);
                            allBackActionsTried = false;
                        }

                        // With the menu scene already open, Back is consumed here without doing
                        // anything, so the final step below does not push a second menu.
                        if (allBackActionsTried && Manager<UIManager>.Instance.sceneStack.Count > 0 && Manager<UIManager>.Instance.GetScene<UIMenuScene>() != null)
                        {
                            allBackActionsTried = false;
                        }

                        if (allBackActionsTried && Manager<CameraManager>.Instance.thirdPersonTarget != null && Manager<CameraManager>.Instance.thirdPersonCursor)
                        {
                            Manager<CameraManager>.Instance.SetThirdPersonCursor(false);
                            allBackActionsTried = false;
                        }

                        if (allBackActionsTried)
                        {
                            Manager<UIManager>.Instance.PushScene<UIMenuScene>();
                        }
                    }

                    // Autosaves, timed or from the hotkey, start only when the UI layer is
                    // visible, no capture mode or cinematic is active, and no scene or popup is
                    // open. Either trigger restarts the timer.
                    if (Manager<PropManager>.Instance.IsVisible("UI") && !Manager<CameraManager>.Instance.captureMode && Manager<UIManager>.Instance.sceneStack.Count == 0 && Manager<UIManager>.Instance.popupStack.Count == 0 && !Manager<CameraManager>.Instance.cinematic)
                    {
                        if (Time.realtimeSinceStartup > nextAutoSave)
                        {
                            ResetAutoSaveTimer();
                            AutoSave();
                        }

                        if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.AutoSave"))
                        {
                            ResetAutoSaveTimer();
                            AutoSave();
                        }
                    }
                }
                else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.UI.Back"))
                {
                    // In the main menu, Back only closes popups, a settings window on top of the
                    // scene stack, or the credits scene.
                    bool allBackActionsTried = true;

                    if (Manager<UIManager>.Instance.popupStack.Count > 0)
                    {
                        Manager<UIManager>.Instance.ClosePopups();
                        allBackActionsTried = false;
                    }

                    if (allBackActionsTried && Manager<UIManager>.Instance.sceneStack.Count > 0 && Manager<UIManager>.Instance.sceneStack[Manager<UIManager>.Instance.sceneStack.Count - 1] is UIWindowScene windowScene && windowScene.window.contents is UISettingsWindowContents)
                    {
                        windowScene.Close();
                    }

                    if (allBackActionsTried && Manager<UIManager>.Instance.sceneStack.Count > 0 && Manager<UIManager>.Instance.GetScene<UICreditsScene>() is UICreditsScene CreditsScene)
                    {
                        CreditsScene.Close();
                        allBackActionsTried = false;
                    }
                }

                // Leaves combat once more than one realtime second has passed since the last
                // InCombat call, toggling blueprints back.
                if (inCombat && Manager<TimeManager>.Instance.realtimeSeconds > lastInCombat + 1)
                {
                    inCombat = false;
                    Manager<PropManager>.Instance.BlueprintsToggled();
                }

                // While simming, each frame runs SimSteps passes. Each pass ticks every manager,
                // flushes floor shifts and checks for autosave or map generation.
                int simSteps = state == GameState.Simming ? SimSteps : 1;
                for (int s = 0; s < simSteps; s++)
                {
                    foreach (BaseManager m in managers)
                    {
                        var profiling = m.profiler.Auto();
                        try
                        {
                            // Each manager receives the game time elapsed since its own last tick,
                            // so a manager whose lastTick was set elsewhere still gets the correct
                            // delta.
                            m.Tick((float)(Manager<TimeManager>.Instance.seconds - m.lastTick));
                            m.SetLastTick(Manager<TimeManager>.Instance.seconds);
                        }
                        finally
                        {
                            profiling.Dispose();
                        }
                    }
                    ApplyFloorShifts();

                    // Advances the autosave by one stage per pass. When no saving scene is held it
                    // pushes one. Next pass it saves with the Auto suffix and trims old autosaves.
                    // Then it marks the cleared stage. Finally it closes the scene and returns to
                    // Playing.
                    if (state == GameState.AutoSaving)
                    {
                        if (saveScene == null)
                        {
                            saveScene = Manager<UIManager>.Instance.PushScene<UISavingScene>();
                        }
                        else if (!saved)
                        {
                            saved = true;
                            SaveGame(out string _, "Auto");
                            Manager<OctSaveManager>.Instance.ClampAutosaves();
                        }
                        else if (!cleared)
                        {
                            cleared = true;
                        }
                        else
                        {
                            saveScene.Close();
                            state = GameState.Playing;
                        }
                    }
                    else if (state == GameState.Simming && (isMainMenu || Manager<TimeManager>.Instance.SecondsFromStartOfWorld() >= new TimeStamp(25f * TimeManager.SecondsPerYear)) && Manager<TimeManager>.Instance.season == "Spring" && Manager<TimeManager>.Instance.cycleYear == 1 && Manager<TimeManager>.Instance.day == 2 && Manager<TimeManager>.Instance.hour >= 6)
                    {
                        // Map generation starts once the sim reaches spring of cycle year 1, day
                        // 2, from 06:00. Outside the main menu it also requires at least 25 years
                        // of world time. The loop regenerates until the reachability query reports
                        // at least 256 reachable tiles.
                        bool RequestedMapAllGood = true;
                        do
                        {
                            state = GameState.CreatingMap;
                            foreach (BaseManager m in managers)
                            {
                                var profiling = m.profiler.Auto();
                                try
                                {
                                    m.GenerateMap();
                                }
                                finally
                                {
                                    profiling.Dispose();
                                }
                            }

                            Manager<PathingManager>.Instance.PerformReachabilityQuery(int.MaxValue);

                            RequestedMapAllGood = Manager<PathingManager>.Instance.lastReachableCount >= 256;
                            if (RequestedMapAllGood)
                            {
                                break;
                            }
                            // A rejected map is cleared by every manager in reverse list order
                            // before the next attempt.
                            for (int n = managers.Count - 1; n >= 0; n -= 1)
                            {
                                managers[n].ClearMap();
                            }

                        } while (!RequestedMapAllGood);




                        // Once the map is accepted, the player party is created and the intro is
                        // shown unless in the main menu or SkipIntro is set. This break leaves the
                        // sim-step loop, so no further passes run this frame after StartPlaying.
                        Manager<KingdomManager>.Instance.GeneratePlayerParty();
                        if (!isMainMenu && !KingdomManager.SkipIntro)
                        {
                            Manager<KingdomManager>.Instance.ShowIntro();
                        }
                        StartPlaying();
                        break;
                    }
                }

                // Runs after all ticks for the frame, in reverse so that entries removed during
                // the call do not disturb the walk.
                for (int i = animatedBehaviors.Count - 1; i >= 0; i--)
                {
                    animatedBehaviors[i].UpdateAnimations();
                }
                break;
        }
    }
}

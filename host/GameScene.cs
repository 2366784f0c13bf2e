// Unity's part for this game: the scene's objects, wired as the Unity editor would have them (art as blank placeholders), and the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Knife.DeferredDecals;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Prefab = ManagerBehavior.Prefab;

/// <summary>
/// Builds the game's scene as Unity loads it: every object starts inactive, its serialized fields are filled, then the
/// objects are activated in order, ManagerBehavior last, so each Awake sees its fields and the other objects' statics.
/// </summary>
public static class GameScene
{
	static readonly Type[] Clickable = { typeof(Image), typeof(UIAnimationController), typeof(UIClickableBehavior) };
	static Transform canvas, world;

	/// <summary>Makes the scene and wakes it (ManagerBehavior.Awake creates the managers and the menu scene).</summary>
	public static ManagerBehavior Build(string persistentDataPath = null)
	{
		EngineLoop.Reset();
		// Unity starts each play in a fresh domain: the terrain's mask and details counters (static, one index per
		// TerrainManager's defaults, into arrays of 16) start again, else the 17th game in one process throws.
		foreach (var type in new[] { typeof(TerrainMask), typeof(TerrainDetails) })
			type.GetField("nextIndex", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
		Application.isQuitRequested = false;
		Application.dataPath = SourceFolder();
		if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
		RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural"));

		var roots = new List<GameObject>();
		GameObject Root(string name, bool ui, params Type[] types) { var g = New(name, null, ui, types); roots.Add(g); return g; }
		Root("EventSystem", false, typeof(EventSystem));
		canvas = Root("Canvas", true, typeof(Canvas), typeof(CanvasScaler)).transform;
		((RectTransform)canvas).sizeDelta = new Vector2(Screen.width, Screen.height);
		world = Root("World", false).transform;
		var camera = New("Camera", Root("CameraRig", false).transform, false, typeof(Camera), typeof(GlowOverlay), typeof(CameraController), typeof(CloudPass));
		Root("PhotoBooth", false, typeof(PhotoBooth));
		Root("IconsBehavior", false, typeof(IconsBehavior));
		var booth = Root("DioramaBooth", false, typeof(DioramaBooth)).GetComponent<DioramaBooth>();
		Torchlight(booth, camera);
		IntroDiorama(booth);
		var holder = New("Prefabs", null, false).transform; // stays inactive: prefabs never wake, their clones do
		var mb = Root("ManagerBehavior", false, typeof(ManagerBehavior)).GetComponent<ManagerBehavior>();

		mb.canvas = canvas.GetComponent<Canvas>();
		mb.shaders = new UnityShader[0];
		mb.preferenceColors = Enumerable.Repeat(Color.white, 5).ToArray();
		mb.prefabs = Enum.GetValues(typeof(Prefab)).Cast<Prefab>().Select(p => MakePrefab(holder, p)).ToList();
		mb.effectPrefabs = Enum.GetNames(typeof(ManagerBehavior.EffectPrefab)).Skip(1).Select(n => New(n, holder, false)).ToList();
		mb.PrefabsParent = holder.gameObject; // the models the data loads wait there, out of the world, for their clones
		mb.gameUI = New("gameUI", canvas, true);
		mb.letterbox = New("letterbox", canvas, true);
		mb.throbber = New("throbber", canvas, true);
		mb.credits = New("credits", canvas, true, typeof(UIAnimationController));
		mb.keyArt = New("keyArt", canvas, true, typeof(PlayableDirector));
		mb.OverworldMap = Shown(New("OverworldMap", world, false));
		var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
		profile.settings.AddRange(new PostProcessEffectSettings[] { ScriptableObject.CreateInstance<DepthOfField>(), ScriptableObject.CreateInstance<Vignette>(), ScriptableObject.CreateInstance<AmbientOcclusion>() });
		mb.postVolume = New("postVolume", world, false, typeof(PostProcessVolume)).GetComponent<PostProcessVolume>();
		mb.postVolume.sharedProfile = profile;
		Fill(mb);
		foreach (var layer in canvas.GetComponentsInChildren<UILayerElementBehavior>(true)) Stretch(layer.transform);

		var controller = camera.GetComponent<CameraController>();
		controller.decalSystem = mb.decalSystem;
		controller.edge = mb.edge;
		controller.clouds = mb.clouds;
		camera.GetComponent<CloudPass>().cloudDome = Shown(New("cloudDome", world, false));
		foreach (var root in roots)
			foreach (var c in root.transform.GetComponentsInChildren<Component>(true)) Fill(c);

		foreach (var root in roots) root.SetActive(true);
		return mb;
	}

	/// <summary>Runs frames of deltaTime seconds until done() holds or maxFrames have run; returns the frames run.</summary>
	public static int RunUntil(Func<bool> done, int maxFrames, float deltaTime = 1f / 30f)
	{
		int frames = 0;
		for (; frames < maxFrames && !done(); frames++) EngineLoop.Step(deltaTime);
		return frames;
	}

	/// <summary>The shown clickable labels (menu entries and the like) that take clicks now.</summary>
	public static IEnumerable<UIClickableLabelBehavior> Clickables() =>
		canvas.GetComponentsInChildren<UIClickableLabelBehavior>().Where(l => l.textMesh.raycastTarget);

	/// <summary>The shown clickable label with this text that takes clicks now, or null: call LeftClick on it as a player would.</summary>
	public static UIClickableLabelBehavior FindClickable(string text) => Clickables().FirstOrDefault(l => l.GetText() == text);

	// The one example state machine (a diorama's graph is scene content, PlayMaker's part): the diorama "Torchlight",
	// which the data's Diorama Oct.Dioramas.Torchlight names and its scriptable conversation drives by the events LIGHT
	// and DARKEN. Idle -LIGHT-> Dusk (ambient colour, camera clear; FINISHED) -> Lit (ambient audio, the ruler's
	// animation, his torch lit and drawn, an effect, a UI sound) -DARKEN-> Dark (audio cleared, torch out and stowed,
	// effect stopped).
	static void Torchlight(DioramaBooth booth, GameObject camera)
	{
		var diorama = New("Torchlight", booth.transform, false, typeof(UnityDiorama), typeof(DioramaBehavior), typeof(PlayMakerFSM));
		diorama.GetComponent<UnityDiorama>().name = "Torchlight";
		booth.unityDioramas.Add(diorama.GetComponent<UnityDiorama>());
		New("Camera", diorama.transform, false).transform.localPosition = new Vector3(0f, 1.5f, 4f);
		New("Keeper", diorama.transform, false);
		var fsm = diorama.GetComponent<PlayMakerFSM>().Fsm;
		FsmGameObject Var(string name, GameObject value = null)
		{
			var v = new FsmGameObject { Name = name, Value = value };
			fsm.Variables.GameObjectVariables.Add(v);
			return v;
		}
		FsmState State(string name, string onEvent, string to, params FsmStateAction[] actions)
		{
			var state = new FsmState { Name = name };
			state.Actions.AddRange(actions);
			if (onEvent != null) state.Transitions.Add(new FsmTransition { EventName = onEvent, ToState = to });
			fsm.States.Add(state);
			return state;
		}
		Var("Scene");
		var fire = Var("Fire", New("Fire", diorama.transform, false));
		var effect = Var("Effect");
		var view = new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = Var("View", camera) };
		fsm.StartState = "Idle";
		State("Idle", "LIGHT", "Dusk");
		State("Dusk", "FINISHED", "Lit",
			new SetAmbientColor { color = new Color(0.3f, 0.2f, 0.1f), everyFrame = false },
			new SetCameraClear { clear = new FsmEnum { Value = CameraClearFlags.SolidColor }, color = Color.black, gameObject = view, everyFrame = false });
		State("Lit", "DARKEN", "Dark",
			new PlayDioramaAmbientAudio { handle = "Oct.Audio.Torchlight.Crackle" },
			new PlayDioramaCharacterAnimation { key = "ruler", animation = "Armature|Torchlight", randomTime = false },
			new UpdateDioramaCharacterTorch { key = "ruler", lit = true, drawn = true },
			new PlayOctEffect { id = "Oct.Effects.Embers", parent = fire, variable = new FsmVar(effect) },
			new PlayUISound { handle = "Oct.Audio.Torchlight.Strike", volume = 1f });
		State("Dark", null, null,
			new StopDioramaAmbientAudio(),
			new UpdateDioramaCharacterTorch { key = "ruler", lit = false, drawn = false },
			new StopOctEffect { gameObject = effect });
	}

	// The intro's diorama as the scene keeps it under the booth, inactive and away from the map: four places for the
	// party in a row, the camera facing them and the anchor of the ruler popup above them.
	static void IntroDiorama(DioramaBooth booth)
	{
		var g = New("Intro", booth.transform, false, typeof(UnityDiorama), typeof(IntroDioramaBehavior));
		g.SetActive(false);
		g.transform.position = new Vector3(-1000f, 0f, -1000f);
		for (int i = 1; i <= 4; i++) New("Pawn" + i, g.transform, false).transform.localPosition = new Vector3(i * 1.5f - 3.75f, 0f, 0f);
		New("Camera", g.transform, false).transform.localPosition = new Vector3(0f, 1f, -6f);
		New("UI", g.transform, false).transform.localPosition = new Vector3(0f, 2f, 0f);
		var diorama = g.GetComponent<UnityDiorama>();
		diorama.name = "Intro";
		booth.unityDioramas.Add(diorama);
	}

	// The repo's src/ folder (Unity's Assets folder): the folder holding Game.csproj, found upward from the program.
	static string SourceFolder()
	{
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "src", "Game.csproj"))) return Path.Combine(dir.FullName, "src").Replace('\\', '/');
		throw new DirectoryNotFoundException("no src/Game.csproj above " + AppContext.BaseDirectory);
	}

	// A GameObject under parent (or an inactive root) with these components; UI objects get a RectTransform first.
	static GameObject New(string name, Transform parent, bool ui, params Type[] types)
	{
		var g = new GameObject(name);
		if (parent == null) g.SetActive(false);
		if (ui) g.AddComponent<RectTransform>();
		g.transform.SetParent(parent, false);
		foreach (var t in types) g.AddComponent(t);
		return g;
	}

	// A mesh with a blank material, for prefabs whose renderer the code reads back.
	static GameObject Shown(GameObject g)
	{
		g.AddComponent<MeshFilter>();
		g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
		return g;
	}

	static void Stretch(Transform t)
	{
		var rt = (RectTransform)t;
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.sizeDelta = Vector2.zero;
	}

	// ManagerBehavior.prefabs[p]: the components the code reads back from it (startup-and-jobs.md §1.2).
	static GameObject MakePrefab(Transform holder, Prefab p)
	{
		GameObject Ui(params Type[] types) => New(p.ToString(), holder, true, types.Append(typeof(LayoutElement)).ToArray());
		GameObject World(params Type[] types) => New(p.ToString(), holder, false, types);
		GameObject g;
		switch (p)
		{
			case Prefab.CandleLight: case Prefab.WallTorchLight: case Prefab.TorchLight: case Prefab.FirePitLight: g = World(typeof(Light)); break;
			case Prefab.TileHighlight: case Prefab.EffectImage: case Prefab.TileImage: g = Shown(World()); break;
			case Prefab.Outline: g = Shown(World(typeof(MeshCollider))); break; // zones and stockpiles are clicked on their outline's collision mesh
			case Prefab.WallPost: g = World(typeof(PropBehavior)); Shown(New("post", g.transform, false)); break;
			case Prefab.Terrain: case Prefab.TerrainCap: case Prefab.TerrainSkirt: g = Shown(World(typeof(MeshCollider), typeof(TerrainBehavior))); break;
			case Prefab.Water: g = Shown(World(typeof(WaterBehavior))); break;
			case Prefab.Pawn: g = Shown(World(typeof(PawnBehavior))); break;
			case Prefab.PortraitCamera: g = World(typeof(Camera), typeof(PortraitCamera)); break;
			case Prefab.IconCamera: g = World(typeof(Camera)); break;
			case Prefab.Editor: g = World(); New("previewCamera", g.transform, false, typeof(Camera)); break;
			case Prefab.WeaponTrail: case Prefab.ProjectileTrail: g = World(typeof(Ara.AraTrail)); break;
			case Prefab.Decal: g = World(typeof(Decal), typeof(DecalBehavior)); break;
			case Prefab.Button: g = Ui(Clickable.Prepend(typeof(UIButtonBehavior)).ToArray()); break;
			case Prefab.Toggle: g = Ui(Clickable.Prepend(typeof(UIToggleBehavior)).ToArray()); break;
			case Prefab.IconButton: g = Ui(Clickable.Prepend(typeof(UIIconButtonBehavior)).ToArray()); break;
			case Prefab.ColorButton: g = Ui(Clickable.Prepend(typeof(UIColorButtonBehavior)).ToArray()); break;
			case Prefab.ClickableLabel: g = Ui(typeof(UIClickableLabelBehavior), typeof(UIAnimationController), typeof(UIClickableBehavior)); break;
			case Prefab.AbilityIcon: g = Ui(typeof(UIAbilityIcon), typeof(UIAnimationController), typeof(UIClickableBehavior)); break;
			case Prefab.Window: g = Ui(typeof(UIWindowBehavior), typeof(Image), typeof(UIAnimationController), typeof(VerticalLayoutGroup)); break;
			case Prefab.Panel: g = Ui(typeof(UIPanelBehavior), typeof(Image), typeof(VerticalLayoutGroup)); break;
			case Prefab.Padding: g = Ui(typeof(UIPaddingBehavior), typeof(Image), typeof(HorizontalLayoutGroup)); break;
			case Prefab.HorizontalGroup: g = Ui(typeof(UILayoutBehavior), typeof(HorizontalLayoutGroup)); break;
			case Prefab.VerticalGroup: g = Ui(typeof(UILayoutBehavior), typeof(VerticalLayoutGroup)); break;
			case Prefab.VerticalScroll: // its arrows' container is the child, not the list's own LayoutElement (hiding the arrows hid the list)
				g = Ui(typeof(UIVerticalScrollList), typeof(HorizontalLayoutGroup));
				g.GetComponent<UIVerticalScrollList>().arrowContainer = New("arrowContainer", g.transform, true, typeof(LayoutElement)).GetComponent<LayoutElement>();
				break;
			case Prefab.Slider: g = Ui(typeof(UISliderBehavior), typeof(Slider)); break;
			case Prefab.Line: g = Ui(typeof(UILineBehavior), typeof(Image)); break;
			case Prefab.Scene: g = Ui(typeof(Image), typeof(UIAnimationController)); Stretch(g.transform); break;
			case Prefab.WorldIcon: g = Ui(); New("image", g.transform, true, typeof(RawImage)); break;
			case Prefab.Label: g = Ui(typeof(UILabelBehavior)); break;
			case Prefab.Image: g = Ui(typeof(UIImageBehavior)); break;
			case Prefab.WorldProgressBar: g = Ui(typeof(UIWorldProgressBarBehavior)); break;
			case Prefab.FloatingIcon: g = Ui(typeof(UIFloatingIconBehavior)); break;
			case Prefab.ItemIcon: g = Ui(typeof(UIItemIconBehavior)); break;
			case Prefab.HealthBar: g = Ui(typeof(UIHealthBarBehavior)); break;
			case Prefab.Portrait: g = Ui(typeof(UIPortraitBehavior)); break;
			case Prefab.WorldText: g = Ui(typeof(UIWorldText)); break;
			case Prefab.PopupTriggerImage: g = Ui(typeof(UIPopupTriggerIconBehavior)); break;
			case Prefab.ScrollView: g = Ui(typeof(UIScrollView)); break;
			case Prefab.InputBox: g = Ui(typeof(UIInputBoxBehavior)); break;
			case Prefab.NeedBar: g = Ui(typeof(UINeedBar)); break;
			case Prefab.Blank: g = Ui(typeof(UIElementBehavior)); break;
			case Prefab.ResearchProgress: g = Ui(typeof(UIResearchProgressBehavior)); break;
			case Prefab.WorldArrow: g = Ui(typeof(UIWorldArrowBehavior)); break;
			case Prefab.Highlight: g = Ui(typeof(UIHighlightBehavior)); break;
			case Prefab.Mask: g = Ui(typeof(UIElementBaseBehavior)); break;
			case Prefab.Updates: g = Ui(typeof(UIUpdatesBehavior)); break;
			case Prefab.Hotkey: g = Ui(typeof(UIHotkeyBehavior)); break;
			case Prefab.Sprite: g = Ui(typeof(UISpriteBehavior)); break;
			default: g = World(); break; // art only: Wood, Wall, LowWall, Floor, Roof, BloodFountain, Debris, CellHighlight, ImageButton, GoToCursor
		}
		foreach (var c in g.transform.GetComponentsInChildren<Component>(true)) Fill(c);
		return g;
	}

	// Fills the game's serialized fields that are still empty, as the editor had them wired: another component of the
	// field's type on the object or a parent, else a new child carrying one (itself filled; transforms are always new
	// children); blank assets; arrays of two.
	static void Fill(Component owner)
	{
		if (owner.GetType().Assembly != typeof(ManagerBehavior).Assembly) return;
		for (var type = owner.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
			foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
				object value = f.GetValue(owner);
				if (value is UnityEngine.Object o ? o : value != null) continue;
				var element = f.FieldType.GetElementType();
				if (f.FieldType.IsArray && typeof(UnityEngine.Object).IsAssignableFrom(element))
				{
					var array = Array.CreateInstance(element, 2);
					for (int i = 0; i < 2; i++) array.SetValue(Placeholder(element, f.Name + i, owner), i);
					value = array;
				}
				else value = Placeholder(f.FieldType, f.Name, owner);
				if (value != null) f.SetValue(owner, value);
			}
	}

	static object Placeholder(Type t, string name, Component owner)
	{
		bool inUi = owner.transform is RectTransform;
		var parent = owner is ManagerBehavior ? world : owner.transform;
		if (t == typeof(GameObject)) return New(name, parent, inUi);
		if (typeof(Component).IsAssignableFrom(t))
		{
			if (t.IsAbstract || typeof(ActorBehavior).IsAssignableFrom(t)) return null; // set by the code
			for (var p = owner.transform; p != null && !typeof(Transform).IsAssignableFrom(t); p = p.parent)
				foreach (var found in p.GetComponents<Component>())
					if (t.IsInstanceOfType(found) && found != owner) return found;
			bool ui = t == typeof(RectTransform) || typeof(UIBehaviour).IsAssignableFrom(t) || t.Name.StartsWith("UI");
			var child = New(name, ui && !inUi ? canvas : parent, ui,
				typeof(Transform).IsAssignableFrom(t) ? new Type[0] : new[] { t });
			foreach (var c in child.transform.GetComponentsInChildren<Component>(true)) Fill(c);
			return child.GetComponent(t);
		}
		if (t == typeof(RenderTexture)) return new RenderTexture(4, 4, 0);
		if (t == typeof(Texture) || t == typeof(Texture2D)) return new Texture2D(4, 4, TextureFormat.RGBA32, false);
		if (t == typeof(Sprite)) return Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.Tight, Vector4.zero);
		if (t == typeof(Shader)) return Shader.Find(name);
		if (t == typeof(Material)) return new Material(Shader.Find(name));
		if (typeof(UnityEngine.Object).IsAssignableFrom(t) && !t.IsAbstract) return Activator.CreateInstance(t, true); // font assets, mixers
		return null;
	}
}

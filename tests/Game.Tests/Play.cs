using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// Plays the started game as a user does: lets frames pass, presses and holds keys, points the mouse at a place in
/// the world and clicks its buttons, clicks menu entries and buttons.
/// </summary>
public static class Play
{
	/// <summary>
	/// Starts the game as the host does with -skipmenu -skipintro, saves and PlayerPrefs in a fresh folder, runs to
	/// Playing and lets the camera settle over the ground, so what the mouse points at stays put. A test that puts files
	/// where a player would before the start (Mods) names the folder for saves and PlayerPrefs.
	/// </summary>
	public static ManagerBehavior Start(string data = null)
	{
		PropManager.PlaceCompletedStructures = OctSaveManager.IgnoreVersionMismatch = false;
		// Nothing held over from a test before (one that failed may have left a key or button down).
		foreach (var button in Keyboard.current.allKeys.Concat(Input.mouseButtons))
			button.isPressed = button.wasPressedThisFrame = button.wasReleasedThisFrame = false;
		Input.mouseScrollDelta = Vector2.zero;
		var mb = StartTests.Start(skipMenu: true, data);
		Wait(() => mb.state == ManagerBehavior.GameState.Playing, 300);
		SettleCamera();
		return mb;
	}

	/// <summary>A fresh folder for saves and PlayerPrefs whose Mods folder holds one mod of one file, for Start(data).</summary>
	public static string WithMod(string mod, string file, string text)
	{
		string data = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(data, "Mods", mod));
		File.WriteAllText(Path.Combine(data, "Mods", mod, file), text);
		return data;
	}

	/// <summary>
	/// Lets frames pass until the camera stops moving (it eases to where it was sent). It is placed from where the camera
	/// manager had it the frame before, so it stands still for one frame as it starts moving: still for two it has stopped.
	/// </summary>
	public static void SettleCamera()
	{
		Vector3 last = Vector3.positiveInfinity;
		int still = 0;
		Wait(() => (last == (last = CameraController.Instance.camera.transform.position) ? ++still : still = 0) == 2, 300);
	}

	/// <summary>Runs frames until done() holds; fails after the given frames.</summary>
	public static void Wait(Func<bool> done, int frames = 100, float deltaTime = 1f / 30f) =>
		Assert.True(GameScene.RunUntil(done, frames, deltaTime) < frames || done(), "timed out");

	/// <summary>
	/// Lets frames pass at this time speed key until done() holds, pressing it again whenever the game pauses itself (as
	/// it does when raiders are discovered); fails after the given frames.
	/// </summary>
	public static void Run(Key speed, Func<bool> done, int frames)
	{
		Press(speed);
		Wait(() =>
		{
			if (Manager<TimeManager>.Instance.currentSpeed == 0)
				Press(speed);
			return done();
		}, frames);
	}

	public static void Frames(int frames = 1) => GameScene.RunUntil(() => false, frames);

	public static void Press(Key key)
	{
		Keyboard.current[key].wasPressedThisFrame = true;
		Frames();
		Keyboard.current[key].wasPressedThisFrame = false;
	}

	/// <summary>Holds the key down for the frames, then lets it go.</summary>
	public static void Hold(Key key, int frames)
	{
		var control = Keyboard.current[key];
		control.isPressed = control.wasPressedThisFrame = true;
		Frames();
		control.wasPressedThisFrame = false;
		Frames(frames - 1);
		control.isPressed = false;
		control.wasReleasedThisFrame = true;
		Frames();
		control.wasReleasedThisFrame = false;
	}

	/// <summary>Moves the mouse over the world point, as the game's camera shows it.</summary>
	public static void PointAt(Vector3 world) => Input.mousePosition = CameraController.Instance.camera.WorldToScreenPoint(world);

	/// <summary>
	/// Moves the mouse over a point of the actor's body that no other actor or the ground in front of it hides; where none shows, the
	/// camera is panned over the actor, turned all four ways and at last tilted to look down on it, as a player would.
	/// </summary>
	public static void PointAt(Actor actor) => Assert.True(TryPointAt(actor), "nothing of " + actor.GetName() + " shows");

	/// <summary>PointAt(actor), or false where nothing of the actor shows from any of the camera's turns.</summary>
	public static bool TryPointAt(Actor actor)
	{
		var camera = CameraController.Instance.camera;
		var cameras = Manager<CameraManager>.Instance;
		for (int pan = 0; pan < 6; pan++)
		{
			if (pan > 0)
			{
				cameras.FocusOn(actor.pos);
				if (pan > 1)
					cameras.SetEuler(cameras.euler + new Vector3(0f, 90f, 0f)); // turned, where the ground hides it
				if (pan > 4)
					cameras.SetEuler(new Vector3(85f, cameras.euler.y, 0f)); // looking down, into a deep valley
				SettleCamera();
			}
			foreach (float height in new[] { 0.4f, 0.2f, 0.6f, 0.75f, 0.1f })
				foreach (var side in new[] { Vector3.zero, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
				{
					Vector3 point = actor.pos + Vector3.up * height + side * 0.1f;
					var nearest = Physics.RaycastAll(camera.ScreenPointToRay(camera.WorldToScreenPoint(point)))
						.Where(hit => hit.transform.GetComponentInParent<ActorBehavior>() != null || hit.transform.GetComponentInParent<TerrainBehavior>() != null)
						.OrderBy(hit => hit.distance).FirstOrDefault(); // nor the ground
					if (nearest.transform != null && nearest.transform.GetComponentInParent<ActorBehavior>()?.actor == actor)
					{
						PointAt(point);
						return true;
					}
				}
		}
		return false;
	}

	/// <summary>The nearest of the hits under the mouse that pass, leaving out ground that layered view cuts away.</summary>
	public static RaycastHit Nearest(Func<RaycastHit, bool> pred)
	{
		var props = Manager<PropManager>.Instance;
		return Physics.RaycastAll(CameraController.Instance.camera.ScreenPointToRay(Input.mousePosition)).OrderBy(h => h.distance)
			.FirstOrDefault(h => pred(h) && (!props.layered || h.transform.GetComponentInParent<TerrainBehavior>() == null || Mathf.FloorToInt(h.point.y) <= props.layer));
	}

	/// <summary>Whether the tile's own surface is the nearest ground the mouse over it hits (the terrain's smooth slopes hide tiles deep in a hole that the tile tools' stepping still finds).</summary>
	public static bool Shows(TilePos t)
	{
		PointAt(new Vector3(t.x + 0.5f, t.y, t.z + 0.5f));
		var mouse = Input.mousePosition;
		var nearest = Nearest(h => h.transform.GetComponentInParent<TerrainBehavior>() != null); // those standing in front of it move away
		return mouse.x > 0 && mouse.y > 0 && mouse.x < Screen.width && mouse.y < Screen.height && nearest.transform != null
			&& Mathf.FloorToInt(nearest.point.x) == t.x && Mathf.FloorToInt(nearest.point.z) == t.z && Mathf.Abs(nearest.point.y - t.y) < 0.6f;
	}

	/// <summary>Layered view (Tab) shown down to the level with Ctrl and the mouse wheel, as a player looks into a deep valley.</summary>
	public static void ShowLevel(int level)
	{
		var props = Manager<PropManager>.Instance;
		if (!props.layered)
			Press(Key.Tab);
		var ctrl = Keyboard.current[Key.LeftCtrl];
		for (int tries = 0; props.layer != level && tries < 40; tries++)
		{
			ctrl.isPressed = ctrl.wasPressedThisFrame = true;
			Input.mouseScrollDelta = new Vector2(0, props.layer < level ? -1 : 1);
			Frames();
			ctrl.wasPressedThisFrame = false;
			Input.mouseScrollDelta = Vector2.zero;
			ctrl.isPressed = false;
			Frames();
		}
		Assert.Equal(level, props.layer);
	}

	/// <summary>Clicks the mouse button (0 left, 1 right) where the mouse is: down one frame, up the next.</summary>
	public static void Click(int button)
	{
		var control = Input.mouseButtons[button];
		control.isPressed = control.wasPressedThisFrame = true;
		Frames();
		control.isPressed = control.wasPressedThisFrame = false;
		control.wasReleasedThisFrame = true;
		Frames();
		control.wasReleasedThisFrame = false;
	}

	/// <summary>Holds the mouse button down over from, moves it to to over the frames, and lets it go there.</summary>
	public static void Drag(Vector3 from, Vector3 to, int button = 0, int frames = 10)
	{
		var control = Input.mouseButtons[button];
		PointAt(from);
		control.isPressed = control.wasPressedThisFrame = true;
		Frames();
		control.wasPressedThisFrame = false;
		for (int i = 1; i <= frames; i++)
		{
			PointAt(Vector3.Lerp(from, to, (float)i / frames));
			Frames();
		}
		control.isPressed = false;
		control.wasReleasedThisFrame = true;
		Frames();
		control.wasReleasedThisFrame = false;
	}

	/// <summary>The caption of the toolbar's tab, null while the tab doesn't show.</summary>
	public static UILabelBehavior TabLabel(string tab) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().FirstOrDefault(l => l.GetText() == tab && l.GetComponentInParent<UIPaddingBehavior>() != null);

	/// <summary>
	/// Clicks the toolbar tab with this caption unless it is open (then the tab's own caption in the window's path, back
	/// to its first entries), then each entry of the path in turn (the icon buttons of the tab's entries window, whose
	/// list the mouse wheel scrolls down while the entry isn't shown), e.g. Tool("Build", "Furniture", "Stool").
	/// </summary>
	public static void Tool(string tab, params string[] entries)
	{
		var open = Manager<ToolsManager>.Instance.uiTabToolEntries;
		if (open?.tool.caption != tab)
		{
			TabLabel(tab).GetComponentInParent<UIPaddingBehavior>().LeftClick();
			Frames();
		}
		else if (open.tool.activeEntry != null)
		{
			open.GetComponentsInChildren<UILabelBehavior>().First(l => l.obj == open.tool).LeftClick();
			Frames();
		}
		TabToolEntry parent = null;
		foreach (string caption in entries)
		{
			var window = Manager<ToolsManager>.Instance.uiTabToolEntries;
			UIIconButtonBehavior Shown(Func<TabToolEntry, bool> match) => window.GetComponentsInChildren<UIIconButtonBehavior>()
				.FirstOrDefault(b => !b.IsHidden() && b.obj is TabToolEntry entry && match(entry));
			Wait(() => Shown(e => parent == null || e.parent == parent) != null); // the entries of the one clicked last
			var list = window.GetComponentInChildren<UIVerticalScrollList>();
			for (int index = -1; Shown(e => e.caption == caption) == null && index != list.scrollIndex;)
			{
				index = list.scrollIndex;
				Wheel(list, 1); // an entry above the shown rows (the list keeps where it was scrolled to)
			}
			for (int index = -1; Shown(e => e.caption == caption) == null && index != list.scrollIndex;)
			{
				index = list.scrollIndex;
				Wheel(list, -1); // an entry below the shown rows
			}
			var icon = Shown(e => e.caption == caption);
			Assert.True(icon != null, caption + " not among " + string.Join(", ", window.GetComponentsInChildren<UIIconButtonBehavior>().Where(b => !b.IsHidden()).Select(b => (b.obj as TabToolEntry)?.caption)));
			parent = (TabToolEntry)icon.obj;
			icon.LeftClick();
			Frames();
		}
	}

	/// <summary>
	/// Ground tiles on the square ring at this distance (in tiles) around the character that are free (IsFreeGround).
	/// </summary>
	public static IEnumerable<TilePos> FreeGround(Character around, int distance) =>
		Enumerable.Range(-distance, 2 * distance + 1).SelectMany(dx => Enumerable.Range(-distance, 2 * distance + 1), (dx, dz) => (dx, dz))
			.Where(d => Math.Max(Math.Abs(d.dx), Math.Abs(d.dz)) == distance)
			.Select(d => new TilePos(around.tilePos.x + d.dx, Manager<TerrainManager>.Instance.GetHeight(around.tilePos.x + d.dx, around.tilePos.z + d.dz) + 1, around.tilePos.z + d.dz))
			.Where(t => IsFreeGround(around, t));

	/// <summary>
	/// Whether the tile is on the ground (just above its height), nothing stands on it, a prop may be built on it, the
	/// character can reach it and the mouse put over it points at it.
	/// </summary>
	public static bool IsFreeGround(Character around, TilePos t)
	{
		if (Manager<TerrainManager>.Instance.GetHeight(t.x, t.z) + 1 != t.y || Manager<PropManager>.Instance.PropAt(t, PropState.All) != null
			|| !Manager<PropManager>.Instance.CanBuildAt(t) || Manager<FoliageManager>.Instance.FoliageAt(t) != null
			|| !Manager<PathingManager>.Instance.IsWalkableAndReachable(around, t))
			return false;
		PointAt(t);
		TilePos under = TilePos.Invalid;
		Vector3 exact = Vector3.zero;
		return Manager<SelectionManager>.Instance.SelectGroundTile(Input.mousePosition, ref under, ref exact) && under == t;
	}

	/// <summary>How many items the stack holds (1 for an item not stacked).</summary>
	public static int Count(Item item) => (item as StackedItem)?.instances.Count ?? 1;

	/// <summary>How many of the item lie on the ground.</summary>
	public static int Loose(string item) => Manager<ItemManager>.Instance.actors.Where(a => a.item.type.definition.GetName() == item).Sum(a => Count(a.item));

	/// <summary>Drops this many or more of the item on the tile with the Debug tab's item tool (its key opens the tab), a click at a time.</summary>
	public static void Spawn(string item, int count, TilePos tile)
	{
		int goal = Loose(item) + count;
		if (!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Debug"))
			Press(Key.Backquote);
		Tool("Debug", ItemPath(item));
		PointAt(tile);
		while (Loose(item) < goal)
			Click(0);
		Manager<ToolsManager>.Instance.DeactivateAll();
		Press(Key.Backquote);
	}

	/// <summary>The prop of this type on the tile in any state, or null.</summary>
	public static PropActor PropAt(TilePos tile, string type)
	{
		PropActor found = null;
		Manager<PropManager>.Instance.VisitPropsAt(p => { if (p.type.name == type) found = p; }, tile, PropState.All);
		return found;
	}

	/// <summary>The Debug tab's entries to an item type: Items, its categories from the top, its name.</summary>
	public static string[] ItemPath(string item)
	{
		var path = new List<string> { item };
		for (var category = ((ItemType)Manager<ItemManager>.Instance.GetItemType(item)).category; category != null; category = category.parent)
			path.Insert(0, category.name);
		path.Insert(0, "Items");
		return path.ToArray();
	}

	/// <summary>Turns the mouse wheel by notches (negative: down) over the element for a frame.</summary>
	public static void Wheel(UIElementBehavior over, int notches)
	{
		var pointer = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
		over.OnPointerEnter(pointer);
		Input.mouseScrollDelta = new Vector2(0f, notches);
		Frames();
		Input.mouseScrollDelta = Vector2.zero;
		over.OnPointerExit(pointer);
	}

	/// <summary>Clicks a menu entry once it takes clicks.</summary>
	public static void Click(string entry)
	{
		Wait(() => GameScene.FindClickable(entry) != null);
		GameScene.FindClickable(entry).LeftClick();
	}

	/// <summary>The shown buttons with this text.</summary>
	public static UIButtonBehavior[] Buttons(string text) =>
		ManagerBehavior.Instance.canvas.GetComponentsInChildren<UIButtonBehavior>().Where(b => !b.IsHidden() && b.GetText() == text).ToArray();
}

/// <summary>One new game for a test class, run at the fastest time speed (F4) as a player waiting on the work would.</summary>
public class FastWorld
{
	/// <summary>Tiles a test has taken for its props, so tests sharing the world stay apart.</summary>
	public readonly HashSet<TilePos> taken = new HashSet<TilePos>();

	public FastWorld()
	{
		Play.Start();
		Play.Press(Key.F4);
	}
}

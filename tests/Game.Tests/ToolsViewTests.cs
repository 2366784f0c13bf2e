/*
 * Two test classes, each with real key presses and clicks. ToolsViewTests shares the started game
 * of the ToolsGame fixture: one test checks that the field of view keys work only in capture mode,
 * the other switches the in-world UI off and on through the tray's visibility popup. ToolsModTests
 * starts its own game from mod data that rebinds the Debug toggle to F11.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;
using static ToolsTests;

/// <summary>Capture mode and the visibility popup, in one started game (their jobs don't disturb each other).</summary>
[Collection("Game")]
public class ToolsViewTests : IClassFixture<ToolsGame>
{
	readonly ManagerBehavior game;
	public ToolsViewTests(ToolsGame fixture) => game = fixture.game;

	[Fact]
	public void CaptureModeKeyLetsTheFieldOfViewKeysWidenTheView()
	{
		var camera = CameraController.Instance.camera;
		OpenDebug();
		Hold(Key.Home, 3); // Capture.IncreaseFOV: nothing outside capture mode
		Assert.Equal(45f, camera.fieldOfView);
		// F12 enters capture mode; the second press leaves it, and a frame later the view is back
		// at 45.
		Press(Key.F12);
		Hold(Key.Home, 3);
		Assert.True(camera.fieldOfView > 45f);
		Press(Key.F12);
		Frames();
		Assert.Equal(45f, camera.fieldOfView);
		// Its key toggles the Debug tab, so this closes the tab that OpenDebug opened.
		Press(Key.Backquote);
	}

	[Fact]
	public void VisibilityPopupSwitchesTheInWorldUIOffAndOn()
	{
		var inWorld = game.inWorld.gameObject;
		var tray = Manager<UIManager>.Instance.trayWindow.visibility;
		tray.LeftClick();
		Frames();
		UIToggleBehavior Toggle()
		{
			var popup = Manager<PropManager>.Instance.visibilityMenu;
			var list = popup.GetComponentInChildren<UIVerticalScrollList>();
			UIToggleBehavior Shown() => popup.GetComponentsInChildren<UIToggleBehavior>().FirstOrDefault(t => !t.IsHidden() && t.obj as string == "In World UI");
			// Scrolls one wheel step at a time until the toggle shows, or until the scroll index
			// stops changing at the list's end; Shown() may then still be null.
			for (int index = -1; Shown() == null && index != list.scrollIndex;)
			{
				index = list.scrollIndex;
				Wheel(list, -1);
			}
			return Shown();
		}
		Assert.True(inWorld.activeSelf);
		Toggle().LeftClick();
		Frames();
		Assert.False(inWorld.activeSelf);
		Toggle().LeftClick();
		Frames();
		Assert.True(inWorld.activeSelf);
		tray.LeftClick();
		Frames();
		// A second tray click closes the popup.
		Assert.Null(Manager<PropManager>.Instance.visibilityMenu);
	}
}

/// <summary>A mod in the player's Mods folder, there before the game starts.</summary>
[Collection("Game")]
public class ToolsModTests
{
	[Fact]
	public void ModSettingsOverrideTheDebugKey()
	{
		// The mod's setting gives the Debug toggle a default of F11 in place of Backquote.
		string data = WithMod("1_Keys", "Settings.octdat",
			"{\n\tid Oct.Settings.Global.Controls.Debug.Toggle\n\ttype KeyBindingSettingDefinition\n\tdefaultValue = F11\n}\n");
		Start(data);
		var flow = Manager<FlowManager>.Instance;
		Press(Key.Backquote);
		Assert.False(flow.IsGateOpen("Oct.Flow.Debug"));
		Press(Key.F11);
		Assert.True(flow.IsGateOpen("Oct.Flow.Debug"));
	}
}

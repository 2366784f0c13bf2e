using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Play;
using static ToolsTests;

/// <summary>
/// The Guided Experience: its first tutorial petition plays the torchlight scene, then the Time tutorial opens the time controls;
/// the tutorials after it open the toolbar.
/// </summary>
[Collection("Game")]
public class ToolsTutorialTests
{
	/// <summary>Turns the game setting on from the pause menu's Options, as a player does, and goes back to the game.</summary>
	internal static void TurnOnGuidedExperience()
	{
		PauseMenu("Options");
		Click("Game");
		Wait(() => Buttons("Back").Length == 1);
		Control<UIClickableLabelBehavior>("Guided Experience").LeftClick();
		Assert.True(Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience"));
		Buttons("Back")[0].LeftClick();
		for (int i = 0; i < 6 && Manager<UIManager>.Instance.sceneStack.Count > 0 && Manager<ConversationManager>.Instance.scriptableInstance == null; i++)
		{
			Press(Key.Escape);
			Frames(10);
		}
	}

	/// <summary>Clicks the conversation's choice once it takes clicks (a moment after it shows).</summary>
	internal static void Choose(string caption)
	{
		Wait(() => Buttons(caption).Any(b => b.usable), 600);
		Buttons(caption).First(b => b.usable).LeftClick();
	}

	[Fact]
	public void WithGuidedExperienceTheTimeGateStaysClosedUntilTheTimeTutorialOpensItAndTheTutorialsAfterItShowTheToolbar()
	{
		Start();
		var flow = Manager<FlowManager>.Instance;
		var time = Manager<TimeManager>.Instance;
		var tutorials = Manager<TutorialManager>.Instance;
		Assert.True(flow.IsGateOpen("Oct.Flow.Time.Speed")); // tutorial gates are open without it
		Assert.NotNull(TabLabel("Build"));
		TurnOnGuidedExperience();
		Assert.False(flow.IsGateOpen("Oct.Flow.Time.Speed"));
		Assert.Null(TabLabel("Build"));

		// The tutorial petition: the torchlight scene first, the gate still closed.
		Wait(() => Buttons("Let the night pass").Length == 1, 600);
		Assert.Equal("Oct.Petitions.Tutorials.Time", Manager<PetitionManager>.Instance.petition.type.id);
		Assert.Null(tutorials.tutorial);
		Choose("Let the night pass");
		Wait(() => Buttons("Continue").Length == 1, 200);
		Assert.False(flow.IsGateOpen("Oct.Flow.Time.Speed"));
		Choose("Continue");

		// Then the tutorial, which opens the gate: the fast speed key works and completes it.
		Wait(() => tutorials.tutorial?.definition.id == "Oct.Tutorials.Time" && flow.IsGateOpen("Oct.Flow.Time.Speed"), 200);
		Wait(() => ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>().Any(l => l.GetText() == "Speed time up"), 300);
		Wait(() => Manager<UIManager>.Instance.sceneStack.Count == 0);
		// A game saved during the tutorial keeps it (its step is saved by reference).
		PauseMenu("Save Game");
		Assert.Contains(ManagerBehavior.Instance.canvas.GetComponentsInChildren<UILabelBehavior>(), l => l.GetText() == "Game Saved!");
		CloseMenus();
		Press(Key.F3);
		Assert.Equal(3, time.currentSpeed);
		Wait(() => tutorials.IsComplete("Oct.Tutorials.Time"));
		Assert.Null(tutorials.tutorial);
		Assert.True(flow.IsGateOpen("Oct.Flow.Time.Speed"));

		// Orders, Control and Tools come after it in turn; Tools shows the toolbar, whose Build tab opens.
		Run(Key.F4, () => TabLabel("Build") != null, 1500);
		Assert.True(tutorials.IsComplete("Oct.Tutorials.Tools"));
		Tool("Build");
		Assert.Equal("Build", Manager<ToolsManager>.Instance.uiTabToolEntries.tool.caption);
	}
}

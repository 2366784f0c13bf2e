using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>
/// The example diorama's state machine (the host's "Torchlight"), driven by its scriptable conversation's PlayMaker
/// steps: each PlayMaker action does its work.
/// </summary>
[Collection("Game")]
public class ToolsPlayMakerTests
{
	[Fact]
	public void TheTorchlightStateMachineRunsEachPlayMakerAction()
	{
		var game = Start();
		var ruler = Manager<KingdomManager>.Instance.playerKingdom.ruler;
		var booth = DioramaBooth.Instance;
		var audio = Manager<AudioManager>.Instance;
		var camera = CameraController.Instance.camera;
		ToolsTutorialTests.TurnOnGuidedExperience();

		// LIGHT: Dusk sets the ambient colour and clears the camera to black, finishes, and goes on to Lit.
		Wait(() => booth.dioramaFSM != null && booth.dioramaFSM.ActiveStateName == "Lit", 600);
		var fsm = booth.dioramaFSM;
		var dusk = new Color(0.3f, 0.2f, 0.1f);
		Assert.Equal((dusk, dusk, dusk), (RenderSettings.ambientSkyColor, RenderSettings.ambientEquatorColor, RenderSettings.ambientGroundColor));
		Assert.Equal((CameraClearFlags.SolidColor, Color.black), (camera.clearFlags, camera.backgroundColor));
		Assert.Same(Manager<ConversationManager>.Instance.scriptableInstance.scriptableScene.gameObject, fsm.FsmVariables.GetFsmGameObject("Scene").Value);
		// Lit: the ambient audio, the ruler's animation, his torch lit and drawn, the embers, the UI sound.
		Assert.Equal("Crackle", audio.ambientOverride.name);
		Assert.Equal("Armature|Torchlight", booth.dioramaBeh.GetSpeaker(ruler).animName);
		var torch = Assert.IsType<TorchStackedItem>(ruler.character.inventory.GetEquipped("Torch"));
		Assert.Equal((true, "Torch"), (torch.lit, ruler.character.inventory.drawnSlot));
		var embers = fsm.FsmVariables.GetFsmGameObject("Effect").Value.GetComponent<EffectBehavior>().effect;
		Assert.Equal(("Oct.Effects.Embers", true), (embers.type.id, embers.emit));
		Assert.Contains(game.GetComponents<AudioSource>(), source => source.clip?.name == "Strike");
		// While the state machine runs, the time of day doesn't relight the scene.
		Frames(30);
		Assert.Equal((dusk, CameraClearFlags.SolidColor), (RenderSettings.ambientSkyColor, camera.clearFlags));

		// DARKEN: Dark clears the audio, puts the torch out and stows it, stops the embers.
		ToolsTutorialTests.Choose("Let the night pass");
		Wait(() => fsm.ActiveStateName == "Dark");
		Assert.Null(audio.ambientOverride);
		Assert.Equal((false, null), (torch.lit, ruler.character.inventory.drawnSlot));
		Assert.False(embers.emit);

		ToolsTutorialTests.Choose("Continue");
		Wait(() => booth.dioramaFSM == null);
		Wait(() => RenderSettings.ambientSkyColor != dusk);
	}
}

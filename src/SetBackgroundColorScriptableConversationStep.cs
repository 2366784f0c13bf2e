using UnityEngine;
using System;

/// <summary>
/// Fades the conversation background from its current color to the chosen color over the chosen
/// time, then advances. Both the fade and Progress are queued at the current end of the scene's
/// animations, so the step moves on only when the fade finishes.
/// </summary>
public class SetBackgroundColorScriptableConversationStep : ScriptableConversationStep
{
	public Color color;
	public float over;

	public SetBackgroundColorScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);

		instance.ShowScene();
	}

	public override void SceneReady(ScriptableConversationInstance instance)
	{
		instance.scriptableScene.anims.AnimateColor(instance.scriptableScene.anims.End(), instance.scriptableScene.anims.End() + over, instance.scriptableScene.SetBackgroundColor, instance.scriptableScene.background.color, color, EasingFunction.Ease.EaseInOutCubic);
		instance.scriptableScene.anims.AnimateAction(instance.scriptableScene.anims.End(), instance.Progress);
	}
}

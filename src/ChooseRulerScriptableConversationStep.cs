/*
 * Shows the conversation scene on entry. Once the scene reports ready, it titles the scene with
 * the prompt after substituting variables, and it clears the scene again on exit.
 */
using UnityEngine;

public class ChooseRulerScriptableConversationStep : ScriptableConversationStep
{
    public string speaker;
    public string prompt;
    public string party = "party";
    public ScriptableConversationStep rerollStep { get; private set; }

    public ChooseRulerScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        instance.ShowScene();
    }

    /// <summary>
    /// Runs after the ShowScene call made in Enter has finished, so scriptableScene can be used
    /// here.
    /// </summary>
    public override void SceneReady(ScriptableConversationInstance instance)
    {
        var title = instance.ReplaceVariables(this.prompt);
        instance.scriptableScene.ShowTitle(title);
    }

    public override void Exit(ScriptableConversationInstance instance)
    {
        // The scene is cleared before the base Exit runs.
        instance.ClearScene();
        base.Exit(instance);
    }
}

/*
 * Closes an open menu from inside a conversation. It first shows the conversation scene and waits
 * for it to be ready, and only then progresses.
 */
using System;

public class CloseMenuScriptableConversationStep : ScriptableConversationStep
{
    public CloseMenuScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);

        instance.ShowScene();
    }

    public override void SceneReady(ScriptableConversationInstance instance)
    {
        base.SceneReady(instance);
        // The UIManager scene stack is scanned in its enumeration order. Only the first
        // UIMenuScene found is closed, and if there is none the step still progresses.
        foreach (var scene in Manager<UIManager>.Instance.sceneStack)
        {
            var menu = scene as UIMenuScene;
            if (menu != null)
            {
                menu.Close();
                break;
            }
        }
        instance.Progress();
    }
}

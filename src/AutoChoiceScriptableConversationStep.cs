/*
 * Picks whichever option scores highest for the conversation context and jumps straight to the
 * step that option resolves to, without showing the player anything.
 */
using System.Collections.Generic;

public class AutoChoiceScriptableConversationStep : ScriptableConversationStep
{
    public List<ScriptableConversationChoice> options = new List<ScriptableConversationChoice>();

    public AutoChoiceScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }

    public override void Enter(ScriptableConversationInstance instance)
    {
        base.Enter(instance);
        ScriptableConversationChoice best = null;
        float bestScore = 0f;
        foreach (var option in options)
        {
            var score = option.Score(instance.context);
            // The comparison is strict and starts from zero, so only positive scores qualify. On a
            // tie, the earlier option in the list wins. If nothing scores above zero, no step is
            // executed.
            if (score > bestScore)
            {
                bestScore = score;
                best = option;
            }
        }

        if (best != null)
        {
            instance.ExecuteStep(best.ResolveStep(instance.context));
        }
    }
}

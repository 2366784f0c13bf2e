/*
 * Scripted moment in which the target drops its supplies near the end of its line, then holds the
 * shot once the line has completed.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class DropSuppliesScriptedMoment : ScriptedMoment
{
    public bool droppedSupplies { get; private set; }

    public DropSuppliesScriptedMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
    }

    public DropSuppliesScriptedMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (ended) {
            return;
        }
        if (!holdUntil.IsZero()) {
            return;
        }
        if (targetLineComplete) {
            HoldShot();
            return;
        }
        // The drop happens at most once: after the target's line has played and its
        // letter-by-letter fade has 1 or less remaining. A target without an inventory never
        // drops, and the check repeats every tick.
        if (!droppedSupplies && playedTargetLine) {
            if (target.character.charBeh.letterByLetter.FadeRemaining() <= 1f) {
                if (target.character.inventory != null) {
                    MoralInteractionInformation information = new MoralInteractionInformation(context.GetValue<Pawn>("ruler"), target.character.pawn, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Intro.TookSupplies"));
                    target.character.inventory.DropSupplies();
                    droppedSupplies = true;
                }
            }
        }
    }
}

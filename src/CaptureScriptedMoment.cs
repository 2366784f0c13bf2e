/*
 * Scripted moment in which the player kingdom's members capture the target after its line has
 * played. While the moment runs, the target is kept from fighting back on capture, and Ended
 * undoes that. Once the target holds the Prisoner title, the shot is held instead.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class CaptureScriptedMoment : ScriptedMoment
{
    public CaptureScriptedMomentType captureType => type as CaptureScriptedMomentType;

    public CaptureScriptedMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        if (target != null) {
            // This setting is reversed in Ended, and both places skip a null target.
            target.character.SetPreventFightBackOnCapture(true);
        }
    }

    public CaptureScriptedMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }


    protected override void Ended()
    {
        if (target != null) {
            target.character.SetPreventFightBackOnCapture(false);
        }
        base.Ended();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (ended) {
            return;
        }
        // Nothing happens while a hold is pending.
        if (!holdUntil.IsZero()) {
            return;
        }
        if (target.title.type == PawnTitleType.Prisoner) {
            HoldShot();
            return;
        }

        if (playedTargetLine) {
            bool foundCaptor = false;
            foreach (Pawn member in Manager<KingdomManager>.Instance.playerKingdom.members) {
                // A captor must be a member other than the target who is alive and on the map, has
                // a kingdom, and is not a prisoner.
                if (member != null && member != target && !member.character.dead && !member.character.offMap && member.title.kingdom != null && member.title.type != PawnTitleType.Prisoner) {
                    foundCaptor = true;
                    // Members already running a capture command are skipped, so the order is not
                    // reissued every tick. New orders go in at priority -30.
                    if (!(member.character.commands.command is CaptureCharacterCommand)) {
                        CaptureCharacterCommand command = new CaptureCharacterCommand(member.character, target.character);
                        command.SetPriority(-30f);
                        member.character.commands.AttemptExecute(command);
                    }
                }
            }
            // With no eligible captor left, the moment ends.
            if (!foundCaptor) {
                End();
                return;
            }
        }
    }
}

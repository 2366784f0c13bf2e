/*
 * Defines a cinematic moment driven by data and the code that runs it. ScriptedMomentType names
 * context keys for a target pawn, an optional line that pawn speaks, a moral interaction among
 * three context pawns, and whether the player faction celebrates. ScriptedMoment frames the camera
 * on the target, holds it idle, and fades in. Tick waits for the fade, has the target speak, and
 * records the moral interaction as the line fades. HoldShot, which Tick calls when the target is
 * missing, dead or off the map, holds the shot for three seconds before the moment ends.
 */
using UnityEngine;

public class ScriptedMomentType : MomentType
{
    public string targetKey;
    public string targetLine;

    public MoralInteractionType moralInteraction;
    public string moralInteracterKey;
    public string moralInteracteeKey;
    public string moralOpposeeKey;
    public bool celebrate;

    public ScriptedMomentType(OctDatGlobalInitializer initializer) : base(initializer)
    {

    }
}

public class ScriptedMoment : Moment
{
    public bool playedTargetLine { get; private set; }
    public bool targetLineComplete { get; private set; }
    public Command targetCommand { get; private set; }
    /// <summary>
    /// Hooked to the command's onDestroy; it ignores its argument and clears the reference so that
    /// Ended and HoldShot do not cancel a destroyed command.
    /// </summary>
    public void ClearTargetCommand(Command command)
    {
        targetCommand = null;
    }
    public TimeStamp holdUntil { get; private set; }
    public bool moraled { get; private set; }

    public ScriptedMomentType scriptedType { get { return type as ScriptedMomentType; } }

    /// <summary>
    /// Read from the context on every access; the value is null if the key holds nothing or holds
    /// something other than a Pawn.
    /// </summary>
    public Pawn target { get { return context.GetValue(scriptedType.targetKey) as Pawn; } }
    public ScriptedMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        if (target != null && target.character != null)
        {
            Manager<CameraManager>.Instance.FocusOn(target.character.pos);
            Manager<CameraManager>.Instance.SetTargetZoom(5.0f);
            Manager<CameraManager>.Instance.SetEuler(new Vector3(15.0f, -target.character.rot.iyaw));
            Manager<CameraManager>.Instance.FindShot();
            if (!target.character.offMap)
            {
                targetCommand = new IdleCommand(target.character);
                // Low priority that persists when unassigned, so the target stays idle for the
                // cinematic unless other commands take over.
                targetCommand.SetPriority(-30.0f);
                targetCommand.SetPersistOnUnassign(true);
                targetCommand.onDestroy += ClearTargetCommand;
                target.character.commands.AttemptExecute(targetCommand, false, false);
            }
        }
        // Outside the intro the game UI is disabled; during the intro, KillPack runs on every
        // player faction member instead.
        if (!ManagerBehavior.Instance.isIntro) Manager<UIManager>.Instance.PushGameUIDisabled();
        else Manager<FactionManager>.Instance.playerFaction.VisitFactionMembers((Character character)=> { character.KillPack(); });
        Manager<TimeManager>.Instance.SetSpeed(2);
        Manager<ConversationManager>.Instance.EndConversation();
        Manager<ConversationManager>.Instance.EndSpeech();
        Manager<CameraManager>.Instance.SetCinematic(true);
        // Snaps to black and then fades to clear over one second; Tick waits for fadeEnd before
        // the target speaks.
        Manager<CameraManager>.Instance.Fade(Color.black, 0.0f);
        Manager<CameraManager>.Instance.Fade(Color.clear, 1.0f);
    }

    public ScriptedMoment(OctSaveInitializer initializer) : base(initializer)
    {

    }

    protected override void Ended()
    {
        if (targetCommand != null)
        {
            targetCommand.Cancel();
        }
        if (ManagerBehavior.Instance.isIntro)
        {
            // Intro-only teardown: ends the target's intro quest, marks the rival ruler important,
            // releases one music hold, leaves intro mode and reapplies the depth-of-field setting.
            if (target != null && target.party != null && target.party.quest is IntroQuest) target.party.quest.End();
            if (Manager<KingdomManager>.Instance.playerRival != null)
            {
                Manager<KingdomManager>.Instance.playerRival.ruler.MarkImportant();
            }
            Manager<MusicManager>.Instance.DecrementHold();
            ManagerBehavior.Instance.SetIntro(false);
            Manager<SettingsManager>.Instance.ApplyGlobalSetting("Oct.Settings.Global.Graphics.DepthOfField");
            Manager<PetitionManager>.Instance.EvaluatePetitions(5.0f);
        }
        Manager<UIManager>.Instance.PopGameUIDisabled();
        Manager<CameraManager>.Instance.SetCinematic(false);
        base.Ended();
    }

    public void HoldShot()
    {
        if (scriptedType.celebrate)
        {
            Manager<FactionManager>.Instance.playerFaction.Celebrate();
        }
        if (targetCommand != null)
        {
            targetCommand.Cancel();
        }
        if (target != null && target.party != null && target.party.quest is IntroQuest) target.party.quest.End();
        // Holds for 3 game seconds; a non-zero holdUntil makes Tick skip everything else and only
        // wait for that time to pass.
        holdUntil = Manager<TimeManager>.Instance.seconds + 3.0f;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Base Tick may have ended the moment already, so nothing further should run.
        if (ended == true) return;
        if (!holdUntil.IsZero())
        {
            if (Manager<TimeManager>.Instance.seconds > holdUntil) End();
            return;
        }
        if (target == null)
        {
            HoldShot();
            return;
        }
        if (target.character == null || target.character.dead == true)
        {
            HoldShot();
            return;
        }
        if (target.character.offMap == true)
        {
            HoldShot();
            return;
        }
        // Speech and the moral step wait until the camera fade-in has finished.
        if (Time.realtimeSinceStartup > Manager<CameraManager>.Instance.fadeEnd)
        {
            if (!targetLineComplete)
            {
                if (scriptedType.targetLine != null)
                {
                    if (!playedTargetLine)
                    {
                        target.Speak(scriptedType.targetLine);
                        Manager<ConversationManager>.Instance.TryShowCinematicLine(target.character);
                        playedTargetLine = true;
                    }
                    else
                    {
                        // The line counts as complete once the letter-by-letter display has no
                        // line left.
                        if (!target.character.charBeh.letterByLetter.HasLine())
                        {
                            targetLineComplete = true;
                        }
                    }
                }
                else
                {
                    targetLineComplete = true;
                }
            }
            if (!moraled)
            {
                // Needs a played line and at most one second of fade remaining. If targetLine is
                // null, playedTargetLine never becomes true and this step never runs. Constructing
                // the MoralInteractionInformation is the entire step, and the instance is not
                // stored.
                if (playedTargetLine && target.character.charBeh.letterByLetter.FadeRemaining() <= 1.0f)
                {
                    MoralInteractionInformation moralInteraction = new MoralInteractionInformation(context.GetValue<Pawn>(scriptedType.moralInteracterKey), context.GetValue<Pawn>(scriptedType.moralInteracteeKey), context.GetValue<Pawn>(scriptedType.moralOpposeeKey), scriptedType.moralInteraction);
                    moraled = true;
                }
            }
        }
    }
}

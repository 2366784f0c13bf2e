/// <summary>
/// Makes a content, excited character celebrate. Score returns 2 while Excitement is above 0 and
/// Comfort is at least 0, else 0. Activate sets a first delay of up to 0.25 seconds; after it, each
/// Execute with no running command picks a dance or a cheer emote with equal odds and, if
/// AttemptCommand refuses it, waits up to another second before retrying. Deactivate completes an
/// EmoteVerb still playing, and ComfortState reports a constant 7.5 for celebrating.
/// </summary>
public class EmoteInstinct : Instinct
{
    public EmoteInstinct(OctSaveInitializer initializer) : base(initializer) { }
    public EmoteInstinct() { }
    public override float Score()
    {
        if (instincts.character.stats.GetStatValue("Excitement") > 0 && instincts.character.stats.GetStatValue("Comfort") >= 0)
        {
            return 2;
        }
        return 0;
    }
    public override NeedDeltaReason ComfortState()
    {
        return new("Celebrating", 7.5f);
    }
    public override void Activate()
    {
        base.Activate();
        emoteDelay = Manager<TimeManager>.Instance.seconds + 0.25f * UnityEngine.Random.value;
    }
    public override void Deactivate()
    {
        base.Deactivate();
        if (instincts.character.bodyVerbs.verb as EmoteVerb != null)
        {
            // Interrupt the emote if the instinct ends without doing it, cancelling completion reaction updates.
            instincts.character.bodyVerbs.verb.Complete();
        }
    }
    public override void Execute()
    {
        base.Execute();
        // Nothing to do if executing.
        if (command == null)
        {
            // Wait a random amount of time to prevent spamming attempts.
            if (Manager<TimeManager>.Instance.seconds > emoteDelay)
            {
                if (UnityEngine.Random.value > 0.5f)
                {
                    if (!AttemptCommand(new EmoteCommand(instincts.character, "Armature|Dance1")))
                    {
                        emoteDelay = Manager<TimeManager>.Instance.seconds + UnityEngine.Random.value;
                    }
                }
                else if (!AttemptCommand(new EmoteCommand(instincts.character, "Armature|Cheer1")))
                {
                    emoteDelay = Manager<TimeManager>.Instance.seconds + UnityEngine.Random.value;
                }
            }
        }
    }

    private TimeStamp emoteDelay;
}

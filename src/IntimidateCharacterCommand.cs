/// <summary>
/// Walks the executor to a prisoner or serf and performs the intimidation verb, passing along the
/// stored escape instinct. CanExecute refuses only self-intimidation, with code 5000. Each Tick
/// completes the command when the target is missing, dead, off map, no longer a Prisoner or Serf,
/// or has obedience of at least 1.0. A finished intimidation verb completes the command, while a
/// finished walk just clears the slot. An interrupted or failed verb blocks, and a failed walk
/// blocks with a path failure. Within 0.5 pathing distance the verb starts; otherwise a
/// 0.5-tolerance walk toward the target starts.
/// </summary>
public class IntimidateCharacterCommand : Command
{
    public const int INTIMIDATE_COMMAND_BLOCKED_SELF_INTIMIDATION = 5000;
    private Character targetCharacter;
    private EscapeInstinct escapeInstinct;

    public override string RelevantSkill() => "Guarding";

    public IntimidateCharacterCommand(OctSaveInitializer initializer) : base(initializer) { }

    public IntimidateCharacterCommand(
      Actor owner,
      Character targetCharacter,
      EscapeInstinct escapeInstinct)
      : base(owner)
    {
        this.targetCharacter = targetCharacter;
        this.escapeInstinct = escapeInstinct;
    }

    public override string GetBlockedReason(int code) => code == 5000 ? "Cannot Intimidate Self" : base.GetBlockedReason(code);

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        if ((object)forExecutor.character == (object)this.targetCharacter)
        {
            this.BlockedFor(forExecutor, 5000);
            return false;
        }
        return true;
    }

    public override string ToString() => this.targetCharacter == null ? "Intimidating" : "Intimidating " + this.targetCharacter.GetName();

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (this.targetCharacter == null || this.targetCharacter.dead || this.targetCharacter.offMap || this.targetCharacter.pawn.title.type != PawnTitleType.Prisoner && this.targetCharacter.pawn.title.type != PawnTitleType.Serf || this.targetCharacter.pawn.obedience.GetValue(true) >= 1.0)
        {
            this.Complete();
        }
        else
        {
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                {
                    if (this.bodyVerb is IntimidateCharacterVerb)
                    {
                        this.Complete();
                        return;
                    }
                    this.bodyVerb = (Verb) null;
                }
                else if (this.bodyVerb.interrupted)
                {
                    this.Blocked();
                    return;
                }
                else if (this.bodyVerb.failed)
                {
                    this.Blocked(this.bodyVerb is GotoVerb ? COMMAND_BLOCKED_PATH_FAILED : 0);
                    return;
                }
            }
            if (this.bodyVerb != null)
                return;
            if (this.targetCharacter.GetPathingTargetDistance(this.executor.character) <= 0.5f)
                this.AttemptTransitionToVerb((Verb) new IntimidateCharacterVerb(this.targetCharacter, this.escapeInstinct));
            else
                this.AttemptTransitionToVerb((Verb) new GotoVerb((IPathingTarget) this.targetCharacter, this.targetCharacter.pos, true, "Melee", 0.5f));
        }
    }
}

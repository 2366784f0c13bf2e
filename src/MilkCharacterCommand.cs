/// <summary>
/// Milks a target character by checking its Milk stat, walking within 1 unit, and running a milking
/// verb. A GenericChildVerb is set on the target's body so it idles meanwhile; if the target
/// refuses, the milking verb fails and the command blocks. For a player faction whose milking
/// research is still locked, the constructor marks research dirty. CanExecute refuses Milk below 5
/// silently, except for micro requests, which only block (code 5000) below 1. Tick blocks when Milk
/// drops under 1 and otherwise walks through a GotoCommand child with 0.75 tolerance.
/// </summary>
public class MilkCharacterCommand : Command
{
    public const int MILK_COMMAND_BLOCKED_NO_MILK = 5000;
    protected Character target;

    public override string RelevantSkill() => "Ranching";

    public MilkCharacterCommand(OctSaveInitializer initializer) : base(initializer) { }

    public MilkCharacterCommand(Actor owner, Character target) : base(owner)
    {
        this.target = target;
        if (target.type.milkingResearchEntry == null || !Manager<FactionManager>.Instance.IsPlayerFaction(this.faction) || this.faction.kingdom.ResearchUnlocked(target.type.milkingResearchEntry))
            return;
        Manager<ResearchManager>.Instance.ResearchDirty();
    }

    public override string ToString() => this.target == null ? "Milking" : "Milking " + this.target.GetName();

    public override ResearchEntry ResearchEntry() => this.target.type.milkingResearchEntry;

    protected override Actor ResearchAt() => this.target;

    public override string GetBlockedReason(int code) => code == 5000 ? "No Milk" : base.GetBlockedReason(code);

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
    {
        if (!base.CanExecute(forExecutor, castingContext, parent, micro))
            return false;
        if (this.target.stats.GetStatValue("Milk") < 5f)
        {
            if (!micro)
                return false;
            if (this.target.stats.GetStatValue("Milk") < 1f)
            {
                this.BlockedFor(forExecutor, 5000);
                return false;
            }
        }
        return true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (this.executor == null)
            return;
        if (this.target.stats.GetStatValue("Milk") < 1f)
        {
            this.Blocked();
        }
        else
        {
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.interrupted)
                    this.bodyVerb = (Verb) null;
                else if (this.bodyVerb.failed)
                {
                    this.Blocked();
                    return;
                }
            }
            if (this.bodyVerb == null)
            {
                if (OctoberMath.DiffIgnoreFloorHeight(this.target.pos, this.executor.actor.pos).magnitude <= 1f)
                {
                    if (this.AttemptTransitionToVerb((Verb) new MilkCharacterVerb(this.target)))
                    {
                        GenericChildVerb child = new GenericChildVerb("Armature|Idle");
                        if (this.target.bodyVerbs.AttemptTransition((Verb) child))
                        {
                            this.bodyVerb.SetChild((Verb) child);
                            return;
                        }
                        this.bodyVerb.Failed();
                        this.Blocked();
                    }
                }
                else if (!this.AttemptExecuteChild((Command) new GotoCommand((Actor) this.executor.character, this.target, this.target.pos, true, "Ranching", 0.75f)))
                    this.Blocked();
            }
        }
    }
}

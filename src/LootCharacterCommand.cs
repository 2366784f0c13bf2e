/// <summary>
/// Walks the executor to a character and runs the loot verb until that character's inventory holds
/// no items. The constructor reports a looting tip action. Valid needs the character's corpse item
/// to exist, not be destroyed, and sit in an actor that is not destroyed. Tick completes on an
/// empty inventory. It blocks on an interrupted or failed verb, with a path failure when the verb
/// was a walk. It starts LootCharacterVerb within 0.5 pathing distance and otherwise walks there
/// under the Hauling skill.
/// </summary>
public class LootCharacterCommand : Command
{
    private Character targetCharacter;

    public override string RelevantSkill() => "Hauling";

    public LootCharacterCommand(OctSaveInitializer initializer) : base(initializer) { }

    public LootCharacterCommand(Actor owner, Character targetCharacter) : base(owner)
    {
        this.targetCharacter = targetCharacter;
        Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Looting.Loot");
    }

    public override void VisitFuturePathTargets(
      CommandCharacterFacet forExecutor,
      System.Action<UnityEngine.Vector3> visitor)
    {
        visitor(this.targetCharacter.pos);
    }

    public override string ToString() => this.targetCharacter == null ? "Looting" : "Looting " + this.targetCharacter.GetName();

    public override bool Valid()
    {
        if (!base.Valid() || this.targetCharacter == null || this.targetCharacter.corpseItem == null || this.targetCharacter.corpseItem.destroyed || this.targetCharacter.corpseItem.inActor == null)
            return false;
        return !this.targetCharacter.corpseItem.inActor.destroyed;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (this.targetCharacter.inventory.items.Count == 0)
        {
            this.Complete();
        }
        else
        {
            if (this.bodyVerb != null)
            {
                if (this.bodyVerb.complete)
                    this.bodyVerb = (Verb) null;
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
                this.AttemptTransitionToVerb((Verb) new LootCharacterVerb(this.targetCharacter));
            else
                this.AttemptTransitionToVerb((Verb) new GotoVerb((IPathingTarget) this.targetCharacter, this.targetCharacter.pos, true, this.RelevantSkill(), 0.5f));
        }
    }
}

/*
 * Has a character learn a research entry, optionally at a given actor it must stand near.
 * CanExecute and Tick both require the character's current skill stat or its maximum modified
 * attribute level to reach the entry's required skill. Tick completes once the pawn has the entry
 * unlocked. Until then it walks to the station through a child GotoCommand, and otherwise keeps a
 * ResearchVerb running.
 */
using UnityEngine;

public class ResearchCommand : Command {
    private ResearchEntry entry;
    private TimeStamp skillTimeout;
    private Actor at;


    public override string RelevantSkill()
    {
        return entry.skill;
    }

    public ResearchEntry GetEntry() {
        return entry;
    }

    public ResearchCommand(Actor owner, Actor at, ResearchEntry entry) : base(owner) {
        this.entry = entry;
        this.at = at;
    }

    public ResearchCommand(OctSaveInitializer initializer) : base(initializer) {}

    public override string ToString()
    {
        // The percentage is the pawn's progress fraction times 100, floored, so 0.457 is shown as
        // 45%.
        return "Learning " + entry.name + " (" + OctoberMath.FloorToInt(executor.character.pawn.ResearchProgress(entry) * 100f) + "%)";
    }

    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) {
            return false;
        }

        if(!entry.AvailableFor(forExecutor.character.pawn)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_CANNOT_LEARN);
            return false;
        }

        // Blocks only when both values fall short. Either the current stat or the maximum modified
        // attribute level reaching requiredSkill is enough.
        if(forExecutor.character.stats.GetStatValue(entry.skill) < entry.requiredSkill && forExecutor.character.GetMaxModifiedAttributeLevel(entry.skill) < entry.requiredSkill) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_CANNOT_LEARN);
            return false;
        }

        if(at != null && !at.CanPathTo(forExecutor.actor)) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
            return false;
        }

        return true;
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor)
    {
        skillTimeout = TimeStamp.Zero;

        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        //just in case we had to pay for something
        if(executor.character.pawn.ResearchUnlocked(entry)) {
            Complete();
            return;
        }

        //not close enough for interaction
        if(at != null && at.GetPathingTargetDistance(executor.character) > 0.75f) {
            // The walk uses the same 0.75 range as the check above, so arrival stops further
            // walking. If the child cannot start, the command blocks.
            if(!AttemptExecuteChild(new GotoCommand(executor.character, at, at.pos, true, entry.skill, 0.75f))) {
                Blocked();
            }
            return;
        }

        // Repeats the CanExecute skill test each tick, so a skill drop during the work blocks the
        // command.
        if(executor.character.stats.GetStatValue(entry.skill) < entry.requiredSkill && executor.character.GetMaxModifiedAttributeLevel(entry.skill) < entry.requiredSkill) {
            Blocked();
            return;
        }

        skillTimeout = TimeStamp.Zero;

        if(bodyVerb != null){
            if(bodyVerb.complete){
                bodyVerb = null;
            } else if(bodyVerb.interrupted){
                bodyVerb = null;
            } else if(bodyVerb.failed){
                // A failed research verb is not fatal. It is cleared and a new ResearchVerb is
                // issued on the same tick.
                bodyVerb = null;
            }
        }

        if(bodyVerb == null){
            AttemptTransitionToVerb(new ResearchVerb(entry, at));
        }
    }
}

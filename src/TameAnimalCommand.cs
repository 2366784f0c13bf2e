/*
 * Drives a character to tame one target animal. Assigned reserves the animal; each Tick then
 * either sends the tamer toward it through a child GotoCommand or, once within one unit, runs a
 * TameAnimalVerb. The command completes only when the animal joins the player's faction. If the
 * animal's current command is a RestCommand, both CanExecute and Tick block. For player-faction
 * commands, the constructor and PostLoad both put a ranching icon on the target.
 */
using System;

public class TameAnimalCommand : Command
{
	/// <summary>
	/// Block reason code that CanExecute reports when the target's current command is a
	/// RestCommand.
	/// </summary>
	public const int TAME_ANIMAL_COMMAND_RESTING = 100;

	public override string RelevantSkill() 
	{
		return "Ranching";
	}

	public TameAnimalCommand(OctSaveInitializer initializer) : base(initializer) {}

	Character target;
	public TameAnimalCommand(Actor owner, Character target) : base(owner)
	{
		this.target = target;
		// When taming needs research that this command's player faction has not unlocked,
		// ResearchDirty is called so the research manager re-evaluates.
		if (target.type.tamingResearchEntry != null && 
			Manager<FactionManager>.Instance.IsPlayerFaction(faction) && 
			!faction.kingdom.ResearchUnlocked(target.type.tamingResearchEntry))
		{
			Manager<ResearchManager>.Instance.ResearchDirty();
		}
		if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
		{
			AddIconToTarget("Oct.Commands.Icons.Ranching", target);
		}
	}

	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, Action<UnityEngine.Vector3> visitor)
	{
		visitor(target.pos);
	}

	/// <summary>
	/// The save-initializer constructor does not add the icon, so a loaded command adds it here
	/// after base.PostLoad.
	/// </summary>
	public override void PostLoad()
	{
		base.PostLoad();
		if (Manager<FactionManager>.Instance.IsPlayerFaction(faction))
		{
			AddIconToTarget("Oct.Commands.Icons.Ranching", target);
		}
	}

	public override string ToString ()
	{
		if (target != null)
		{
			return "Taming " + target.GetName();
		}
		return "Taming";
	}

	public override ResearchEntry ResearchEntry ()
	{
		return target.type.tamingResearchEntry;
	}

	protected override Actor ResearchAt()
	{
		return target;
	}

	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro))
		{
			return false;
		}
		if (target.commands.command is RestCommand)
		{
			BlockedFor(forExecutor, TAME_ANIMAL_COMMAND_RESTING, target.GetName() + " Is Resting");
			return false;
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext)) {
			return false;
		}
		
		// The target stays reserved until Unassigned releases it; if another actor holds it,
		// assignment fails.
		if (!executor.actor.TryReserve(target, BlockToCancelReservation)) {
			return false;
		}

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		fromExecutor.actor.ReleaseIfReserved(target, BlockToCancelReservation);
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Success is judged by the target's faction, not by the taming verb finishing, so a target
		// tamed by any means completes the command.
		if (Manager<FactionManager>.Instance.IsPlayerFaction(target.faction)) {
			Complete();
			return;
		}
		if (target.commands.command is RestCommand)
		{
			Blocked(0);
			return;
		}
		
		// A verb that completed or was interrupted is cleared so the block below picks the next
		// step in the same tick; only a failed GotoVerb blocks, and other failed verbs are
		// retried.
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					bodyVerb = null;
				}
			}
		}
		
		if (bodyVerb == null) {
			// Distance ignores floor height. For example, a target at (3,0,0) and a tamer at
			// (2,0,0) are 1 apart, so taming starts; at 1.5 apart a GotoCommand with 0.75 stopping
			// distance runs instead, and Blocked(0) follows if that child cannot start.
			if (OctoberMath.DiffIgnoreFloorHeight(target.pos, executor.actor.pos).magnitude <= 1f) {
				AttemptTransitionToVerb(new TameAnimalVerb(target));
			} else if (!AttemptExecuteChild(new GotoCommand(executor.character, target, target.pos, true, "Ranching", 0.75f))) {
				Blocked(0);
			}
		}
	}
}

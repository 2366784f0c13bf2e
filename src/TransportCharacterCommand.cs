/*
 * Carries a character either to a free bed or, once SetLeaveDest has been called, to a leave tile.
 * In bed mode, CanExecute picks the highest-scoring free bed and passes it through the casting
 * context. Assigned then reserves both the carried character and that bed. Each Tick, the command
 * completes once the target is gone, dead or in bed. If the target is not yet carried, a
 * PickUpActorCommand child fetches them; once carried, the carrier walks to the leave tile or to
 * within 0.25 of the bed and runs PutCharacterInBedVerb. Unassigned drops the character and
 * releases both reservations.
 */
using UnityEngine;

public class TransportCharacterCommand : Command
{
	public Character targetCharacter;
	/// <summary>
	/// Set only by Assigned; it is cleared when the bed verb starts or when the executor is
	/// unassigned.
	/// </summary>
	private BedPropActor targetBed;

	public void SetLeaveDest(TilePos leaveDest)
	{
		this.leaveDest = leaveDest;
	}

	public override string RelevantSkill() 
	{
		return "Nursing";
	}

	/// <summary>
	/// TilePos.Invalid selects bed mode; any other value sends the carrier to that tile instead of
	/// a bed.
	/// </summary>
	public TilePos leaveDest { get; private set; } = TilePos.Invalid;

	public TransportCharacterCommand(OctSaveInitializer initializer) : base(initializer) {}

	public TransportCharacterCommand(Actor owner, Character targetCharacter) : base(owner)
	{
		this.targetCharacter = targetCharacter;
	}

	public override void VisitFuturePathTargets (CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
	{
		// The target's position is no longer a path target once the executor is carrying them.
		if (!forExecutor.character.carrying.Contains(targetCharacter))
		{
			visitor(targetCharacter.pos);
		}

		if (targetBed != null)
		{
			visitor(targetBed.pos);
		}
	}

	public override string ToString ()
	{
		if (targetCharacter != null)
		{
			return "Transporting " + targetCharacter.GetName();
		}
		return "Transporting";
	}

	public override bool CanExecute (CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false)
	{
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) {
			return false;
		}
		if (forExecutor.character == targetCharacter)
		{
			BlockedFor(forExecutor, 0, "Cannot Carry Self");
			return false;
		}
		// Passes when the target is unreserved or is reserved by this executor.
		if (targetCharacter.reservedBy != forExecutor.actor && targetCharacter.reservedBy != null)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by " + targetCharacter.reservedBy.GetName());
			return false;
		}
		// A target that is not attached to anyone must be reachable. One already attached to this
		// executor skips the path check, and one attached to another actor blocks.
		if (targetCharacter.attachedTo == null)
		{
			if (!targetCharacter.CanPathTo(forExecutor.actor)) {
				BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE);
				return false;
			}
		}
		else if (targetCharacter.attachedTo != forExecutor.actor)
		{
			BlockedFor(forExecutor, COMMAND_BLOCKED_CARRIED, "Carried by " + targetCharacter.attachedTo.GetName());
			return false;
		}
		if (leaveDest == TilePos.Invalid)
		{
			// PropPreds.character is set only for the scoring call, so the free-bed predicate can
			// judge beds for this character, and it is reset to null straight after.
			PropPreds.character = targetCharacter;
			var bed = Manager<PropManager>.Instance.HighestScoringPropByPred(PropPreds.FreeBedPropScorePred, PropState.Completed) as BedPropActor;
			PropPreds.character = null;
			if (bed == null)
			{
				BlockedFor(forExecutor, COMMAND_BLOCKED_REQUIRES, "No Available Bed");
				return false;
			}
			if (!bed.CanPathTo(forExecutor.actor))
			{
				BlockedFor(forExecutor, COMMAND_BLOCKED_UNREACHABLE, "Bed Unreachable");
				return false;
			}
			if (castingContext != null)
			{
				castingContext.SetValue("bed", bed);
			}
		}
		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext)
	{
		if (!base.Assigned(castingContext)) {
			return false;
		}
		if (!executor.actor.TryReserve(targetCharacter, BlockToCancelReservation)) {
			return false;
		}
		if (leaveDest == TilePos.Invalid)
		{
			// Requires a non-null bed from the context that CanExecute filled; without one, or
			// when the bed cannot be reserved, assignment fails.
			if (castingContext.GetValue<BedPropActor>("bed") is {} bed)
			{
				if (executor.actor.TryReserve(bed, BlockToCancelReservation)) {
					targetBed = bed;
				} else {
					return false;
				}
			} else {
				return false;
			}
		}
		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor)
	{
		// A carried target is dropped before the reservations are released.
		if (fromExecutor.character.carrying.Contains(targetCharacter))
		{
			fromExecutor.character.Drop(targetCharacter);
		}
		fromExecutor.actor.ReleaseIfReserved(targetCharacter, BlockToCancelReservation);
		if (targetBed != null)
		{
			fromExecutor.actor.ReleaseIfReserved(targetBed, BlockToCancelReservation);
			targetBed = null;
		}
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		Character executorCharacter = (Character)executor.actor;
		// These checks come before the verb handling, so a target who is gone, dead or already in
		// bed ends the command even while a verb is running.
		if (targetCharacter == null || targetCharacter.destroyed) {
			Complete();
			return;
		}

		if (targetCharacter.dead) {
			Complete();
			return;
		}
		
		if (targetCharacter.inBed != null)
		{
			Complete();
			return;
		}
		// In bed mode, a missing reserved bed blocks the command. This covers a bed released when
		// the bed verb started, where the verb then failed before the target got in.
		if (leaveDest == TilePos.Invalid && targetBed == null) {
			Blocked();
			return;
		}

		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				// A completed StoreItemVerb ends the command; other completed verbs are cleared so
				// the next step is chosen.
				if (bodyVerb is StoreItemVerb) {
					Complete();
					return;
				} else {
					bodyVerb = null;
				}
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					// Unlike the other verb failures in these commands, a failed non-Goto verb
					// cancels the whole transport.
					Cancel();
					return;
				}
			}
		}

		if (bodyVerb == null)
		{
			if (executor.character.carrying.Contains(targetCharacter))
			{
				// A GotoVerb to the leave tile is issued each time the body verb is free.
				if (leaveDest != TilePos.Invalid){
					AttemptTransitionToVerb(new GotoVerb(null, (Vector3)leaveDest, true, RelevantSkill(), 0.25f));
				} else if (targetBed.GetPathingTargetDistance(executorCharacter) > 0.25f) {
					AttemptTransitionToVerb(new GotoVerb(targetBed, targetBed.pos, true, RelevantSkill(), 0.25f));
				} else {
					// The bed is kept in a local before the field is cleared, so the verb still
					// gets the bed after its reservation has been released.
					BedPropActor bed = targetBed;
					if (targetBed != null)
					{
						executor.actor.ReleaseIfReserved(targetBed, BlockToCancelReservation);
						targetBed = null;
					}
					AttemptTransitionToVerb(new PutCharacterInBedVerb(targetCharacter, bed));
				}
			} else {
				// While the target is not carried, the pickup child runs first; the command blocks
				// if that child cannot start.
				if (!AttemptExecuteChild(new PickUpActorCommand(executor.character, targetCharacter, RelevantSkill(), null))) {
					Blocked();
				}
			}
		}
	}
}

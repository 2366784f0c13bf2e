/*
 * Walks a character to a RelaxSpot and sits there, holding the spot's seat reservation while
 * assigned. Tick cancels when the seat or point of interest is destroyed or unbuilt, when the seat
 * reservation is lost, or when someone else relaxes at the spot. It completes once the character's
 * relaxSpot is the target, which for a top-level micro command is delayed by a random timer.
 */
using UnityEngine;
using System;

public class SitDownCommand : Command
{
	public RelaxSpot target {
		get;
		private set;
	}

	/// <summary>
	/// Time at which a top-level micro command stops sitting; zero means the timer has not been
	/// started.
	/// </summary>
	public TimeStamp until {
		get;
		private set;
	}

	public SitDownCommand(Actor owner, RelaxSpot target) : base(owner) {
		this.target = target;
	}
	public SitDownCommand(OctSaveInitializer initializer) : base(initializer) {}

	/// <summary>
	/// The only future path target is the spot's qtr position.
	/// </summary>
	public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, Action<Vector3> visitor) {
		visitor.Invoke(target.qtr);
	}

	public override string ToString() {
		return "Sitting";
	}

	/// <summary>
	/// Sitting continues for as long as the character is still recorded as relaxing at this spot.
	/// </summary>
	public override bool ContinueSitting() {
		return executor.character.relaxSpot == target;
	}

	public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
		if (!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;

		if (target.seat != null) {
			if (target.seat.reservedBy != null && target.seat.reservedBy != forExecutor.actor) {
				BlockedFor(forExecutor, Command.COMMAND_BLOCKED_RESERVED, "Reserved by " + target.seat.reservedBy.GetName());
				return false;	
			}
		}

		// Another character relaxing at the spot makes the command inapplicable without recording
		// a block reason.
		var relaxingCharacter = Manager<CharacterManager>.Instance.CharacterRelaxingAt(target.qtr);
		if (relaxingCharacter != null && relaxingCharacter != forExecutor.character) {
			return false;
		}

		return true;
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;

		if (target.seat != null) {
			if (!executor.actor.TryReserve(target.seat, BlockToCancelReservation)) return false;
		}

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		if (target.seat != null) {
			fromExecutor.actor.ReleaseIfReserved(target.seat, BlockToCancelReservation);
		}
		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (target.seat != null) {
			if (target.seat.destroyed) {
				Cancel();
				return;
			}

			if (!target.seat.buildComplete) {
				Cancel();
				return;
			}
			
			// Losing the seat reservation that Assigned took ends the command.
			if (target.seat.reservedBy != executor.actor) {
				Cancel();
				return;
			}
		}

		var relaxingCharacter = Manager<CharacterManager>.Instance.CharacterRelaxingAt(target.qtr);
		if (relaxingCharacter != null && relaxingCharacter != executor.character) {
			Cancel();
			return;
		}

		if (target.poi != null) {
			if (target.poi.destroyed) {
				Cancel();
				return;
			}
			var prop = target.poi as PropActor;
			if (prop != null && !prop.buildComplete) {
				Cancel();
				return;
			}
		}

		// Once seated, non-micro and child commands finish at once. A top-level micro command sets
		// until once, to now plus 60 times OctoberMath.DistributedRandom(1f, 3f) seconds, so a
		// return of 2 gives 120 seconds, and completes after that time passes.
		if (executor.character.relaxSpot == target) {
			if (executor.micro) {
				if (parent == null) {
					if (until.IsZero()) {
						until = Manager<TimeManager>.Instance.seconds + 60f * OctoberMath.DistributedRandom(1f, 3f);
					}
					if (Manager<TimeManager>.Instance.seconds > until) {
						Complete();
						return;
					}
				} else {
					Complete();
					return;
				}
			}
			else {
				Complete();
				return;
			}
		}
	
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else {
				if (bodyVerb.interrupted) {
					Blocked(0, null);
					return;
				}
				if (bodyVerb.failed) {
					Blocked(0, null);
					return;
				}
			}
		}
		// With a seat, closeness is the pathing distance to it; without one, it is the flat
		// distance to qtr ignoring floor height. Under 0.25 the SitDownVerb starts; otherwise a
		// GotoCommand child walks to qtr with the same 0.25 finish distance.
		if (target.seat != null) {
			var distance = target.seat.GetPathingTargetDistance(executor.actor, null);
			if (distance < 0.25f) {
				AttemptTransitionToVerb(new SitDownVerb(target));
			} else {
				if (!AttemptExecuteChild(new GotoCommand(
					executor.character, target.seat, target.qtr, false, null, /*completeDist*/ 0.25f	
				))) {
					Blocked(0, null);
				}
			}
		} else {
			var distance = OctoberMath.DiffIgnoreFloorHeight(target.qtr, executor.character.pos).magnitude;
			if (distance < 0.25f) {
				AttemptTransitionToVerb(new SitDownVerb(target));
			} else {
				if (!AttemptExecuteChild(new GotoCommand(
					// executor
					executor.character,
					// target
					null,
					// targetQTR
					target.qtr,
					// allowPartialCompletion,
					false,
					// verb,
					null,
					/*completeDist*/ 0.25f
				))) {
					Blocked(0, null);
				}
			}
		}
	}
}

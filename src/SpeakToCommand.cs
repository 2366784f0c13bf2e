/*
 * Moves a character to talk with another. When the target is more than 3 away by path or out of
 * sight, the speaker walks to within 2.5, or completes if the command is neither controlled nor
 * following. In range, the speaker turns to face the target and, if controlled, starts a
 * conversation between the two pawns. Uncontrolled speakers also stop on timeout or when the
 * target's party leaves.
 */
using UnityEngine;

public class SpeakToCommand : Command
{
	private TimeStamp timeout;
	private bool follow;

	public Character target {
		get; 
		private set;
	}
	public bool controlled {
		get;
		private set;
	}

	/// <summary>
	/// A positive timeoutInMinutes sets an absolute deadline from the current time; zero or less
	/// leaves timeout zero, which Tick reads as no timeout.
	/// </summary>
	public SpeakToCommand(Actor owner, Character target, float timeoutInMinutes = 0f, bool follow = true, bool controlled = false) : base(owner) {
		this.target = target;
		if (timeoutInMinutes > 0f) {
			timeout = Manager<TimeManager>.Instance.seconds + timeoutInMinutes * 1f;
		} else {
			timeout = TimeStamp.Zero;
		}
		this.follow = follow;
		this.controlled = controlled;
	}
	public SpeakToCommand(OctSaveInitializer initializer) : base(initializer) {}

	public override string ToString() {
		if (target != null) {
			return "Speaking to " + target.GetName();
		}
		return "Speaking";
	}

	/// <summary>
	/// Matches the range test in Tick: line of sight and a pathing distance of at most 3.
	/// </summary>
	public override bool ContinueSitting() {
		return executor.character.perception.GetLineOfSight(target, null, null) && target.GetPathingTargetDistance(executor.actor, null) <= 3f;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		if (!executor.character.controlled) {
			if (!timeout.IsZero() && Manager<TimeManager>.Instance.seconds > timeout) {
				Complete();
				return;
			}
			if (target.pawn != null) {
				if (target.pawn.party?.leaving == true) {
					Complete();
					return;
				}
			} else if (target.nonPawnParty?.leaving == true) {
				Complete();
				return;
			}
		}
		
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				bodyVerb = null;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED, null); return;
				}
				bodyVerb = null;
			}
		}

		if (bodyVerb == null) {
			bool reachedTarget = false;
			// The walk stops at 2.5, inside the 3 threshold, so an arrival does not immediately
			// trigger another walk.
			if (target.GetPathingTargetDistance(executor.actor, null) > 3f) {
				reachedTarget = true;
			} else if (!executor.character.perception.GetLineOfSight(target, null, null)) {
				reachedTarget = true;
			}
			if (reachedTarget) {
				if (controlled || follow) {
					AttemptTransitionToVerb(new GotoVerb(
						// target
						target,
						// targetPos
						target.pos,
						// allowPartialCompletion
						false,
						// relevantSkill
						null,
						// completeDist
						/*minConversationDist*/ 2.5f
					));
				} else {
					Complete();
				} 
			} else {
				// Arrived at conversation dist.
				if (controlled && target.pawn != null) {
					// A conversation is begun only while the conversation manager reports none in
					// progress.
					if (!Manager<ConversationManager>.Instance.inConversation) {
						Manager<ConversationManager>.Instance.BeginConversation(executor.character.pawn, target.pawn);
					}
				}
				if (!executor.character.IsRotating()) {
					// Implicit wait until the other character is done rotating themselves.
					var currForward = executor.character.rot.forward;
					var targetForward = (target.pos - executor.character.pos).normalized;
					var dotRot = Vector3.Dot(currForward, targetForward);
					// A dot product below 0.9 means the facing differs by more than about 26
					// degrees, so small differences do not cause constant turning.
					if (dotRot < 0.9f) {
						executor.character.SetForward(targetForward, false);
					}
				}
			}
		}
	}
}

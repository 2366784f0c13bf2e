/*
 * Walks a nurse to a character and soothes their pain, completing as soon as the target's
 * Tolerance stat reaches 100, which each Tick checks before anything else.
 */
using UnityEngine;

public class SootheCharacterCommand : Command
{
	private Character targetCharacter;

	public override string RelevantSkill() { return "Nursing"; }

	public SootheCharacterCommand(OctSaveInitializer initializer) : base(initializer) {}
	public SootheCharacterCommand(Actor owner, Character targetCharacter) : base(owner) {
		this.targetCharacter = targetCharacter;
	}

	public override string ToString() {
		if (targetCharacter != null) {
			return "Soothing " + targetCharacter.GetName() + "'s Pain";
		}
		return "Soothing Pain";
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		var tolerance = targetCharacter.GetFacet<StatFacet>().GetStatValue("Tolerance");
		if (tolerance >= 100f) {
			Complete();
			return;// Not In Pain
		}

		// Any interrupted or failed verb blocks; a failed walk uses the path-failed reason instead
		// of the default.
		if (bodyVerb != null) {
			if (bodyVerb.complete) {
				bodyVerb = null;
			} else if (bodyVerb.interrupted) {
				Blocked(0, null); return;
			} else if (bodyVerb.failed) {
				if (bodyVerb is GotoVerb) {
					Blocked(COMMAND_BLOCKED_PATH_FAILED, null); return;
				}
				Blocked(0, null); return;
			}
		}

		if (bodyVerb == null) {
			var distance = targetCharacter.GetPathingTargetDistance(executor.character, null);
			// Within a pathing distance of 0.5 the soothe verb starts; otherwise the executor
			// walks toward the target with the same 0.5 finish distance.
			if (distance <= 0.5f) {
				AttemptTransitionToVerb(new SootheCharacterVerb(targetCharacter));
			} else {
				AttemptTransitionToVerb(new GotoVerb(
					// target
					targetCharacter,
					// targetPos
					targetCharacter.pos,
					// allowPartialCompletion
					true,
					// relevantSkill
					"Nursing",
					// completeDist
					0.5f
				));
			}
		}
	}
}

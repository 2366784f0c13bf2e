/*
 * Makes a panicking character wander between random nearby spots while scaling its move speed by
 * its Panic stat. Assigned attaches a MoveSpeed multiplier, Tick updates it every tick, and
 * Unassigned removes it. Tick picks a target tile within the character's current room and walks
 * there. On arrival it clears the target, so a new spot is chosen.
 */
using UnityEngine;

public class PanicCommand : Command {
	private StatMultiplier multiplier;

	private TilePos targetPos = TilePos.Invalid;

	public PanicCommand(Actor owner) : base(owner) { }

	public PanicCommand(OctSaveInitializer initializer) : base(initializer) { }

	public override string ToString() {
		return "Panicing";
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;

		// Starts as a neutral multiplier. Tick sets the real factor and dereferences this field,
		// so it depends on Assigned having run.
		this.multiplier = this.executor.character.stats.AddStatMultiplier("MoveSpeed", "Paniced", 1f, 0f);

		return true;
	}

	protected override void Unassigned(CommandCharacterFacet fromExecutor) {
		if (this.multiplier != null) {
			fromExecutor.character.stats.RemoveStatMultiplier(this.multiplier);
			this.multiplier = null;
		}

		base.Unassigned(fromExecutor);
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		
		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.interrupted) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.failed) {
				if  (this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					this.bodyVerb = null;
				}
			}
		}

		// Example: a Panic of 25 gives 1 + 25 * 0.04 = 2, doubling move speed.
		this.multiplier.SetMultiplier(1f + executor.character.stats.GetStatValue("Panic") * 0.04f);

		if (this.bodyVerb == null) {
			if (targetPos == TilePos.Invalid) {
				RoomActor cell = this.executor.character.GetCell();
				// The required minimum distance is random, from 0.5 to 5 tiles. When the character
				// is in a room, candidate tiles outside that room are rejected.
				float dist = 0.5f + UnityEngine.Random.value * 4.5f;
				Manager<PathingManager>.Instance.FindSuitableSpot(this.executor.character, (TilePos)this.executor.character.pos, ref this.targetPos, BlockingQuery.Pathing, delegate(TilePos potPos) {
					if (cell != null && !cell.tileIndex.Contains(potPos)) return false;
					return (potPos - this.executor.character.tilePos).magnitude >= dist;
				});
			} else {
				// Being within 0.25 of the target, ignoring floor height, counts as arrived.
				// Resetting targetPos makes the next tick search for a new spot.
				if (OctoberMath.DiffIgnoreFloorHeight(this.executor.actor.pos, (UnityEngine.Vector3)targetPos).magnitude > 0.25f) {
					this.AttemptTransitionToVerb(new GotoVerb(null, ((UnityEngine.Vector3)this.targetPos)));
				} else {
					targetPos = TilePos.Invalid;
				}
			}
		}
	}
}

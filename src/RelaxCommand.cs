/*
 * Has a character relax at a spot for a set time, either sitting there or standing at it. Assigned
 * picks the spot from the character's relax instinct, or uses its current quarter-tile when it has
 * none, and chooses a random duration if none was given. Tick reaches the spot, uses any fuel
 * burner on the spot's prop, and starts the timer on first arrival. The command completes once
 * that time passes and cancels when no spot was found.
 */
using UnityEngine;

public class RelaxCommand : Command {
	private float time;
	private TimeStamp until;

	private RelaxSpot spot = RelaxSpot.None;

	public RelaxCommand(Actor owner, float time = 0f) : base(owner) {
		this.time = time;
	}

	public RelaxCommand(OctSaveInitializer initializer) : base(initializer) { }

	public override string ToString() {
		return "Relaxing";
	}

	/// <summary>
	/// Keeps the character seated only while its relax spot is still this command's spot.
	/// </summary>
	public override bool ContinueSitting() {
		return this.executor.character.relaxSpot == this.spot;
	}

	protected override bool Assigned(OctScriptContext castingContext) {
		if (!base.Assigned(castingContext)) return false;

		RelaxInstinct ri = executor.character.instincts.GetInstinctOfType<RelaxInstinct>();
		if (ri != null) {
			this.spot = ri.FindRelaxingSpot(false);
		} else {
			spot = new RelaxSpot((QtrTilePos) executor.character.pos, false);
		}

		// A zero time becomes (0.5 + Random.value * 0.5) * 60, which is 30 to 60 seconds.
		if (this.time == 0) this.time = (0.5f + UnityEngine.Random.value * 0.5f) * 60f;

		return true;
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (this.spot == RelaxSpot.None) {
			this.Cancel();
			return;
		}

		// until stays zero until the character arrives, so travel time is not counted toward the
		// relax duration.
		if (!until.IsZero() && Manager<TimeManager>.Instance.seconds > until) {
			this.Complete();
			return;
		}

		if (this.bodyVerb != null) {
			if (this.bodyVerb.complete) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.interrupted) {
				this.bodyVerb = null;
			} else if (this.bodyVerb.failed) {
				if (this.bodyVerb is GotoVerb) {
					this.Blocked(COMMAND_BLOCKED_PATH_FAILED);
					return;
				} else {
					this.bodyVerb = null;
				}
			}
		}

		if (this.bodyVerb == null) {
			if (this.spot.sit) {
				if (this.executor.character.relaxSpot != this.spot) {
					// Sitting runs as a child command. The seated branch below runs once the
					// character's relax spot matches this spot.
					this.AttemptExecuteChild(new SitDownCommand(this.executor.character, this.spot));
				} else {
					if (this.spot.poi is PropActor poi) {
					FuelBurnerPropFacet fbf = poi.GetFacet<FuelBurnerPropFacet>();
					if (fbf != null) fbf.TryUse();
					}
					if (this.until.IsZero()) this.until = Manager<TimeManager>.Instance.seconds + this.time;
				}
			} else {
				Vector3 diff = OctoberMath.DiffIgnoreFloorHeight(executor.actor.pos, (Vector3)spot.qtr);
				// A standing spot counts as reached within 0.5, ignoring floor height.
				if (diff.magnitude > 0.5f) {
					this.AttemptTransitionToVerb(new GotoVerb(null, (Vector3)spot.qtr));
				} else {
					if (this.spot.poi is PropActor poi) {
						FuelBurnerPropFacet fbf = poi.GetFacet<FuelBurnerPropFacet>();
						if (fbf != null) fbf.TryUse();
					}
					if (this.until.IsZero()) this.until = Manager<TimeManager>.Instance.seconds + this.time;
				}
			}
			return;
		}
	}
}

/// <summary>
/// Tills one tile: the executor faces it with the primary item drawn, and each Farming interval
/// rolls to turn the tile into tilled soil. Completion comes on the tick that finds the tile
/// already tilled, including when it was tilled before this verb started.
/// </summary>
public class TillSoilVerb : Verb {
	TilePos tile;

	TimeStamp timeToTill;

	public TillSoilVerb(OctSaveInitializer initializer) : base(initializer) { }

	public TillSoilVerb(TilePos tile) {
		this.tile = tile;
	}

	protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		// The tile position is cast to a world vector to aim the executor.
		this.executor.character.SetForward(((UnityEngine.Vector3)this.tile - this.executor.actor.pos).normalized, false);
		var visitee = (Character)executor.actor;
		visitee.animations.PlayAnimation("Armature|Till");
		// First interval rolls on Farming, as do later ones.
		this.timeToTill = RollRate("Farming");
		visitee.inventory.Draw("Primary");
	}

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		// Stows the primary item drawn in Assigned.
		from.character.inventory.Stow("Primary");
		base.Unassigned(from, nextVerb);
	}

	public override void Tick(float dt) {
		base.Tick(dt);

		if (Manager<TerrainManager>.Instance.TileSubstance(this.tile) != Manager<FarmingManager>.Instance.tilledSoil) {
			if (Manager<TimeManager>.Instance.seconds >= this.timeToTill) {
				this.timeToTill = RollRate("Farming");

				// This local is the Character and hides the executor facet property within this
				// block.
				var executor = ((Character)this.executor.actor);
				if (executor.SuccessRoll("Farming", 0.5f, 1.0f)) {
					Manager<TerrainManager>.Instance.SetSubstance(this.tile, Manager<FarmingManager>.Instance.tilledSoil);
					executor.AwardExperience("Farming", 2.0f);
				} else {
					executor.AwardExperience("Farming", 10.0f/3.0f);
				}
			}
		} else {
			Complete();
		}
	}
}

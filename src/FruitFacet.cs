/*
 * Tracks fruit on a foliage actor. A fruit count is set when the plant blooms, ripeness grows each
 * tick while the plant is mature, in season and not burning, and a decay accumulator removes whole
 * fruit when the plant is out of season, burned or burning. UpdateStage maps ripeness onto the
 * fruit type's stage list after every tick and bloom, and a null stage cancels any pending pick
 * command. The facet also offers a shared harvest or forage command and a third-person pick
 * interaction, and both remove fruit through PickFruit.
 */
using UnityEngine;

public class FruitFacet : Facet
{
	public Foliage foliage { get { return this.actor as Foliage; } }

	/// <summary>
	/// Not saved; UpdateStage rebuilds it on each Tick and Bloom.
	/// </summary>
	[field: OctSaveIgnoreField]
	public FruitStage stage { get; private set; }

	public FruitType fruitType { get; private set; }
	public int fruit { get; private set; }
	public float ripeness { get; private set; }
	public float decay { get; private set; }
	public string lastSeason { get; private set; }
	/// <summary>
	/// Per-bloom multiplier from 0.5 to 1.5 that scales both the fruit count and the growth rate.
	/// </summary>
	public float modifier { get; private set; }

	public PickFruitCommand pickCommand { get; private set; }
	/// <summary>
	/// Creates the command lazily: farm foliage gets a harvest command and wild foliage a forage
	/// command, both for the player faction. The onDestroy hook clears the cache so the next call
	/// issues a fresh command, and any cut command on the same foliage is cancelled.
	/// </summary>
	public PickFruitCommand  GetOrIssuePickCommand() {
		if (this.pickCommand == null) {
			var foliage = this.actor as Foliage;

			if (foliage.farm != null) {
				this.pickCommand = new HarvestFruitCommand (Manager<FactionManager>.Instance.playerFaction, this);
			}
			else {
				this.pickCommand = new ForageFruitCommand (Manager<FactionManager>.Instance.playerFaction, this);
			}
			this.pickCommand.onDestroy += this.ClearPickCommand;

			if (foliage.cutCommand != null) {
				foliage.cutCommand.Cancel ();
			}
		}
		return this.pickCommand;
	}
	void ClearPickCommand(Command command) {
		this.pickCommand = null;
	}

	public FruitFacet (OctSaveInitializer initializer) : base (initializer)
	{
	}

	public FruitFacet (Foliage foliage, FruitType type) : base (foliage, null)
	{
		this.fruitType = type;

		// A plant that is mature enough starts already bloomed, with a randomized ripeness, only
		// during map creation. Otherwise the first in-season Tick blooms it at ripeness zero.
		if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.CreatingMap && foliage.maturity > type.minMaturity) {
			this.Bloom (OctoberMath.DistributedRandom (0.0f, 1.0f, 2.0f));
		}
	}

	void RemoveFruit(int count) {
		// The count is clamped at zero. With dieAfterYield, emptying the plant clears the stage,
		// refreshes the fruit visuals if they exist and applies 1000 damage to the foliage.
		this.fruit = Mathf.Max (this.fruit - count, 0);
		if (this.fruit == 0 && this.fruitType.dieAfterYield) {
			this.stage = null;

			if (this.foliage.folBeh != null) {
				this.foliage.folBeh.UpdateFruit ();
			}
			this.foliage.Damage (null, 1000.0f);
		}
	}

	public override void Destroyed ()
	{
		if (this.pickCommand != null) {
			this.pickCommand.Cancel ();
		}
		base.Destroyed ();
	}

	public override void Tick (float dt)
	{
		base.Tick (dt);

		// There are two regimes. When not burning, fruit grows in season and otherwise decays 10
		// fruit per day. When burning, decay is scaled by the burning level.
		if (this.foliage.burning == 0.0f) {
			float season = 0.0f;
			var seasonObj = Manager<FoliageManager>.Instance.GetFoliageSeason (this.foliage.type);
			if (seasonObj != null) {
				season = seasonObj.growRate;
			}

			if (season > 0.0f) {
				// A plant whose burned value has reached 1 cannot grow and decays like an
				// out-of-season one.
				if (this.foliage.burned < 1.0f) {
					if (this.foliage.maturity > this.fruitType.minMaturity) {
						// An empty plant blooms again here, which resets ripeness to zero and
						// rolls a new count and modifier.
						if (this.fruit == 0) {
							this.Bloom (0.0f);
						}

						// dt / 1440 turns the tick into days, and the burning term is zero here,
						// so only burned counts. Example over 1440 seconds with FoliageRate 1,
						// ripenessPerDay 0.2, season 1, modifier 1, burned 0.5 and watered 0: 1 ×
						// 0.2 × 1 × 1 × 0.5 × 0.5 = 0.05 ripeness.
						float amount = dt / (60.0f * 24.0f);
						amount *= FoliageManager.FoliageRate;
						amount *= this.fruitType.ripenessPerDay;
						amount *= season;
						amount *= this.modifier;
						amount *= Mathf.Max (1.0f - (this.foliage.burning + this.foliage.burned), 0.0f);
						amount *= 0.5f + this.foliage.watered;
						this.Grow (amount);
					}
				}
				else {
					this.Decay (10.0f * dt / (60.0f * 24.0f));
				}
			}
			else {
				this.Decay (10.0f * dt / (60.0f * 24.0f));
			}
		}
		else if (this.foliage.burning > 0.0f) {
			// Burning decays 100 × burning fruit per day, so burning 0.5 removes about 50 fruit
			// per 1440 seconds.
			this.Decay (this.foliage.burning * 100.0f * dt / (60.0f * 24.0f));
		}

		this.UpdateStage ();

		this.lastSeason = Manager<TimeManager>.Instance.season;
	}

	public void Grow(float delta) {
		this.ripeness += delta;
		// Ripeness is capped at the last stage's threshold, which assumes the stages are ordered
		// by ripeness.
		if (this.ripeness > this.fruitType.stages [this.fruitType.stages.Count - 1].ripeness) {
			this.ripeness = this.fruitType.stages [this.fruitType.stages.Count - 1].ripeness;
		}
	}

	public void Bloom(float ripeness = 0) {
		this.ripeness = ripeness;
		this.modifier = 0.5f + Random.value;
		// Example: yield 10, maturity 0.8 and modifier 1.0 give floor(8.0) = 8 fruit.
		this.fruit = OctoberMath.FloorToInt (this.fruitType.yield * this.foliage.maturity * this.modifier);

		this.UpdateStage ();
	}

	/// <summary>
	/// Picks the last stage whose threshold is at or below the ripeness; with thresholds 0.3, 0.7
	/// and 1.0 and ripeness 0.75, the second stage wins. When there is no fruit or ripeness is
	/// under the first threshold, the stage stays null and a pending pick command is cancelled.
	/// </summary>
	public void UpdateStage() {
		this.stage = null;
		if (this.fruit > 0) {
			for (int i = 0; i < this.fruitType.stages.Count; ++i) {
				if (this.fruitType.stages [i].ripeness > this.ripeness) {
					break;
				}
				this.stage = this.fruitType.stages [i];
			}
		}

		if (this.stage == null) {
			if (this.pickCommand != null) {
				this.pickCommand.Cancel ();
			}
		}
	}

	public void Decay(float delta) {
		this.decay += delta;
		if (this.decay >= 1.0f) {
			// Only whole units leave, capped at the remaining fruit, and the fraction carries
			// over: decay 2.7 with 1 fruit removes 1 and leaves 1.7.
			int decay = Mathf.Min (OctoberMath.FloorToInt (this.decay), this.fruit);
			this.decay -= decay;
			this.RemoveFruit (decay);
		}
	}

	public void PickFruit(int fruit) {
		this.RemoveFruit (fruit);
	}

	public override void VisitProperties (IActorPropertyVisitor visitor)
	{
		base.VisitProperties (visitor);

		// Shown as a whole percent, e.g. ripeness 0.756 shows 75.
		visitor.VisitSingleIntProperty ("Ripeness", OctoberMath.FloorToInt (this.ripeness * 100.0f));

		if (this.stage != null && this.stage.itemType != null) {
			// The estimated yield is fruit × stage yield × the faction's average yield for the
			// Farming or Foraging skill at this stage's difficulty, rounded.
			visitor.VisitSummedIntProperty (this.stage.name, Mathf.RoundToInt (this.fruit * this.stage.yield * Manager<FactionManager>.Instance.GetAverageYield ((this.foliage.farm != null) ? "Farming" : "Foraging", this.stage.harvestDifficulty)));

			// Command entries are skipped while selection is tactical.
			if (!Manager<SelectionManager>.Instance.IsTactical ()) {
				if ((this.actor as Foliage).farm != null) {
					visitor.VisitSharedCommandProperty ("Harvest " + this.stage.name, this.GetOrIssuePickCommand, this.pickCommand, this.fruit > 0, Manager<CommandManager>.Instance.GetCommandType ("Oct.Commands.Types.Harvest"), -10, true);
				}
				else {
					visitor.VisitSharedCommandProperty ("Forage", this.GetOrIssuePickCommand, this.pickCommand, this.fruit > 0, Manager<CommandManager>.Instance.GetCommandType ("Oct.Commands.Types.Forage"), -10, true);
				}
			}
		}
	}

	public override void VisitThirdPersonInteractions (Character forCharacter, System.Action<IThirdPersonInteraction> visitor)
	{
		base.VisitThirdPersonInteractions (forCharacter, visitor);

		// The interaction needs fruit and a stage that yields an item; each use builds a new
		// PickFruitVerb for this facet.
		if (this.fruit > 0 && this.stage != null && this.stage.itemType != null) {
			if ((this.actor as Foliage).farm != null) {
				visitor.Invoke (new VerbThirdPersonInteraction (ThirdPersonInteractionType.Interact, this.foliage, "Harvest " + this.stage.name, delegate() {
					return new PickFruitVerb(this);
				}, 100.0f));
			}
			else {
				visitor.Invoke (new VerbThirdPersonInteraction (ThirdPersonInteractionType.Interact, this.foliage, "Forage " + this.stage.name, delegate() {
					return new PickFruitVerb(this);
				}, 100.0f));
			}
		}
	}
}

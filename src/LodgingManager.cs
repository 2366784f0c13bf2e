/*
 * Each tick rebuilds the rental market in the player's home. For-rent lodgings are sorted by
 * actual rent, highest first, and observed non-enemy members of parties wanting to camp are sorted
 * by budget, richest first. Each renter in turn takes the highest-scoring lodging that is left. A
 * renter left with no match has their rentals ended.
 */
using System.Collections.Generic;
using UnityEngine;

public class LodgingManager : Manager<LodgingManager> {

	[OctSaveIgnoreField]
	List<BelongingFacet> rentableLodgings = new List<BelongingFacet>();
	[OctSaveIgnoreField]
	List<Pawn> renters = new List<Pawn>();


	public override void Tick (float dt)
	{
		base.Tick (dt);

		if (Manager<FactionManager>.Instance.playerFaction != null) {

			// Find lodgings for rent in player's castle, sorted by rent with the most expensive first
			this.rentableLodgings.Clear();
			this.renters.Clear();

			foreach(var b in Manager<FactionManager>.Instance.playerFaction.belongings.belongings) {
				if (b.IsLodging() && b.forRent) {
					this.rentableLodgings.Add(b);
				}
			}
			this.rentableLodgings.Sort((a,b) => b.ActualRentPerDay().CompareTo(a.ActualRentPerDay()));


			// Find homeless in player's castle, sorted by budget so those who can afford more are rental-assigned first
			foreach(var party in Manager<FactionManager>.Instance.playerFaction.kingdom.home.parties) {
				if (party.WantsCamp()) {
					foreach(var pawn in party.members) {
						if (pawn.character.observed && !pawn.character.AreEnemies (Manager<FactionManager>.Instance.playerFaction)) {
							this.renters.Add (pawn);
						}
					}
				}
			}
			this.renters.Sort((a,b) => b.budget.CompareTo(a.budget));


			// Give each renter the best-scoring affordable lodging left, ending rentals for those who get none
			foreach(var renter in renters) {
				System.Func<BelongingFacet, float> Score = null;
				Score = (potLodging) => {
					// The rent cap is half the budget, rounded, so a budget of 30 gives a cap of
					// 15 and a rent of 16 scores 0.
					if (potLodging.ActualRentPerDay() > Mathf.RoundToInt (renter.budget * 0.5f)) {
						return 0;
					}

					float score = potLodging.BaseRentPerDay();
					if (potLodging.renter == renter.character.belongings) {
						if (potLodging.RentDue () > Mathf.RoundToInt (renter.budget * 0.50f)) {
							return 0;
						}
						// The current tenant gets a 5% bonus to stay, unless the rent they owe is
						// already above half their budget.
						score *= 1.05f;
					}

					var markup = potLodging.rentMarkup;
					// Markup lowers the score; for example, a base rent of 10 with markup 0.2
					// scores 10 × 0.9 = 9.
					score *= (1.0f - (markup * 0.5f));

					return score;
				};

				var bestScore = 0f;
				BelongingFacet bestLodging = null;
				foreach(var l in rentableLodgings) {
					var score = Score(l);
					// Because the best score starts at 0 and the comparison is strict, zero-score
					// lodgings are never picked, and ties keep the earliest, most expensive
					// lodging.
					if (score > bestScore) {
						bestScore = score;
						bestLodging = l;
					}
				}

				if (bestLodging == null) {
					renter.character.belongings.FinishRentals (true);
				} else {
					// Removing the claimed lodging stops later renters from taking it.
					rentableLodgings.Remove(bestLodging);
					if (bestLodging.renter != renter.character.belongings) {
						renter.character.belongings.FinishRentals (true);
						renter.character.belongings.RentBelonging (bestLodging);
					} else {
						// A renter who keeps the same lodging renews the deal with the ruler
						// instead of renting it again.
						renter.AddDeal (Manager<KingdomManager>.Instance.playerKingdom.ruler,
							bestLodging,
							bestLodging.BaseRentPerDay (),
							bestLodging.ActualRentPerDay (),
							true,
							bestLodging.RentedFor ());
					}
				}
			}
		}
	}
}
